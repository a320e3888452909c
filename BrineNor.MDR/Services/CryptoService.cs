/*
 * Computes MD5 and SHA-256 digests of byte arrays or streams, creating a new hash object for each
 * call. UploadRequest uses the byte-array overloads for its checksums.
 */
namespace BrineNor.MDR.Services
{
    using System.IO;
    using System.Security.Cryptography;

    class CryptoService
    {
        public byte[] GetMD5Hash(byte[] input)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            return md5.ComputeHash(input);
        }

        public byte[] GetMD5Hash(Stream inputStream)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            return md5.ComputeHash(inputStream);
        }

        public byte[] GetSHA256Hash(byte[] input)
        {
            SHA256Managed sha256 = new SHA256Managed();
            return sha256.ComputeHash(input);
        }

        public byte[] GetSHA256Hash(Stream inputStream)
        {
            // Only this overload rewinds the stream, so it hashes the whole stream and needs a
            // seekable one. The MD5 stream overload hashes from the current position.
            inputStream.Seek(0, SeekOrigin.Begin);
            SHA256Managed sha256 = new SHA256Managed();
            return sha256.ComputeHash(inputStream);
        }
    }
}
