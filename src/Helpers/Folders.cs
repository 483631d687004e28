using System.IO;

namespace EasyPDF.Helpers
{
    internal static class Folders
    {
        /// <summary>
        /// True when a file can be created in the folder.
        /// </summary>
        public static bool HasWriteAccessToFolder(string folderPath)
        {
            try
            {
                using (File.Create(Path.Combine(folderPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                    return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
