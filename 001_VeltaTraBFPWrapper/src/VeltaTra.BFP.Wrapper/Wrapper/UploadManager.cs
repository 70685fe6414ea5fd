/*
 * Checks server reachability and uploads rotated log files as one gzip archive. IsConnective
 * requests url plus ping/ and keeps the response body as the address written into each line in
 * place of the placeholder, so it must run before Upload for that value to be used. Upload
 * compresses all given files into a .gz named after the first file, posts it with the client ID to
 * url plus file/, then deletes the archive. Exceptions in both methods are reported as false.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace BfPlatformLib
{
    public class UploadManager
    {

        private static string url;
        private static string[] logFiles;
        private static string ipAddr;
  
        /// <summary>
        /// ネットワークの接続チェック
        /// </summary>
        /// <returns>ネットワークが接続状態ならTrue</returns>
        public static bool IsConnective()
        {
            try
            {
                initUrl();
                // The base URL needs a trailing slash, since ping/ is appended directly.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "ping/");
                if (InternalBfPlatformLibrary.Proxy != null)
                {
                    request.Proxy = InternalBfPlatformLibrary.Proxy; // プロキシを使用する場合は設定
                }
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    ipAddr = sr.ReadToEnd();
                } 
                request.Abort();
                HttpStatusCode responseCode = response.StatusCode;
                response.Close();
                // Only status 200 counts as connected; error statuses make GetResponse throw and
                // land in the catch.
                return responseCode == HttpStatusCode.OK;
            } 
            catch (Exception)
            {
                return false;
            }
        }

        private static void initUrl()
        {
            // Once set, url keeps its first value, so a ServerBaseUrl changed after the first ping
            // or upload is not used.
            url = string.IsNullOrEmpty(url) ? InternalBfPlatformLibrary.ServerBaseUrl : url;
        }

        /// <summary>
        /// ログを圧縮し送信を行う
        /// </summary>
        /// <param name="clientId">クライアントID</param>
        /// <param name="files">送信対象ファイル</param>
        /// <returns>送信成功:True</returns>
        public static bool Upload(string clientId, string[] files)
        {
            string zipFile = null;
            try
            {
                initUrl();
                logFiles = files;
                zipFile = CompressTargetFiles();
                // CompressTargetFiles returns null for an empty file list, so nothing is sent.
                if (string.IsNullOrEmpty(zipFile))
                {
                    return false;
                }

                FileUploadHttpClient http = new FileUploadHttpClient(url + "file/");
                http.AddText("clientId", clientId);
                http.SetFile("file", zipFile);
                HttpStatusCode result = http.Send();
                // Only 200 OK counts as success; ForceUpload deletes the ready folder only then,
                // so any other result keeps the files for a later attempt.
                if (result.Equals(HttpStatusCode.OK))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Once CompressTargetFiles has returned a path, the archive is deleted whether the
                // send succeeded, failed or threw.
                if (!string.IsNullOrEmpty(zipFile))
                {
                    File.Delete(zipFile);
                }
            }
        }

        /// <summary>
        /// 送信対象ファイル群を圧縮する
        /// </summary>
        /// <returns>送信対象の圧縮ファイル</returns>
        private static string CompressTargetFiles()
        {
            string filePath = String.Empty;
            if (logFiles.Length != 0)
            {
                // The archive lands beside the first file with a UTC suffix, e.g.
                // bflog.log.<stamp> becomes bflog.log.<stamp>.<stamp>.gz.
                filePath = logFiles[0] + DateTime.UtcNow.ToString(".yyyyMMddHHmmssfff") + ".gz";
            }
            else
            {
                return null; // ファイルが渡ってくるはず。ここへは来ない想定
            }

            using (var zipFile = new FileStream(filePath, FileMode.Create))
            {
                // All files go into a single gzip stream one after another, so the server receives
                // their lines concatenated rather than as separate archives.
                using (var zip = new GZipStream(zipFile, CompressionMode.Compress))
                {
                    foreach (var item in logFiles)
                    {
                        addFile(zip, item);
                    }
                }
            }
            return filePath;
        }

        /// <summary>
        /// ファイルから文字列を読み込んで
        /// 置き換えを行った後にファイルに出力する
        /// </summary>
        private static void addFile(GZipStream gz, string file)
        {
            using (var sr = new StreamReader(file, Encoding.UTF8))
            {
                var buffer = new MemoryStream();
                using (var sw = new StreamWriter(buffer))
                {
                    int bytesRead;
                    var bytes = new byte[1024];
                    // Without a ping response body, the placeholder is replaced by Unknown.
                    if (string.IsNullOrEmpty(ipAddr))
                    {
                        ipAddr = "Unknown";
                    }
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Each line is rewritten with the writer's default newline, copied from
                        // the memory buffer into the gzip stream, and the buffer is then emptied,
                        // so memory use stays at about one line.
                        sw.WriteLine(line.Replace("___IPADDRESS_FOR_REPLACE___", ipAddr));
                        sw.Flush();
                        buffer.Position = 0;
                        while ((bytesRead = buffer.Read(bytes, 0, bytes.Length)) > 0)
                        {
                            gz.Write(bytes, 0, bytesRead);
                        }
                        clearBuffer(buffer);
                    }
                }
            }
        }

        /// <summary>
        /// 圧縮ファイルのbufferのリセット
        /// </summary>
        /// <param name="buffer">使用していたメモリストリーム</param>
        private static void clearBuffer(MemoryStream buffer)
        {
            buffer.Position = 0;
            buffer.SetLength(0);
        }
    }
}
