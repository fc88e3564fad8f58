/*
 * Wraps AES-GCM through BouncyCastle, decrypts versioned enlink values whose Base64 body is a
 * 12-byte nonce followed by ciphertext and a 16-byte tag, and draws random bytes from the platform
 * generator. DecryptEnlink checks the format before decrypting and wipes the key and plaintext
 * buffers on every exit path.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Quarirel
{
    public static class Crypto
    {
        public static byte[] Gcm(bool encrypt, byte[] key, byte[] nonce, byte[] input)
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            // Uses a 128-bit tag and empty associated data; when decrypting, DoFinal checks the
            // tag and throws if it does not match.
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, nonce, new byte[0]));
            var output = new byte[cipher.GetOutputSize(input.Length)];
            var count = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            count += cipher.DoFinal(output, count);
            // GetOutputSize can overestimate, so the result is trimmed to the bytes actually
            // produced.
            return output.Take(count).ToArray();
        }

        public static string DecryptEnlink(string value, string keyBase64 = "ENLINK_KEY_BASE64_PLACEHOLDER")
        {
            if (value == null || Validation.Utf8.GetByteCount(value) > 8192 ||
                !value.StartsWith("v1.", StringComparison.Ordinal))
                throw new FormatException("Enlink 缺失或版本无效");
            var body = value.Substring(3);
            // Only the standard Base64 alphabet is accepted; whitespace and URL-safe characters
            // are rejected before decoding.
            if (body.Any(char.IsWhiteSpace) || body.Contains('-') || body.Contains('_'))
                throw new FormatException("Enlink Base64 无效");
            var combined = Convert.FromBase64String(body);
            var key = Convert.FromBase64String(keyBase64);
            // The key must be 32 bytes for AES-256, and nonce plus tag take 28 bytes, so a 29-byte
            // body still leaves one byte of ciphertext.
            if (key.Length != 32 || combined.Length <= 28) throw new FormatException("Enlink 长度无效");
            byte[] plaintext = null;
            try
            {
                plaintext = Gcm(false, key, combined.Take(12).ToArray(), combined.Skip(12).ToArray());
                var result = Validation.Utf8.GetString(plaintext);
                Validation.Url(result, true, false);
                return result;
            }
            finally
            {
                Array.Clear(key, 0, key.Length);
                if (plaintext != null) Array.Clear(plaintext, 0, plaintext.Length);
            }
        }

        public static byte[] Random(int length)
        {
            var bytes = new byte[length];
            // A length of zero gives an empty array.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }
    }
}
