using System;

namespace SOLNOTEC.Support
{
    /// <summary>The program's directory, where its settings and flag files live.</summary>
    public static class SOLNOTECIniFiles
    {
        public static readonly string DIRECTORY = AppContext.BaseDirectory;
    }
}
