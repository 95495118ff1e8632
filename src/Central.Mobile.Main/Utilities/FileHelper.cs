/*
 * Thin System.IO wrapper for checking, sizing and deleting files.
 */
using System.IO;

namespace Central.Mobile.Main.Utilities
{
    public class FileHelper : IFileHelper
    {
        public bool FileExists(string filename)
        {
            // Also true for a directory path.
            return File.Exists(filename) || Directory.Exists(filename);
        }

        public long GetFilesize(string filename)
        {
            // Throws if the file is missing.
            return new FileInfo(filename).Length;
        }

        public void DeleteFile(string filename)
        {
            File.Delete(filename);
        }
    }
}
