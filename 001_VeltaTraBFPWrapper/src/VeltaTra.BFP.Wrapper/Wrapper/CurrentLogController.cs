/*
 * Appends each log entry as one CRLF-terminated UTF-8 line, without a byte order mark, to
 * bflog.log in a BfLog subfolder of the chosen directory, and triggers an upload once the file
 * reaches RotateLines lines. Uploading hands the current file to RotateManager, which moves it
 * into a ready folder, then starts an empty file, pings the server and, on success, sends every
 * ready file and clears that folder. All state is static, and the shown callers run these methods
 * inside InternalBfPlatformLibrary's lock, so appends and uploads do not interleave.
 */
using System;
using System.IO;
using System.Text;

namespace BfPlatformLib
{
    public class CurrentLogController
    {
        private static readonly string LOG_FILE_BASE = "bflog.log";
        private static readonly Encoding utf8_no_bom = new UTF8Encoding(false);
        /// <summary>
        /// Cached path of the current file; it is cleared on every AddLog, so the path is rebuilt
        /// from the latest directory.
        /// </summary>
        private static string TargetFilePath = "";
        /// <summary>
        /// ログ保存先ディレクトリ
        /// </summary>
        private static string _selectedLogDir;

        /// <summary>
        /// ログファイル保存先ディレクトリを取得
        /// </summary>
        /// <returns>保存先ディレクトリパス</returns>
        private static string getLogDir()
        {
            // A null selected directory falls back to LogBaseDir; e.g. with logDir C:\logs the
            // file becomes C:\logs\BfLog\bflog.log.
            string dir = Path.Combine(_selectedLogDir ?? InternalBfPlatformLibrary.LogBaseDir, "BfLog");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        /// <summary>
        /// 使用するディレクトリを設定
        /// </summary>
        /// <param name="logDir">ログ保存先ディレクトリ</param>
        private static void SetLogDir(string logDir)
        {
            _selectedLogDir = logDir;
            TargetFilePath = "";
        }

        /// <summary>
        /// 対象ファイル取得
        /// </summary>
        /// <returns>対象ファイルパス</returns>
        private static string GetTargetFilePath()
        {
            if (String.IsNullOrEmpty(TargetFilePath))
            {
                TargetFilePath = Path.Combine(getLogDir(), LOG_FILE_BASE);
            }
            if (!File.Exists(TargetFilePath))
            {
                File.Create(TargetFilePath).Close();
            }
            return TargetFilePath;
        }

        /// <summary>
        /// ログを追加する
        /// </summary>
        /// <param name="bfLog">出力ログ情報</param>
        /// <param name="logDir">ログ保存先ディレクトリ</param>
        public static void AddLog(BfLog bfLog, string logDir)
        {
            // The directory from this call stays selected after it returns, so a later ForceUpload
            // works on the file of the most recent AddLog.
            SetLogDir(logDir);
            WriteLines(bfLog.ToJson());
            // Rotation is by line count: with RotateLines 10, the tenth append makes the count 10
            // and triggers an upload.
            if (CountExistLines(GetTargetFilePath()) >= InternalBfPlatformLibrary.RotateLines)
            {
                ForceUpload();
            }
        }

        /// <summary>
        /// ファイルに行の文字列を書き込む処理
        /// </summary>
        /// <param name="line">出力文字列</param>
        private static void WriteLines(string line)
        {
            File.AppendAllText(GetTargetFilePath(), line + "\r\n", utf8_no_bom);
        }

        /// <summary>
        /// 行数取得処理
        /// </summary>
        /// <param name="file">対象ファイルパス</param>
        /// <returns>存在行数</returns>
        private static int CountExistLines(string file)
        {
            if (!File.Exists(file))
            {
                File.Create(file).Close();
            }
            int rows = 0;
            using (var reader = File.OpenText(file))
            {
                // The Peek-based loop also counts a final line that lacks a trailing newline.
                for (; reader.Peek() >= 0; rows++)
                {
                    reader.ReadLine();
                }
            }
            return rows;
        }

        /// <summary>
        /// 強制送信処理
        /// </summary>
        public static void ForceUpload()
        {
            // An empty current file ends the call here, so files already waiting in ready are not
            // sent by this call.
            if (CountExistLines(GetTargetFilePath()) <= 0)
            {
                return;
            }
            RotateManager.Rotate(GetTargetFilePath());
            File.Create(GetTargetFilePath()).Close();
            if (UploadManager.IsConnective())
            {
                var readyFiles = RotateManager.CollectUploadableFiles(Path.Combine(Path.GetDirectoryName(GetTargetFilePath()), "ready"));
                if (UploadManager.Upload(InternalBfPlatformLibrary.ClientId, readyFiles))
                {
                    RotateManager.RemoveUploadedFiles();
                }
            }
        }
    }
}
