/*
 * Verifies a CMS signature over the given bytes, accepting both attached and detached signatures,
 * and returns the decoded SignedCms. Any mismatch or invalid signature surfaces as an exception.
 */
using System;
using System.Security.Cryptography.Pkcs;

namespace CourierUpdater
{
    public static class CryptUtils
    {
        public static void checkSignature(byte[] content, byte[] signature, out SignedCms cms)
        {
            cms = new SignedCms();
            cms.Decode(signature);

            // Empty embedded content means the signature is detached, so it is decoded again
            // against the supplied content.
            if (cms.ContentInfo.Content.Length==0)
            {
                cms = new SignedCms(new ContentInfo(content), true);
                cms.Decode(signature);
            }

            // For attached signatures the embedded bytes must equal the supplied ones, length
            // first, then byte by byte.
            if (!cms.Detached)
            {
                int length = content.Length;
                int length2 = cms.ContentInfo.Content.Length;

                if (length != length2)
                {
                    throw new Exception("Длина содержимого документа " + length + " не совпадает с длиной содержимого " + length2 + " внутри ЭП!");
                }
                else
                {
                    for (int i = 0; i < length; ++i)
                    {
                        if (content[i] != cms.ContentInfo.Content[i])
                        {
                            throw new Exception("Расхождение данных подписанного и сверяемого документов в позиции " + i);
                        }
                    }
                }
            }

            // Passing true checks only the signature values, without building or validating
            // certificate chains.
            cms.CheckSignature(true);
        }
    }
}
