namespace App.Net;

/// <summary>
/// One direction's key, made from the seed. PassthroughReader keeps one per direction and leaves
/// the data as it is, so nothing uses the key yet.
/// </summary>
internal class Cipher
{
    private readonly uint _key;

    public Cipher(uint seed, bool server)
    {
        _key = server ? ~seed : seed;
    }
}
