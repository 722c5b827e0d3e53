using App.Data;

namespace App.Net;

/// <summary>
/// Builds one cipher per direction from the seed. Enqueue and Dequeue leave the data untouched, and
/// Measure always returns 0.
/// </summary>
internal class PassthroughReader : IPacketReader
{
    private readonly uint _seed;
	private readonly Cipher _clientCipher;
    private readonly Cipher _serverCipher;
    
	/// <summary>
	/// True for client versions below 1100 except exactly 900.
	/// </summary>
	public bool HasPending => (ClientState.GetVersion() < 1100) && !(ClientState.GetVersion() == 900);

    public PassthroughReader(uint seed)
    {
        _seed = seed;
        _clientCipher = new Cipher(_seed, false);
        _serverCipher = new Cipher(_seed, true);
    }
    public void Enqueue(byte[] data)
    {
    }
    public void Dequeue(byte[] data)
    {
    }
    public int Measure(byte[] data)
    {
        return 0;
    }
}
