/*
 * Builds and posts a multipart/form-data request holding named text fields followed by one file
 * part declared as application/gzip. Callers set fields with AddText and the file with SetFile,
 * then call Send. Send writes the text parts and the file part header, streams the file bytes and
 * closes with the terminating boundary. The shared proxy from InternalBfPlatformLibrary is applied
 * when set, and the HTTP status is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace BfPlatformLib
{
    public class FileUploadHttpClient
    {
        /// <summary>
        /// Text fields to send; AddText with an existing name replaces its value, so each name
        /// appears once in the body.
        /// </summary>
        private Dictionary<string, string> texts = new Dictionary<string, string>();
        private string _fileKey;
        private string _filePath;
        private string _url;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="url">送信先</param>
        internal FileUploadHttpClient(string url)
        {
            _url = url;
        }

        /// <summary>
        /// 送信名と送信内容を設定
        /// </summary>
        /// <param name="name">送信名</param>
        /// <param name="value">送信ファイル名(テキスト)</param>
        internal void AddText(string name, string value)
        {
            texts[name] = value;
        }

        /// <summary>
        /// アップロードする圧縮ファイルの設定
        /// </summary>
        /// <param name="key">送信名</param>
        /// <param name="filePath">送信ファイル名(バイナリ)</param>
        internal void SetFile(string key, string filePath)
        {
            _fileKey = key;
            _filePath = filePath;
        }

        /// <summary>
        /// multipart/form-data でアップロード
        /// </summary>
        /// <returns>処理結果(失敗した場合例外発生)</returns>
        internal HttpStatusCode Send()
        {
            //// boundaryの設定
            var boundary = "BrBFLoggerBoundary" + Environment.TickCount;

            // http接続のためのrequest生成
            HttpWebRequest request = createMultipartRequest(boundary);
            // The proxy is read at send time, so a SetProxy call applies to the next upload.
            if (InternalBfPlatformLibrary.Proxy != null)
            {
                request.Proxy = InternalBfPlatformLibrary.Proxy; // プロキシを使用する場合は設定
            }
            request.KeepAlive = false; // 不要と思われるが一応...
            //// POST Dataを作る
            var body = Encoding.UTF8.GetBytes(getTextBody(boundary) + getFileInfoBody(boundary));
            //// POSt Dataの終わりに添付する boundary
            var terminate = Encoding.UTF8.GetBytes(getTerminateSign(boundary));

            // POST Dataを送信
            sendStream(request, body, terminate);

            // GetResponse throws WebException for error statuses and network failures, so this
            // method either returns a status or throws; UploadManager.Upload catches that and
            // reports false.
            HttpWebResponse response = (HttpWebResponse) request.GetResponse();
            HttpStatusCode res = response.StatusCode;
            // Closing the response and aborting the request release the connection, which
            // KeepAlive false also keeps from being reused.
            response.Close();
            request.Abort();
            return res;
        }

        /// <summary>
        /// multipart/form-data 送信用の request 作成処理
        /// </summary>
        /// <param name="boundary">バンダリー(multipart/form-data 送信時の区切り文字列)</param>
        /// <returns>request</returns>
        private HttpWebRequest createMultipartRequest(string boundary)
        {
            WebRequest request = WebRequest.Create(_url);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            return (HttpWebRequest) request;
        }

        /// <summary>
        /// stream 送信
        /// </summary>
        /// <param name="request">request</param>
        /// <param name="body">body(バイト配列)</param>
        /// <param name="terminate">terminate(バイト配列)</param>
        private void sendStream(HttpWebRequest request, byte[] body, byte[] terminate)
        {
            using (var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read))
            {
                // ContentLength must be set before GetRequestStream and must equal the bytes
                // written below: the UTF-8 header text, the file length and the terminator, e.g.
                // 200 + 1000 + 40 gives 1240.
                request.ContentLength = body.Length + terminate.Length + stream.Length;

                using (var reqStream = request.GetRequestStream())
                {
                    // The file is copied in 1024-byte chunks, so the archive is never loaded whole
                    // into memory.
                    byte[] buffer = new byte[1024];
                    int bytesRead = 0;
                    reqStream.Write(body, 0, body.Length);
                    //ファイルをStreamに書き込む
                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        reqStream.Write(buffer, 0, bytesRead);
                    }
                    reqStream.Write(terminate, 0, terminate.Length);
                    //閉じる
                    reqStream.Close();
                }
            }
        }

        /// <summary>
        /// 送信テキスト部文章作成
        /// </summary>
        /// <param name="boundary">バンダリー(multipart/form-data 送信時の区切り文字列)</param>
        /// <returns>送信テキスト部文章</returns>
        private string getTextBody(string boundary)
        {
            StringBuilder content = new StringBuilder();
            foreach (var item in texts)
            {
                // Each text part is a boundary line, a Content-Disposition header, a blank line,
                // and then the value followed by CRLF.
                content.AppendFormat("--{0}\r\n", boundary)
                        .AppendFormat("content-disposition: form-data; name=\"{0}\"\r\n\r\n", item.Key)
                        .AppendFormat("{0}\r\n", item.Value);
            }
            return content.ToString();
        }

        /// <summary>
        /// 送信バイナリデータ部文章作成
        /// </summary>
        /// <param name="boundary">バンダリー(multipart/form-data 送信時の区切り文字列)</param>
        /// <returns>送信バイナリデータ部文章</returns>
        private string getFileInfoBody(string boundary)
        {
            StringBuilder content = new StringBuilder();
            // The file part header ends with a blank line, so the raw bytes streamed next start
            // the part body; the filename sent is the file's name without its directory.
            content.AppendFormat("--{0}\r\n", boundary)
                        .AppendFormat("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n", _fileKey, Path.GetFileName(_filePath))
                        .Append("Content-Type: application/gzip\r\n\r\n");
            return content.ToString();
        }

        /// <summary>
        /// terminate 出力予定の境界を作成
        /// </summary>
        /// <param name="boundary">バンダリー(multipart/form-data 送信時の区切り文字列)</param>
        /// <returns>境界</returns>
        private string getTerminateSign(string boundary)
        {
            // The leading CRLF ends the file bytes, and the two dashes after the boundary mark the
            // end of the multipart body.
            return "\r\n--"+ boundary + "--\r\n";
        }
        
        /// <summary>
        /// サーバからのレスポンス待ち
        /// </summary>
        /// <param name="request">サーバレスポンス待ちする request</param>
        /// <param name="times">リトライ回数</param>
        /// <returns>応答コード</returns>
#pragma warning disable IDE0060 // 未使用パラメーターを削除してください
        private static HttpStatusCode waitForResponse(WebRequest request, int times)
#pragma warning restore IDE0060 // 未使用パラメーターを削除してください
        {
            return HttpStatusCode.BadGateway;
        }
    }
}
