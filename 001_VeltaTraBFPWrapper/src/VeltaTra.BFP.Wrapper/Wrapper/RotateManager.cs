/*
 * Moves a full log file into a sibling ready folder under a timestamped name, deletes ready files
 * older than RemainingHours, and lists and clears that folder around an upload.
 * CollectUploadableFiles remembers the folder it listed in a static field. RemoveUploadedFiles
 * deletes and recreates exactly that folder, so it must follow a collection; without one it does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BfPlatformLib
{
    public class RotateManager
    {
        private static string readyDir;
        /// <summary>
        /// RotateLinesを超えた対象ファイルをreadyフォルダに移動
        /// </summary>
        /// <param name="logFilePath">ログファイルパス</param>
        public static void Rotate(string logFilePath)
        {
            if (File.Exists(logFilePath))
            {
                // Rotated files accumulate in ready while the server is unreachable and are sent
                // together on the next successful upload.
                File.Move(logFilePath, GetReadyFilePath(logFilePath));
            }
            RemoveExpiredLogsByTime(GetReadyDirPath(logFilePath));
        }

        /// <summary>
        /// readyファイルの保存先パスを取得
        /// </summary>
        /// <param name="targetFile">送信対象ファイル</param>
        /// <returns>readyファイルのパス</returns>
        private static string GetReadyFilePath(string targetFile)
        {
            // The UTC time down to milliseconds gives names of the form
            // bflog.log.yyyyMMddHHmmssfff, so rotations in different milliseconds get different
            // names.
            string prefix = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            string fileName = Path.GetFileName(targetFile);
            return Path.Combine(GetReadyDirPath(targetFile), fileName + "." + prefix);
        }

        /// <summary>
        /// READYフォルダのパスを取得
        /// </summary>
        /// <param name="targetFilePath">対象ファイル</param>
        /// <returns>ready用ディレクトリ</returns>
        private static string GetReadyDirPath(string targetFilePath)
        {
            string readyDir = Path.Combine(Path.GetDirectoryName(targetFilePath), "ready");
            Directory.CreateDirectory(readyDir);
            return readyDir;
        }
        
        /// <summary>
        /// 保持時間を超えたファイルを削除
        /// </summary>
        /// <param name="readyDirPath">ready用ディレクトリパス</param>
        private static void RemoveExpiredLogsByTime(string readyDirPath)
        {
            int remainingHours = InternalBfPlatformLibrary.RemainingHours;
            // A file is expired when its last write time plus RemainingHours is not later than
            // now: with 72 hours, a file written 73 hours ago is deleted and one written 71 hours
            // ago is kept.
            var query = from fileName in Directory.GetFiles(readyDirPath)
                        let file = Path.Combine(readyDirPath, fileName)
                        where File.GetLastWriteTime(file).AddHours(remainingHours) <= DateTime.Now
                        select file;

            RemoveExpiredLogs(query);
        }

        /// <summary>
        /// 有効期限分たまったものを削除するメソッドなので実行すると log をクリアする挙動になります
        /// </summary>
        /// <param name="query">対象ファイル名配列</param>
        /// <returns>件数</returns>
        private static int RemoveExpiredLogs(IEnumerable<string> query)
        {
            int fileCount = 0;
            Parallel.ForEach(query, target =>
            {
                File.Delete(target);
                fileCount++;
            });
            return fileCount;
        }

        /// <summary>
        /// 対象ファイル集計
        /// </summary>
        /// <param name="readyDirPath">対象ファイルパス</param>
        /// <returns>対象ログファイル配列</returns>
        public static string[] CollectUploadableFiles(string readyDirPath)
        {
            RotateManager.readyDir = readyDirPath;
            return (from fileName in Directory.GetFiles(readyDirPath)
                    let path = Path.Combine(readyDirPath, fileName)
                    select path).ToArray();
        }

        public static void RemoveUploadedFiles()
        {
            if (!String.IsNullOrEmpty(readyDir)) 
            {
                // Removes the folder with everything in it, not only the listed files, then
                // recreates it empty and forgets the path until the next collection.
                Directory.Delete(readyDir, true);
                Directory.CreateDirectory(readyDir);
                readyDir = null;
            }
        }
    }
}
