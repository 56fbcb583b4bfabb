/*
 * Is passed to NetManager as its packet layer, and LiteNetLib calls it on every send and receive.
 * The outbound packet layout is a 12-byte nonce, then the 16-byte tag, then the ciphertext, which
 * is why the base reserves 28 extra bytes. The key must be 16, 24 or 32 bytes long, or the AesGcm
 * constructor throws.
 */
using System.Net;
using System.Security.Cryptography;
using LiteNetLib.Layers;

namespace MideRio.Utils;

// Encrypts and authenticates each packet with AES-GCM (a fresh nonce and the tag in front of the cipher text) and the key it is given.
public class AesLayer(byte[] key) : PacketLayerBase(NonceSize + TagSize)
{
    private const int NonceSize = 12, TagSize = 16;
    private readonly AesGcm _aes = new(key, TagSize);

    public override void ProcessInboundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int length)
    {
        try
        {
            // A packet shorter than 28 bytes makes the length negative, and AsSpan then throws an
            // ArgumentException, which the handler below catches.
            var cipher = data.AsSpan(NonceSize + TagSize, length - NonceSize - TagSize);
            var plain = new byte[cipher.Length];
            // One AesGcm instance serves both directions, so calls are serialised by locking on
            // it.
            lock (_aes)
            {
                _aes.Decrypt(data.AsSpan(0, NonceSize), cipher, data.AsSpan(NonceSize, TagSize), plain);
            }
            data = plain;
            length = data.Length;
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            // A failed tag check or a malformed packet yields length 0 instead of an exception.
            length = 0;
        }
    }

    public override void ProcessOutBoundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int offset, ref int length)
    {
        var packet = new byte[NonceSize + TagSize + length];
        // GCM needs a unique nonce per packet under one key, so each packet gets fresh random
        // bytes. For example, a 100-byte payload becomes a 128-byte packet.
        RandomNumberGenerator.Fill(packet.AsSpan(0, NonceSize));
        lock (_aes)
        {
            _aes.Encrypt(packet.AsSpan(0, NonceSize), data.AsSpan(offset, length), packet.AsSpan(NonceSize + TagSize), packet.AsSpan(NonceSize, TagSize));
        }
        data = packet;
        offset = 0;
        length = data.Length;
    }
}
