// Stands in for WSE 3.0: the symmetric proof key and the P_SHA1 key derivation of TLS (RFC 2246, 5).
using System;
using System.IO;
using System.Security.Cryptography;

namespace Microsoft.Web.Services3.Security.Cryptography;

public class SymmetricKeyAlgorithm
{
    private readonly SymmetricAlgorithm algorithm = Aes.Create();

    public SymmetricKeyAlgorithm() => algorithm.KeySize = 256;

    public int KeySize => algorithm.KeySize;

    public byte[] KeyBytes
    {
        get => algorithm.Key;
        set => algorithm.Key = value;
    }
}

public class PSHA1
{
    private readonly byte[] secret;
    private readonly byte[] seed;

    public PSHA1(byte[] secret, byte[] seed)
    {
        this.secret = secret;
        this.seed = seed;
    }

    /// <summary>Returns <paramref name="count"/> bytes of P_SHA1(secret, seed) from <paramref name="position"/> on.</summary>
    public byte[] GetKeyBytes(int position, int count)
    {
        using (HMACSHA1 hmac = new HMACSHA1(secret))
        using (MemoryStream output = new MemoryStream())
        {
            byte[] a = seed;
            while (output.Length < position + count)
            {
                a = hmac.ComputeHash(a);
                hmac.TransformBlock(a, 0, a.Length, null, 0);
                hmac.TransformFinalBlock(seed, 0, seed.Length);
                output.Write(hmac.Hash, 0, hmac.Hash.Length);
            }

            byte[] key = new byte[count];
            Array.Copy(output.ToArray(), position, key, 0, count);
            return key;
        }
    }
}
