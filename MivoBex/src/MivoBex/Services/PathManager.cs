/*
 * Builds the application's folder layout under the executable's base directory, with per-exam
 * folders under Azmon\<id>. It also moves read images into numbered batch folders. The getters
 * only combine strings; EnsureDirectory and the methods that call it are the ones that touch the
 * disk.
 */
using MivoBex.Classes;

namespace MivoBex.Services
{
    public static class PathManager
    {
        private static readonly ILogger _logger = LoggerHelper.GetLogger("PathManager");

        public static string GetAppDir()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static string GetAzmonDir(int azmonId)
        {
            return Path.Combine(GetAppDir(), "Azmon", azmonId.ToString());
        }

        public static string GetImagesDir(int azmonId)
        {
            return Path.Combine(GetAzmonDir(azmonId), "Images");
        }

        public static string GetScanQueueDir()
        {
            return Path.Combine(GetAppDir(), "SCAN");
        }

        public static string GetTestScanDir()
        {
            return Path.Combine(GetAppDir(), "TestScan");
        }

        public static string GetLogsDir()
        {
            return Path.Combine(GetAppDir(), "Logs");
        }

        public static string GetProblemDir(int azmonId, string folderName)
        {
            return Path.Combine(GetAzmonDir(azmonId), folderName);
        }

        public static bool EnsureDirectory(string dirPath)
        {
            try
            {
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                    _logger.Info("Directory created: " + dirPath);
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Error creating directory " + dirPath, ex);
                return false;
            }
        }

        /// <summary>
        /// Creates the exam folder, Images and five problem folders. Because &amp;= does not
        /// short-circuit, every folder is still attempted after a failure, and the result is false
        /// if any of them failed.
        /// </summary>
        public static bool EnsureAzmonDirectories(int azmonId)
        {
            string azmonDir = GetAzmonDir(azmonId);
            string imagesDir = GetImagesDir(azmonId);

            bool success = true;
            success &= EnsureDirectory(azmonDir);
            success &= EnsureDirectory(imagesDir);
            success &= EnsureDirectory(GetProblemDir(azmonId, "NotRead"));
            success &= EnsureDirectory(GetProblemDir(azmonId, "Skipped"));
            success &= EnsureDirectory(GetProblemDir(azmonId, "Skewed"));
            success &= EnsureDirectory(GetProblemDir(azmonId, "ScannerLine"));
            success &= EnsureDirectory(GetProblemDir(azmonId, "LowResolution"));

            return success;
        }

        /// <summary>
        /// picId is zero-based. The folder is (picId)/1000 padded to four digits and the file is
        /// picId%1000+1. For example, picId 1234 goes to 0001\0235.ext, and picId 0 goes to
        /// 0000\0001.ext.
        /// </summary>
        public static string MoveToReadFolder(int azmonId, int picId, string source)
        {
            try
            {
                // The returned path equals source whenever nothing was moved, including this empty
                // or missing case.
                if (string.IsNullOrEmpty(source) || !File.Exists(source))
                    return source;

                int pic = picId + 1;
                string ext = Path.GetExtension(source);

                int folderSuffix = (pic - 1) / 1000;
                string folderName = folderSuffix.ToString("D4");

                string destFolder = Path.Combine(GetAzmonDir(azmonId), folderName);
                EnsureDirectory(destFolder);

                int fileNum = (pic - 1) % 1000 + 1;
                string destFile = Path.Combine(destFolder, $"{fileNum:D4}{ext}");

                int attempt = 1;
                // Existing names get a numeric suffix, so 0235.jpg then 0235_1.jpg then
                // 0235_2.jpg; an existing file is never overwritten.
                while (File.Exists(destFile))
                {
                    destFile = Path.Combine(destFolder, $"{fileNum:D4}_{attempt}{ext}");
                    attempt++;
                }

                File.Copy(source, destFile, false);

                // If the source cannot be deleted, the new copy is removed and the error goes to
                // the outer catch, which returns source, so the image stays only at its original
                // path.
                try { File.Delete(source); } catch { File.Delete(destFile); throw; }

                return destFile;
            }
            catch (Exception ex)
            {
                _logger.Error("Error in MoveToReadFolder: " + ex.Message, ex);
                return source;
            }
        }
    }
}
