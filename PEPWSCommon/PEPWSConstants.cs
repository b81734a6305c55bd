using System;
using System.IO;

namespace PEPWSCommon
{
    public static class PEPWSConstants
    {
        /// <summary>
        /// Gets the local folder that programs write PEP messages to, creating it when missing.
        /// </summary>
        /// <returns>Path of the PEP message folder.</returns>
        public static string GetLocalMessagePath()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sage", "PEP");
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
