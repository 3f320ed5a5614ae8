/*
 * Holds a full path and shows only its file name, falling back to the type name when that is null.
 */
using System.IO;

namespace Callavo
{
    internal sealed class FileInfo
    {
        public FileInfo(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; set; }

        public override string ToString()
        {
            return Path.GetFileName(FullPath) ?? base.ToString();
        }
    }
}
