/*
 * Manages an RSA key pair kept as XML files in a folder. RSAGenerate creates and writes the pair,
 * and the encrypt, decrypt and verify methods rebuild an RSACryptoServiceProvider from a file on
 * every call instead of caching keys. Each file location is the folder string joined directly to a
 * file name, so the folder has to end with a directory separator. EncryptData and VerifyData read
 * the public-key file, and DecryptData reads the private one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;


namespace Terminal.Providers.Security
{
    public class RsaProvider
    {
        #region Fields
        private string publicKey;
        private string privateKey;
        private string path;
        #endregion

        #region Constructors
        public RsaProvider(string pathToKey, string pvtKey, string pubKey)
        {
            publicKey = pubKey;
            privateKey = pvtKey;
            path = pathToKey;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Метод генериреует и сохраняет пару ключей RSA
        /// </summary>
        /// <param name="size">Длина ключа</param>
        public void RSAGenerate(int size)
        {
            // With path "keys\" and privateKey "priv.xml" this gives "keys\priv.xml".
            // FileMode.Create overwrites any existing file.
            string privateKeyPath = path + privateKey;
            string publicKeyPath = path + publicKey;
            FileStream file = null;
            StreamWriter writer = null;
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(size);
            try
            {
                file = new FileStream(privateKeyPath, FileMode.Create, FileAccess.Write);
                writer = new StreamWriter(file);
                // ToXmlString(true) holds the private parameters as well as the public ones. The
                // private file is written first, so an exception here ends the method before the
                // public file is written.
                writer.Write(rsa.ToXmlString(true));
                writer.Flush();
            }
            finally
            {
                if (writer != null) writer.Close();
                if (file != null) file.Close();
            }
            try
            {
                file = new FileStream(publicKeyPath, FileMode.Create, FileAccess.Write);
                writer = new StreamWriter(file);
                // ToXmlString(false) holds only the modulus and exponent of the same key pair.
                writer.Write(rsa.ToXmlString(false));
                writer.Flush();
            }
            finally
            {
                if (writer != null) writer.Close();
                if (file != null) file.Close();
            }
            // Clear frees the key held in memory once both files are written.
            rsa.Clear();

        }
        /// <summary>
        /// Метод генериреует и сохраняет пару ключей RSA в определенный путь
        /// </summary>
        /// <param name="size">Длина ключа</param>
        /// <param name="privateKeyPath">Имя приватного ключа</param>
        /// <param name="publicKeyPath">Имя публичного ключа</param>
        /// <param name="pathToKey">Путь к папке, где будут ключи</param>
        public void RSAGenerate(int size, string privateKeyPath, string publicKeyPath, string pathToKey)
        {
            // Follows the same steps as the first overload, but the folder and file names come
            // from the arguments. The instance fields stay unchanged, so the other methods keep
            // reading the constructor's files.
            privateKeyPath = pathToKey + privateKeyPath;
            publicKeyPath = pathToKey + publicKeyPath;
            FileStream file = null;
            StreamWriter writer = null;
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(size);
            try
            {
                file = new FileStream(privateKeyPath, FileMode.Create, FileAccess.Write);
                writer = new StreamWriter(file);
                writer.Write(rsa.ToXmlString(true));
                writer.Flush();
            }
            finally
            {
                if (writer != null) writer.Close();
                if (file != null) file.Close();
            }
            try
            {
                file = new FileStream(publicKeyPath, FileMode.Create, FileAccess.Write);
                writer = new StreamWriter(file);
                writer.Write(rsa.ToXmlString(false));
                writer.Flush();
            }
            finally
            {
                if (writer != null) writer.Close();
                if (file != null) file.Close();
            }
            rsa.Clear();

        }
        /// <summary>
        /// Возвращает заглушку цифровой подписи (массив из 10 нулевых байт)
        /// </summary>
        /// <param name="data">Массив исходные данных</param>
        public byte[] SignData(byte[] data)
        {
            byte[] fictitious = new byte[10];
            return fictitious;
        }
        /// <summary>
        /// Возвращает зашифрованные данные
        /// </summary>
        /// <param name="data">Массив исходные данных</param>
        public byte[] EncryptData(byte[] data)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            XmlDocument doc = new XmlDocument();
            doc.Load(path + publicKey);
            rsa.FromXmlString(doc.OuterXml);
           // Passing true selects OAEP padding, which caps the input at the key size in bytes
           // minus 42. With a 1024-bit key that is 86 bytes, and longer data throws
           // CryptographicException. DecryptData uses the same padding.
           return rsa.Encrypt(data, true);
        }
        /// <summary>
        /// Возвращает расшифрованные данные
        /// </summary>
        /// <param name="data">Массив исходные данных</param>
        public byte[] DecryptData(byte[] data)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

            XmlDocument doc = new XmlDocument();
            doc.Load(path + privateKey);
            rsa.FromXmlString(doc.OuterXml);
            // Throws CryptographicException if the data was not encrypted with the matching public
            // key and OAEP.
            return rsa.Decrypt(data, true);

        }
        /// <summary>
        /// Метод проверки цифровой подписи в документе
        /// </summary>
        /// <param name="data">Подписанные данные, для которых необходимо проверить подпись</param>
        /// <param name="cipher">Цифровая подпись, подлиность которой необходимо проверить</param>
        public bool VerifyData(byte[] data, byte[] cipher)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            XmlDocument doc = new XmlDocument();
            // Returns false instead of throwing when the public-key file is not well-formed XML or
            // cannot be imported as a key. Other failures, such as a missing file, still reach the
            // caller.
            try
            {
                doc.Load(path + publicKey);
                try
                {
                    rsa.FromXmlString(doc.OuterXml);
                }
                catch (CryptographicException e)
                {
                    // The log path is relative to the current working directory.
                    StreamWriter log = new StreamWriter("data\\cryptolog.txt", true);
                    log.WriteLine(e.Message + e.Source);
                    log.Close();
                    return false;
                }
                catch (ArgumentNullException e)
                {
                    StreamWriter log = new StreamWriter("data\\cryptolog.txt", false);
                    log.WriteLine(e.Message + e.Source);
                    log.Close();
                    return false;
                }
            }
            catch (XmlException)
            {
                return false;
            }

            // Hashes data with MD5 and checks the result against the signature in cipher using the
            // public key; a mismatch returns false.
            return rsa.VerifyData(data, new MD5CryptoServiceProvider(), cipher);
        }

        /// <summary>
        /// key is a full file path used without the folder prefix. It must hold the private
        /// parameters, because signing needs them; the hash is SHA-1.
        /// </summary>
        public byte[] SignData(byte[] data, string key)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            XmlDocument doc = new XmlDocument();
            doc.Load(key);
            rsa.FromXmlString(doc.OuterXml);

            return rsa.SignData(data, new SHA1CryptoServiceProvider());
        }

        public bool VerifyData(byte[] data, byte[] cipher, string key)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            XmlDocument doc = new XmlDocument();
            doc.Load(path + publicKey);
            // Here key is imported as the key's XML text itself, not as a file name.
            rsa.FromXmlString(key);
            return rsa.VerifyData(data, new MD5CryptoServiceProvider(), cipher);
        }
        #endregion
    }
}
