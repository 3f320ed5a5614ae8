/*
 * Provides the symmetric and signature routines used for licensing: TripleDES encryption and
 * decryption of strings, AES decryption of Base64 data, and RSA signature checks against a PEM
 * public key. Every symmetric key is derived from the constant Key by hashing, except in the AES
 * legacy path, which uses the bytes of OfflineLegacyKey directly. For that reason Encrypt output
 * can be read back only by Decrypt. VerifySignature strips the PEM text, walks the DER bytes by
 * hand to pull out the RSA modulus and exponent, imports them, and checks a hex-encoded SHA1
 * signature over the UTF-8 data.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace JalriMex
{
    class EncryptionUtils
    {
        // legacy keys for backwards compatibility
        const string OfflineLegacyKey = "LEGACY_OFFLINE_KEY_PLACEHOLDER__";
        // most up to date keys
        // Changing this will invalidate generated offline keys.
        const string Key = "ENCRYPTION_KEY_PLACEHOLDER";
        /// <summary>
        /// Shared by Encrypt and Decrypt; both must use the same mode and padding for a ciphertext
        /// to decrypt back to its text.
        /// </summary>
        const System.Security.Cryptography.CipherMode DefaultCipherMode = System.Security.Cryptography.CipherMode.ECB;
        const System.Security.Cryptography.PaddingMode DefaultPaddingMode = System.Security.Cryptography.PaddingMode.PKCS7;
        static public string Encrypt(string toEncrypt)
        {
            // https://msdn.microsoft.com/en-us/library/73f9s62w(v=vs.110).aspx#Y0
            byte[] keyArray;
            byte[] toEncryptArray = UTF8Encoding.UTF8.GetBytes(toEncrypt);

            // SHA1 gives 20 bytes; only the first 16 are kept below, and TripleDES accepts a
            // 16-byte key as a two-part key.
            var hashProvider = new SHA1CryptoServiceProvider();
            keyArray = hashProvider.ComputeHash(Encoding.UTF8.GetBytes(Key));
            hashProvider.Clear();
            hashProvider.Dispose();

            byte[] tDESKey = new byte[16];
            System.Array.Copy(keyArray, tDESKey, 16);

            var tDESProvider = new TripleDESCryptoServiceProvider();
            tDESProvider.Key = tDESKey;
            tDESProvider.Mode = DefaultCipherMode;
            tDESProvider.Padding = DefaultPaddingMode;

            ICryptoTransform sTransform = tDESProvider.CreateEncryptor();
            // TransformFinalBlock processes the whole input in one call and applies PKCS7 padding,
            // so the ciphertext length is the input length rounded up to the next multiple of 8:
            // 10 bytes become 16, and 16 become 24.
            byte[] cipherBytes = sTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            tDESProvider.Clear();
            tDESProvider.Dispose();
            // Base64 text is what Decrypt expects as its input.
            return Convert.ToBase64String(cipherBytes, 0, cipherBytes.Length);
        }

        static public string Decrypt(string cipherString)
        {
            //https://msdn.microsoft.com/en-us/library/92f9ye3s(v=vs.110).aspx#Y0
            byte[] keyArray;
            // Throws FormatException if the text is not Base64. A wrong key or damaged ciphertext
            // can make TransformFinalBlock throw CryptographicException. Neither exception is
            // caught here.
            byte[] toDecryptArray = Convert.FromBase64String(cipherString);

            var hashProvider = new SHA1CryptoServiceProvider();
            keyArray = hashProvider.ComputeHash(Encoding.UTF8.GetBytes(Key));
            hashProvider.Clear();
            hashProvider.Dispose();

            var tDESKey = new byte[16];
            Array.Copy(keyArray, tDESKey, 16);

            TripleDESCryptoServiceProvider tDESProvider = new TripleDESCryptoServiceProvider()
            {
                Key = tDESKey,
                Mode = DefaultCipherMode,
                Padding = DefaultPaddingMode
            };
            ICryptoTransform cTransform = tDESProvider.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
            
            tDESProvider.Clear();
            tDESProvider.Dispose();
            
            return UTF8Encoding.UTF8.GetString(resultArray);
        }

        /// <summary>
        /// Decrypts Base64 AES-CBC data with PKCS7 padding. legacyMode selects the raw bytes of
        /// OfflineLegacyKey as the key; otherwise the 32-byte SHA256 hash of Key gives an AES-256
        /// key.
        /// </summary>
        static public string DecryptAES(string cipher, bool legacyMode = false)
        {
            // https://msdn.microsoft.com/en-us/library/92f9ye3s(v=vs.110).aspx#Y0
            byte[] keyArray;
            byte[] encrypted = Convert.FromBase64String(cipher);
            // The legacy key is used as it stands, so its UTF-8 length must be 16, 24 or 32 bytes,
            // or assigning it to decryptor.Key throws.
            if(legacyMode)
                keyArray = Encoding.UTF8.GetBytes(OfflineLegacyKey);
            else
            {
                var hasher = SHA256.Create();
                keyArray = hasher.ComputeHash(Encoding.UTF8.GetBytes(Key));
                hasher.Clear();
                hasher.Dispose();
            }
            var decryptor = new AesCryptoServiceProvider();
            decryptor.Key = keyArray;
            decryptor.Mode = CipherMode.CBC;
            // The IV is the UTF-8 bytes of sixteen '0' characters, which is the 16 bytes AES
            // requires; data must have been encrypted with this same IV for its first block to
            // decrypt correctly.
            decryptor.IV = Encoding.UTF8.GetBytes("0000000000000000");
            decryptor.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = decryptor.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(encrypted, 0, encrypted.Length);
            decryptor.Clear();
            decryptor.Dispose();
            return UTF8Encoding.UTF8.GetString(resultArray);
        }

        /// <summary>
        /// Each even index starts a two-character pair parsed as base 16, so "0aFF" gives {0x0A,
        /// 0xFF}. An even length is required, because the last pair of an odd-length string runs
        /// past the end and Substring throws.
        /// </summary>
        public static byte[] HexStringToByteArray(string hexStr)
        {
            List<byte> byteArray = new List<byte>();
            for (int i = 0; i < hexStr.Length; ++i)
            {
                if (i % 2 == 0)
                {
                    byteArray.Add(Convert.ToByte(hexStr.Substring(i, 2), 16));
                }
            }
            return byteArray.ToArray();
        }

        /// <summary>
        /// Removes the BEGIN and END lines and the line breaks so that only the Base64 body
        /// remains, then decodes it to the DER bytes that ExtractPublicKeyParameters walks.
        /// </summary>
        public static byte[] ReadPemPublicKey(string publicKey)
        {
            string publicKeyContent = publicKey
                                .Replace("-----BEGIN PUBLIC KEY-----", string.Empty)
                                .Replace("-----END PUBLIC KEY-----", string.Empty)
                                .Replace("\r\n", string.Empty)
                                .Replace("\n", string.Empty).Trim();

            return Convert.FromBase64String(publicKeyContent);
        }

        /// <summary>
        /// Compared byte for byte with the 15 bytes read after the outer sequence header; a key
        /// whose bytes differ here makes parsing return false.
        /// </summary>
        private static readonly byte[] SeqOid = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };

        // from https://stackoverflow.com/a/23739932
        public static bool ExtractPublicKeyParameters(string publicKey, out RSAParameters param)
        {
            // Returns false at the first byte that does not fit the expected layout. A key that
            // ends early can make a read throw EndOfStreamException, which is not caught here but
            // is caught by VerifySignature.
            byte[] x509key = ReadPemPublicKey(publicKey);

            // -----BEGIN PUBLIC KEY-----
            // -----END PUBLIC KEY-----
            param = new RSAParameters();
            byte[] modulus = new byte[0];
            byte[] exponent = new byte[0];
            byte[] seq = new byte[15];
            // x509 key file
            MemoryStream mem = new MemoryStream(x509key);
            BinaryReader binr = new BinaryReader(mem);    //wrap Memory Stream with BinaryReader for easy reading
            
            byte bt = 0;
            ushort twobytes = 0;

            try
            {
                twobytes = binr.ReadUInt16();
                // In DER, a length byte of 0x81 means one length byte follows and 0x82 means two,
                // so these branches skip the outer length without using it.
                if (twobytes == 0x8130) //data read as little endian order (actual data order for Sequence is 30 81)
                    binr.ReadByte();    //advance 1 byte
                else if (twobytes == 0x8230)
                    binr.ReadInt16();   //advance 2 bytes
                else
                    return false;

                seq = binr.ReadBytes(15);       //read the Sequence OID
                if (!CompareBytearrays(seq, SeqOid))    //make sure Sequence for OID is correct
                    return false;

                twobytes = binr.ReadUInt16();
                if (twobytes == 0x8103) //data read as little endian order (actual data order for Bit String is 03 81)
                    binr.ReadByte();    //advance 1 byte
                else if (twobytes == 0x8203)
                    binr.ReadInt16();   //advance 2 bytes
                else
                    return false;

                bt = binr.ReadByte();
                if (bt != 0x00)     //expect null byte next
                    return false;

                twobytes = binr.ReadUInt16();
                if (twobytes == 0x8130) //data read as little endian order (actual data order for Sequence is 30 81)
                    binr.ReadByte();    //advance 1 byte
                else if (twobytes == 0x8230)
                    binr.ReadInt16();   //advance 2 bytes
                else
                    return false;

                twobytes = binr.ReadUInt16();
                byte lowbyte = 0x00;
                byte highbyte = 0x00;

                // Here the length is kept rather than skipped, because it sets how many modulus
                // bytes are read.
                if (twobytes == 0x8102) //data read as little endian order (actual data order for Integer is 02 81)
                    lowbyte = binr.ReadByte();  // read next bytes which is bytes in modulus
                else if (twobytes == 0x8202)
                {
                    highbyte = binr.ReadByte(); //advance 2 bytes
                    lowbyte = binr.ReadByte();
                }
                else
                    return false;
                // Example: the bytes 02 82 01 01 give highbyte 0x01 and lowbyte 0x01, so modint is
                // {01, 01, 00, 00} and modsize is 257; the bytes 02 81 81 give modsize 129.
                byte[] modint = { lowbyte, highbyte, 0x00, 0x00 };   //reverse byte order since asn.1 key uses big endian order
                int modsize = BitConverter.ToInt32(modint, 0);

                int firstbyte = binr.PeekChar();
                // DER puts a leading 0x00 before a modulus whose top bit is set, to keep the
                // integer positive. Dropping that byte turns 257 into 256 bytes, the size of a
                // 2048-bit key.
                if (firstbyte == 0x00)
                {   //if first byte (highest order) of modulus is zero, don't include it
                    binr.ReadByte();    //skip this null byte
                    modsize -= 1;   //reduce modulus buffer size by 1
                }

                modulus = binr.ReadBytes(modsize);   //read the modulus bytes

                if (binr.ReadByte() != 0x02)            //expect an Integer for the exponent data
                    return false;
                // The exponent length is read as a single short-form byte; for example, 02 03
                // followed by three bytes reads those three bytes as the exponent.
                int expbytes = (int)binr.ReadByte();        // should only need one byte for actual exponent data (for all useful values)
                exponent = binr.ReadBytes(expbytes);
            }
            finally
            { 
                // Closing the reader also closes the MemoryStream; when the method returns false,
                // param is still the empty RSAParameters created above.
                binr.Close();
            }

            param.Modulus = modulus;
            param.Exponent = exponent;
            return true;
        }

        /// <summary>
        /// The lengths are checked first, so arrays of different sizes, such as a short read at the
        /// end of the key, compare as unequal without indexing past either one.
        /// </summary>
        private static bool CompareBytearrays(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the key parses and the signature verifies. A malformed key, bad
        /// hex or any other exception gives false, and exceptions are logged as warnings.
        /// </summary>
        public static bool VerifySignature(string data, string hexSignature, string publicKey)
        {
            try
            {
                RSAParameters param;
                bool success = ExtractPublicKeyParameters(publicKey, out param);
                if (!success)
                    return false;     // failed to read the public key

                using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider())
                {
                    provider.ImportParameters(param);

                    byte[] signature = HexStringToByteArray(hexSignature);
                    // VerifyData hashes the UTF-8 bytes of data with SHA1 itself, so data must be
                    // the exact signed text, byte for byte, including line endings.
                    return provider.VerifyData(Encoding.UTF8.GetBytes(data), CryptoConfig.MapNameToOID("SHA1"), signature);
                }
            }
            catch (Exception ex)
            {
                // file is not a valid license file, might happen, just log this as warning
                LicensingLogger.Warning("Exception verifying signature:" + ex.Message);
                return false;
            }
        }
    }
}
