/*
 * Encrypts and decrypts strings with Rijndael in CBC mode under one shared static Key, passing
 * ciphertext and IV around as Base64 text. EncryptString makes a new random IV on each call and
 * returns it through the out parameter. The caller must keep that IV with the ciphertext and hand
 * both to Decrypt, which rebuilds the same cipher from Key and IV.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Terminal.Service.Loging;

namespace Terminal.Providers.Security
{
    public class AES
    {
        /// <summary>
        /// Ключ шифрования 
        /// </summary>
        public static string Key { get; set; }
        /// <summary>
        /// дешифрование строки 
        /// </summary>
        /// <param name="encryptedData"> строка которую надо расшифровать</param>
        /// <param name="ivString"> входная строка IV</param>
        public static string Decrypt(string encryptedData, string ivString)
        {
            //преобразования ключа в массив
            byte[] keyValue = Encoding.UTF8.GetBytes(Key);
            // The UTF-8 bytes of Key must number 16, 24 or 32 to form a valid Rijndael key. A null
            // Key or a malformed Base64 IV throws here, outside the try, so those errors reach the
            // caller.
            byte[] ivValue = Convert.FromBase64String(ivString);


            // A wrong key, a wrong IV or altered ciphertext shows up as a CryptographicException,
            // which is logged; the method then returns null.
            try
            {
                // Класс криптографии
                using (RijndaelManaged cipher = new RijndaelManaged())
                {
                    cipher.Key = keyValue;
                    cipher.IV = ivValue;
                    cipher.Mode = CipherMode.CBC;

                    // Create the streams used for decryption.
                    //поток с зашифрованными данными
                    using (MemoryStream mStream = new MemoryStream(Convert.FromBase64String(encryptedData)))
                    {
                        // поток расшифровки 
                        using (CryptoStream cStream = new CryptoStream(mStream, cipher.CreateDecryptor(keyValue, ivValue), CryptoStreamMode.Read))
                        {
                            // декодирование и получение строки
                            return new StreamReader(cStream).ReadToEnd();
                        }
                    }
                }
            }
            // ошибки
            catch (CryptographicException e)
            {
                Logs.AppError.Warning("A Cryptographic error occurred: {0}", e.Message);
            }
            return null;
        }

        /// <summary>
        /// Зашифровка строки
        /// </summary>
        /// <param name="source"> строка для зашифровки</param>
        /// <param name="IVString">выходная строка IV</param>
        public static string EncryptString(string source, out string IVString)
        {
            //преобразование ключа в массив
            byte[] keyValue = Encoding.UTF8.GetBytes(Key);
            string result = null;
            // Класс криптографии
            RijndaelManaged cipher = new RijndaelManaged();
            // A new 16-byte IV on every call makes the same text encrypt differently each time,
            // and its Base64 form is 24 characters.
            cipher.GenerateIV();
            IVString = Convert.ToBase64String(cipher.IV);
            cipher.Mode = CipherMode.CBC;

            try
            {
                using (MemoryStream mStream = new MemoryStream())
                {
                    using (CryptoStream cStream = new CryptoStream(mStream, cipher.CreateEncryptor(keyValue, cipher.IV), CryptoStreamMode.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(cStream))
                        {
                            sw.Write(source);
                            // Closing the writer also closes the CryptoStream beneath it, which
                            // writes the final PKCS7-padded block; mStream is read only after
                            // that. Example: the 5-byte text hello pads to one 16-byte block,
                            // which gives 24 Base64 characters.
                            sw.Close();
                        }
                        cStream.Close();

                    }
                    byte[] resultRaw = mStream.ToArray();
                    result = Convert.ToBase64String(resultRaw);
                }
            }
            // ошибки
            catch (CryptographicException e)
            {
                Console.WriteLine("A Cryptographic error occurred: {0}", e.Message);
                return null;
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine("A file error occurred: {0}", e.Message);
                return null;
            }
            catch (Exception e)
            {
                // This branch does not return, but result is assigned only after every step
                // succeeds, so each caught error still yields null. IVString is set either way.
                Console.WriteLine("An error occurred: {0}", e.Message);
            }
            finally
            {
                // Clear releases the cipher's key material whether or not encryption succeeded.
                cipher.Clear();
            }
            return result;
        }

      
    }
}
