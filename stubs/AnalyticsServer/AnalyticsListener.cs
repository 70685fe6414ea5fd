// Stand-in for the analytics server that BfLogger uploads to, for running on this machine.
// GET {prefix}ping/ answers the caller's IP address; POST {prefix}file/ takes multipart/form-data
// with a text part clientId and a file part file, and stores the file as <folder>/<clientId>/<filename>.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace AnalyticsServer
{
    public class AnalyticsListener
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        public AnalyticsListener(string prefix, string folder)
        {
            listener.Prefixes.Add(prefix);
            this.folder = folder;
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public void Stop()
        {
            listener.Stop();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                await Answer(context.Request, context.Response);
            }
        }

        private async Task Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path.EndsWith("/ping/"))
            {
                var body = Encoding.UTF8.GetBytes(request.RemoteEndPoint.Address.ToString());
                response.StatusCode = 200;
                response.OutputStream.Write(body, 0, body.Length);
            }
            else if (request.HttpMethod == "POST" && path.EndsWith("/file/"))
            {
                response.StatusCode = await StoreFile(request);
            }
            else
            {
                response.StatusCode = 404;
            }
            response.Close();
        }

        private async Task<int> StoreFile(HttpListenerRequest request)
        {
            if (!MediaTypeHeaderValue.TryParse(request.ContentType, out var contentType) || contentType.Boundary.Length == 0)
            {
                return 400;
            }
            var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(contentType.Boundary).Value, request.InputStream);
            string clientId = null, fileName = null;
            var file = new MemoryStream();
            MultipartSection section;
            while ((section = await ReadNextSection(reader)) != null)
            {
                var disposition = section.GetContentDispositionHeader();
                if (disposition == null)
                {
                    continue;
                }
                if (disposition.IsFileDisposition() && disposition.Name.Value == "file")
                {
                    var fileSection = section.AsFileSection();
                    fileName = Path.GetFileName(fileSection.FileName);
                    await fileSection.FileStream.CopyToAsync(file);
                }
                else if (disposition.IsFormDisposition() && disposition.Name.Value == "clientId")
                {
                    clientId = await section.AsFormDataSection().GetValueAsync();
                }
            }
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(fileName))
            {
                return 400;
            }
            var clientFolder = Path.Combine(folder, Path.GetFileName(clientId));
            Directory.CreateDirectory(clientFolder);
            File.WriteAllBytes(Path.Combine(clientFolder, fileName), file.ToArray());
            return 200;
        }

        private static async Task<MultipartSection> ReadNextSection(MultipartReader reader)
        {
            try
            {
                return await reader.ReadNextSectionAsync();
            }
            catch (IOException)
            {
                return null; // a malformed body ends the form, and what it lacks gets 400
            }
        }
    }
}
