using System;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Text;

namespace CourierUpdater
{
    /// <summary>
    /// Проверка ЭЦП старого образца (.sgn1): та же отсоединенная подпись PKCS#7, записанная в Base64
    /// </summary>
    public class CryptUtilsLegacy
    {
        /// <summary>
        /// Каталог для временных файлов (проверке в памяти он не нужен)
        /// </summary>
        private string tempDir;

        public CryptUtilsLegacy(string tempDir)
        {
            this.tempDir = tempDir;
        }

        public void verifySignature(string file, string signFile)
        {
            SignedCms cms;
            CryptUtils.checkSignature(File.ReadAllBytes(file), decode(File.ReadAllBytes(signFile)), out cms);
        }

        public string getSignerCertBySignFile(byte[] signFileBytes)
        {
            SignedCms cms = new SignedCms();
            cms.Decode(decode(signFileBytes));
            return cms.SignerInfos[0].Certificate.Thumbprint;
        }

        private static byte[] decode(byte[] signFileBytes)
        {
            return Convert.FromBase64String(Encoding.ASCII.GetString(signFileBytes));
        }
    }
}
