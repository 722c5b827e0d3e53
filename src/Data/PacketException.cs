namespace App.Data
{
    /// <summary>
    /// Carries only a message, with no inner exception.
    /// </summary>
    internal class PacketException : Exception
    {
        public PacketException(string message) : base(message)
        {
        }
    }
}
