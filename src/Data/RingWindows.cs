using System.Linq;

namespace App.Data
{
    //this is just a struct to make metric averaging easier
    public struct IntWindow
    {
        public int Head; //current index in the circular buffer
        public int[] Samples; //array of values to average
        public int Capacity; //number of values to keep

        public IntWindow(int capacity) //constructor, capacity is the number of values to keep
        {
            Capacity = capacity;
            Samples = new int[capacity];
            Head = 0; //circular buffer index
        }

        public void Push(int value) //value will be your new value added to the array
        {
            Samples[Head] = value; //replace the value at index Head (current oldest) with value
            // A capacity of zero makes this divide by zero. A struct copy shares Samples but keeps
            // its own Head.
            Head = (Head + 1) % Capacity; //advance the index, wrapping around to the start
        }

        public int Summarize()
        {
            // Any zero, including a real measured zero, makes the window count as not yet filled.
            if (Samples.Min() == 0)
            {
                return Samples.Max(); //if any value is still 0, return the max to prevent distortion
            }
            // Math.Round rounds halves to even, so samples 1, 2, 3, 4 average 2.5 and give 2.
            return (int)System.Math.Round(Samples.Average()); //otherwise, return the average of the values, rounded to nearest int
        }
    }

    /// <summary>
    /// Slots never pushed hold default(T), so Replace, CountOf and Contains also match them when
    /// given default(T).
    /// </summary>
    public struct RingWindow<T>
    {
        public int Head;
        public T[] Items;
        public int Capacity;

        public RingWindow(int capacity)
        {
            Capacity = capacity;
            Items = new T[capacity];
            Head = 0;
        }

        public void Push(T item)
        {
            Items[Head] = item;
            Head = (Head + 1) % Capacity;
        }

        public void Replace(T oldItem, T newItem)
        {
            System.Collections.Generic.EqualityComparer<T> comparer = System.Collections.Generic.EqualityComparer<T>.Default;
            for (int i = 0; i < Items.Length; i++)
            {
                if (comparer.Equals(Items[i], oldItem)) { Items[i] = newItem; }
            }
        }
        public int CountOf(T item)
        {
            int count = 0;
            System.Collections.Generic.EqualityComparer<T> comparer = System.Collections.Generic.EqualityComparer<T>.Default;
            for (int i = 0; i < Items.Length; i++)
            {
                if (comparer.Equals(Items[i], item)) { count++; }
            }
            return count;
        }

        public bool Contains(T item)
        {
            return System.Array.IndexOf(Items, item) >= 0;
        }
    }
}
