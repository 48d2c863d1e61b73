// Stands in for Crestron's SDK on the control processor (Crestron.SimplSharp.CrestronIO); the real one is not served by any registry.
using System;
using System.IO;

namespace Crestron.SimplSharp.CrestronIO
{
    public static class File
    {
        /// <summary>
        ///  The processor's \user\ folder is the local folder CRESTRON_USER_FOLDER (default: ./user)
        /// </summary>
        public static bool Exists(string path)
        {
            if (path == null)
                return false;
            const string user = @"\user\";
            var folder = Environment.GetEnvironmentVariable("CRESTRON_USER_FOLDER");
            var inUser = path.StartsWith(user, StringComparison.OrdinalIgnoreCase);
            var rest = (inUser ? path.Substring(user.Length) : path).Replace('\\', Path.DirectorySeparatorChar);
            return System.IO.File.Exists(inUser ? Path.Combine(string.IsNullOrEmpty(folder) ? "user" : folder, rest) : rest);
        }
    }
}
