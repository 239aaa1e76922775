/*
 * Tests whether a file is held open by trying an exclusive read-write open and closing it at once.
 */
using System.IO;

namespace LORVOTRA
{
    public static class FileHandleAPI
    {
        /// <summary>
        /// ほかのハンドルがファイルを開いていて、排他で開けないとき true。
        /// </summary>
        public static bool IsOpen(string path)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return false;
            }
            catch (IOException)
            {
                // A missing file also throws an IOException, so it reports false.
                return File.Exists(path);
            }
        }
    }
}
