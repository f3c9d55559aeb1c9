/*
 * Wraps AES in CBC mode with ISO 10126 padding behind byte-array and string encrypt and decrypt
 * calls. Instances come only from the two static factories. Each factory picks a 128- or 256-bit
 * key array and a matching preconfigured provider. The constructor checks the key length against
 * the provider's KeySize, transforms the key, and sets the key and IV once. After that, Encrypt
 * and Decrypt create a new transform from the shared provider on each call. The string helpers use
 * UTF-8, and DecryptDbString expects decrypted database text to end in a NUL character.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace GarmeTor
{
    public class NxAESProvider
    {
        public enum KeyStrength
        {
            /// <summary>
            /// e256 is 0 and is also the constructor's default, so any value other than e128 takes
            /// the 256-bit path.
            /// </summary>
            e256 = 0,
            e128
        }

        public static NxAESProvider StandardAES128Provider() { return new NxAESProvider(KeyStrength.e128); }
        public static NxAESProvider StandardAES256Provider() { return new NxAESProvider(KeyStrength.e256); }

        private AesCryptoServiceProvider provider;
        private byte[] key128 = new byte[]
        {
            0x00,   0x00,   0x00,   0x00,
            0x00,   0x00,   0x00,   0x00,
            0x00,   0x00,   0x00,   0x00,
            0x00,   0x00,   0x00,   0x00
        };

        private byte[] key256 = new byte[]
        {
            0x00,0x00,0x00,0x00,
            0x00,0x00,0x00,0x00,
            0x00,0x00,0x00,0x00,
            0x00,0x00,0x00,0x00,
            0x00,0x00,0x00,0x00,
            0x00,0x00,0x00,0x00,
            0x00,0x00,0x00,0x00,
            0x00,0x00,0x00,0x00
        };

        private AesCryptoServiceProvider provider128 = new AesCryptoServiceProvider()
        {
            Mode = CipherMode.CBC,
            Padding = PaddingMode.ISO10126,
            KeySize = 128
        };

        private AesCryptoServiceProvider provider256 = new AesCryptoServiceProvider()
        {
            Mode = CipherMode.CBC,
            Padding = PaddingMode.ISO10126,
            KeySize = 256
        };

        private NxAESProvider(KeyStrength keyStrength = KeyStrength.e256)
        {
            byte[] key;
            if (keyStrength == KeyStrength.e128)
            {
                key = key128;
                provider = provider128;
            }
            else
            {
                key = key256;
                provider = provider256;
            }

            // The key must satisfy length × 8 = KeySize, so 16 bytes give 128 bits and 32 bytes
            // give 256 bits; on a mismatch the constructor throws before the provider gets a key.
            if (key.Length * 8 != provider.KeySize)
            { throw new Exception(string.Format("NxAESProvider called with an invalid key. Specified key size: {0}, Provided key length: {1}", provider.KeySize, key.Length)); }

            // PrepareKey returns a new array, so the key128 and key256 fields keep their
            // untransformed bytes and every construction transforms them again.
            key = PrepareKey(key);

            provider.Key = key;

            // Use an all-zero IV.
            byte[] fakeIV = new byte[16];
            for (int i = 0; i < 16; i++)
                fakeIV[i] = 0;

            provider.IV = fakeIV;

        }

        private byte[] PrepareKey(byte[] unpreparedKey)
        {
            // Don't want to ship plainly recognizable key, so let's XOR it.
            byte XORValue = 0x7D;
            byte[] newKey = new byte[unpreparedKey.Length];
            for (int i = 0; i < unpreparedKey.Length; i++)
            {
                // Each byte is XORed with 0x7D, and applying the same step twice restores the
                // input.
                newKey[i] = (byte)(unpreparedKey[i] ^ XORValue);
            }

            return newKey;
        }

        public byte[] Encrypt(byte[] plainTextBytes)
        {
            // Each call creates a new transform from the provider's fixed key and IV, so every
            // encryption starts its CBC chain from the same IV.
            using (ICryptoTransform cryptoTransform = provider.CreateEncryptor())
            {
                return cryptoTransform.TransformFinalBlock(plainTextBytes, 0, plainTextBytes.Length);
            }
        }



        public byte[] EncryptString(string str)
        {
            return Encrypt(Encoding.UTF8.GetBytes(str));
        }


        public byte[] Decrypt(byte[] cipherBytes)
        {
            using (ICryptoTransform cryptoTransform = provider.CreateDecryptor())
            {
                return cryptoTransform.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
            }
        }



        public string DecryptString(byte[] cipherBytes)
        {
            return Encoding.UTF8.GetString(Decrypt(cipherBytes));
        }


        public string DecryptDbString(object value)
        {
            if (value is byte[])
            {
                string str = DecryptString((byte[])value);
                // The decrypted text must end with a '\0' character, which is stripped, so "abc\0"
                // returns "abc". An empty result makes the index -1, and the lookup throws.
                if (str[str.Length - 1] == 0)
                {
                    return str.Substring(0, str.Length - 1);
                }

                throw new Exception("Cannot return improperly encrypted string!");
            }

            // A database NULL reads as an empty string. Any other type that is not byte[] throws,
            // and a null value throws when GetType is called.
            if (value is DBNull)
            { return ""; }

            throw new Exception("Could not decrypt value of type '" + value.GetType().ToString() + "'!");
        }
    }
}
