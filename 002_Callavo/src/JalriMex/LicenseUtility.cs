using System;
using System.IO;

namespace JalriMex
{
    public static class LicenseUtility
    {
        /// <summary>
        /// The plug-in's folder: the folder the Callavo assembly was loaded from (where the companion
        /// libraries and the licence server's proxy settings file sit beside it).
        /// </summary>
        public static string AppPath
        {
            get
            {
                string location = typeof(LicenseUtility).Assembly.Location;
                // Location is empty for an assembly loaded from bytes.
                if (string.IsNullOrEmpty(location))
                    return AppDomain.CurrentDomain.BaseDirectory;
                return Path.GetDirectoryName(location);
            }
        }
    }
}
