using System.Net;
using System.Security.Cryptography;
using LiteNetLib.Layers;

namespace MideRio.Utils;

// Encrypts each packet with AES (CBC, a fresh IV in front of the cipher text) and the key it is given.
public class AesLayer(byte[] key) : PacketLayerBase(32)
{
    private readonly Aes _aes = CreateAes(key);

    private static Aes CreateAes(byte[] key)
    {
        var aes = Aes.Create();
        aes.Key = key;
        return aes;
    }

    public override void ProcessInboundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int length)
    {
        try
        {
            lock (_aes)
            {
                data = _aes.DecryptCbc(data.AsSpan(16, length - 16), data.AsSpan(0, 16));
            }
            length = data.Length;
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            length = 0;
        }
    }

    public override void ProcessOutBoundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int offset, ref int length)
    {
        var iv = RandomNumberGenerator.GetBytes(16);
        byte[] cipher;
        lock (_aes)
        {
            cipher = _aes.EncryptCbc(data.AsSpan(offset, length), iv);
        }
        data = [..iv, ..cipher];
        offset = 0;
        length = data.Length;
    }
}
