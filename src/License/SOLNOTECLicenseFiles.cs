using System.Reflection;

namespace SOLNOTEC.License
{
    /// <summary>
    /// Driver files and their versions
    /// </summary>
    public static class SOLNOTECLicenseFiles
    {
        /// <summary>The assembly's version text, empty when it has none.</summary>
        public static string driverVersion(Assembly assembly)
        {
            return assembly?.GetName().Version?.ToString() ?? string.Empty;
        }
    }
}
