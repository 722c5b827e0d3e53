using App.Text;

namespace App.Data;

internal static class NameGenerator
{
    private static readonly Random Rng = new();
    private static readonly string[] FirstParts = [StringTable.Text136, StringTable.Text137, StringTable.Text138, StringTable.Text139, StringTable.Text140, StringTable.Text141, StringTable.Text142, StringTable.Text143, StringTable.Text144, StringTable.Text145, StringTable.Text146, StringTable.Text147, StringTable.Text148, StringTable.Text149, StringTable.Text150, StringTable.Text151, StringTable.Text152, StringTable.Text153, StringTable.Text154];
    private static readonly string[] SecondParts = [StringTable.Text155, StringTable.Text156, StringTable.Text157, StringTable.Text158, StringTable.Text159];

    /// <summary>
    /// maxLength is inclusive; Random.Next throws when minLength is greater than maxLength + 1.
    /// </summary>
    public static string Generate(int minLength, int maxLength)
    {
        return Generate(Rng.Next(minLength, maxLength + 1));
    }

    /// <summary>
    /// Starts with one capitalised part, then adds a first+second pair for each odd i below length.
    /// For example, length 4 gives pairs at i = 1 and 3, so five parts in all. Length is then
    /// compared against characters.
    /// </summary>
    public static string Generate(int length)
    {
        if (length < 1)
        {
            throw new ArgumentException(StringTable.Text135);
        }

        string name = StringTable.Text17();
        if (Rng.Next() % 2 == 0)
        {
            name += FirstParts[Rng.Next(0, FirstParts.Length)].ToUpperInvariant();
        }
        else
        {
            name += SecondParts[Rng.Next(0, SecondParts.Length)].ToUpperInvariant();
        }

        for (int i = 1; i < length; i += 2)
        {
            string first = FirstParts[Rng.Next(0, FirstParts.Length)];
            string second = SecondParts[Rng.Next(0, SecondParts.Length)];
            name = name + first + second;
        }

        if (name.Length < length)
        {
            name += FirstParts[Rng.Next(0, FirstParts.Length)];
        }

        return name;
    }
}
