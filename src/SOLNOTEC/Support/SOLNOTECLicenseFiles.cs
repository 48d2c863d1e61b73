/*
 * Formats an assembly's version as major.minor.build, for example 1.2 becomes 1.2.0, because an
 * undefined build (-1) becomes 0; with no version it gives empty text.
 */
using System;
using System.Reflection;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECLicenseFiles
    {
        /// <summary>
        ///  The assembly's version as major.minor.build
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            var v = assembly.GetName().Version;
            return v == null ? string.Empty : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
    }
}
