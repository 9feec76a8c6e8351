using System;
using System.IO;
using System.Security.Cryptography;

namespace LuaFramework {
    public class Util {
        /// <summary>
        /// The file's MD5, as lowercase hex.
        /// </summary>
        public static string md5file(string file) {
            using (var fs = File.OpenRead(file)) {
                return Convert.ToHexStringLower(MD5.HashData(fs));
            }
        }
    }
}
