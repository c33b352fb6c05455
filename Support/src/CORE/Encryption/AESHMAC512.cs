using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace CORE.Encryption
{
    public static class AESHMAC512
    {
        //The file is the AES (CBC, PKCS7) ciphertext followed by the HMAC-SHA512 of that ciphertext, keyed with the key.
        public static void SaveEncryptedFile(string fileName, byte[] data, byte[] iv, byte[] key)
        {
            // The key must be 16, 24 or 32 bytes and the IV 16 bytes, or AES rejects them.
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                var cipher = aes.EncryptCbc(data, iv, PaddingMode.PKCS7);
                // The HMAC-SHA512 tag is always 64 bytes, so a reader splits it off the end of the
                // file.
                var mac = HMACSHA512.HashData(key, cipher);
                File.WriteAllBytes(fileName, cipher.Concat(mac).ToArray());
            }
        }
    }
}
