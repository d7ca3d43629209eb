// Stand-in for the maker's Talberia.Utils library, which no registry serves: only what src/ calls.
using System;
using System.IO;
using System.Security.Cryptography;

namespace Talberia.Utils
{
    public enum HashFormat
    {
        Hexadecimal
    }

    /// <summary>
    /// Digests as lower-case hexadecimal strings.
    /// </summary>
    public static class HashUtil
    {
        /// <summary>
        /// The MD5 of the stream from its position to its end; the stream is left at its end.
        /// </summary>
        public static byte[] ComputeMD5Hash(Stream stream)
        {
            using (var md5 = MD5.Create())
                return md5.ComputeHash(stream);
        }

        public static string ConvertHashBytesToString(byte[] hash, HashFormat format)
        {
            return Convert.ToHexStringLower(hash);
        }

        /// <summary>
        /// The MD5 of the stream from its position to its end; the stream is put back where it was.
        /// </summary>
        public static string CalculateMD5(Stream stream)
        {
            return CalculateHash(MD5.Create(), stream);
        }

        public static string CalculateMD5(byte[] data)
        {
            return Convert.ToHexStringLower(MD5.HashData(data));
        }

        /// <summary>
        /// The digest of the stream from its position to its end; the stream is put back where it was.
        /// </summary>
        public static string CalculateHash(HashAlgorithm algorithm, Stream stream)
        {
            long position = stream.Position;
            using (algorithm)
            {
                byte[] hash = algorithm.ComputeHash(stream);
                stream.Position = position;
                return ConvertHashBytesToString(hash, HashFormat.Hexadecimal);
            }
        }

        public static string CalculateMD5FromFile(string path)
        {
            return CalculateHashFromFile(MD5.Create(), path);
        }

        public static string CalculateHashFromFile(HashAlgorithm algorithm, string path)
        {
            using (var stream = File.OpenRead(path))
                return CalculateHash(algorithm, stream);
        }
    }
}
