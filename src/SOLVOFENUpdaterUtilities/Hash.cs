using System;
using System.IO;
using System.Security.Cryptography;

namespace SOLVOFENUpdaterUtilities
{
    public static class Hash
    {
        /// <summary>
        /// The file's SHA-1 as upper-case hex, the form of the FileHashCode the server sends.
        /// </summary>
        public static string ComputeSHA1Hash(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha1 = SHA1.Create())
            {
                return BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }
    }
}
