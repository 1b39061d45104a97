/*
 * Encrypts strings with AES under the key held in ENC_KEY and decrypts them again, in raw-byte and
 * Base64 text forms. EncString writes a fresh 16-byte IV followed by the ciphertext. DecBinary
 * expects exactly that layout and takes the IV from the first 16 bytes. GetEncStr and GetDecStr
 * wrap the pair with Base64 conversion, so the output of one is the input of the other.
 */
using System.Security.Cryptography;

namespace Ixtevik.XitAssistant.Common
{
    public static class Utility
    {
        // Key: 256/8 = 32byte
        private const string ENC_KEY = "H/sA+SHTRiNguN86y0q/V3Lnho9QdV8hkEUuGsInC9E=";

        /// <summary>
        /// 暗号化された文字列を復号する
        /// </summary>
        /// <param name="encStr"></param>
        /// <returns></returns>
        public static string GetDecStr(string encStr)
        {
            return DecBinary(System.Convert.FromBase64String(encStr));
        }

        public static string DecBinary(byte[] encData)
        {
            // Null or empty input is rejected; input of 1 to 15 bytes makes the Array.Copy below
            // throw, since it cannot fill the IV.
            if (encData == null || encData.Length == 0) { throw new System.ArgumentException("encData"); }

            string retStr = null;

            byte[] key = System.Convert.FromBase64String(ENC_KEY);

            // Inputからiv領域を16バイト取得
            byte[] iv = new byte[16]; // 128/8 = 16byte
            System.Array.Copy(encData, 0, iv, 0, iv.Length);

            // Streamからiv領域を抜いて復号
            // それ以外はStreamをnewするごとに内部のポジションがリセットされる
            using (Aes aes = Aes.Create())
            {
                var decryptor = aes.CreateDecryptor(key, iv);
                // The stream window starts after the IV, so only the ciphertext reaches the
                // decryptor; e.g. 48 input bytes give a 32-byte ciphertext view.
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(encData, iv.Length, (encData.Length - iv.Length)))
                {
                    using (var cs = new System.Security.Cryptography.CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(cs))
                        {
                            // Aes.Create defaults to CBC with PKCS7 padding, matching EncString; a
                            // wrong key or damaged data can surface here as a
                            // CryptographicException.
                            retStr = sr.ReadToEnd();
                        }
                    }
                }
            }

            return retStr;
        }

        /// <summary>
        /// 文字列を暗号化する
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string GetEncStr(string str)
        {
            return System.Convert.ToBase64String(EncString(str));
        }

        /// <summary>
        /// 文字列を暗号化する
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] EncString(string str)
        {
            // Empty strings are rejected, so every encrypted output holds at least one 16-byte
            // block after the IV.
            if (str == null || str.Length <= 0) { throw new System.ArgumentException("str"); }

            byte[] encrypted;

            using (Aes aes = Aes.Create())
            {
                aes.GenerateIV();   //生成した場合はGenerateが行う
                aes.Key = System.Convert.FromBase64String(ENC_KEY);

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        // The IV goes straight into the MemoryStream, not through the
                        // CryptoStream, so it stays in plain form ahead of the ciphertext where
                        // DecBinary looks for it.
                        ms.Write(aes.IV, 0, aes.IV.Length); // 後で使うので書き出しておく

                        using (System.IO.StreamWriter sw = new System.IO.StreamWriter(cs))
                        {
                            sw.Write(str);
                        }
                        // This is read only after the StreamWriter is disposed, which closes the
                        // CryptoStream and flushes the final padded block; MemoryStream.ToArray
                        // still works on a closed stream. A 20-character ASCII string gives 16 IV
                        // bytes plus 32 ciphertext bytes, 48 in all.
                        encrypted = ms.ToArray();
                    }
                }
            }
            return encrypted;
        }
    }
}
