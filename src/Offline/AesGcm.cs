/*
 * Encrypts and decrypts with AES in GCM mode through BouncyCastle's GcmBlockCipher, building a new
 * cipher for each call from a private copy of the key. BouncyCastle works on one buffer that holds
 * the ciphertext followed by the tag. Encrypt therefore splits its output, and Decrypt joins its
 * two inputs before the call.
 */
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace CalviVia.Windows.Offline;

/// <summary>
/// AES-GCM for net48, which lacks System.Security.Cryptography.AesGcm, backed by BouncyCastle with
/// the same members and data: the ciphertext has the plaintext's length and the tag is separate.
/// </summary>
internal sealed class AesGcm : IDisposable
{
    private readonly byte[] key;
    private readonly int tagSize;

    internal AesGcm(byte[] key, int tagSizeInBytes)
    {
        // The key is copied so that Dispose zeroes only this copy and not the caller's array.
        this.key = key.ToArray();
        tagSize = tagSizeInBytes;
    }

    internal void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData)
    {
        var output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        // The tag starts right after the ciphertext: with a 10-byte plaintext and a 16-byte tag,
        // the output holds 26 bytes, and the tag is at 10–25.
        output.AsSpan(plaintext.Length, tagSize).CopyTo(tag);
    }

    /// <summary>
    /// Throws CryptographicException when the tag does not match.
    /// </summary>
    internal void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        try { Run(false, nonce, input, associatedData).CopyTo(plaintext); }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException error)
        {
            // A failed tag check in DoFinal is rethrown as the .NET exception type, so callers
            // catch CryptographicException rather than a BouncyCastle type.
            throw new System.Security.Cryptography.CryptographicException(error.Message);
        }
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        // GCM takes the tag length in bits, so tagSize is multiplied by 8.
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSize * 8, nonce.ToArray(), associatedData.ToArray()));
        var output = new byte[cipher.GetOutputSize(input.Length)];
        var length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        cipher.DoFinal(output, length);
        return output;
    }

    public void Dispose() => System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
}
