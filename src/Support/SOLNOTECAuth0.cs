using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Form encoding for the Auth0 account pages.
    /// </summary>
    public static class SOLNOTECAuth0
    {
        public const string cForm = "application/x-www-form-urlencoded";

        /// <summary>
        /// Name/value pairs to "n1=v1&amp;n2=v2", each escaped.
        /// </summary>
        /// <param name="fields">name, value, name, value...</param>
        public static string form(string[] fields)
        {
            var pairs = new List<string>();
            for (int index = 0; index + 1 < fields.Length; index += 2)
                pairs.Add(Uri.EscapeDataString(fields[index] ?? string.Empty) + "=" + Uri.EscapeDataString(fields[index + 1] ?? string.Empty));
            return string.Join("&", pairs);
        }
    }
}
