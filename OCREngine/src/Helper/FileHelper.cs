/*
 * Removes the file at a path by passing it straight to File.Delete.
 */
using System.IO;

namespace GALVANOR.Classlib.Helper
{
    public static class FileHelper
    {
        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }
    }
}
