using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using AnalyticsServer;
using BfLogger;
using BfPlatformLib;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BfLogger.Tests
{
    /// <summary>
    /// The library keeps its server URL for the life of the process, and its log folder
    /// until another is given, so every test shares this one logger, log folder and server.
    /// </summary>
    public class LoggerFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per run keeps the log and server folders of concurrent runs apart.
        /// </summary>
        public readonly string LogDir = Path.Combine(Path.GetTempPath(), "BfLoggerTests-" + Guid.NewGuid());
        public readonly string ServerDir = Path.Combine(Path.GetTempPath(), "BfLoggerServer-" + Guid.NewGuid());
        public readonly AnalyticsListener Server;
        public readonly IBfPlatformLib Lib;

        public LoggerFixture()
        {
            // HttpListener needs a prefix ending in '/'.
            var url = $"http://127.0.0.1:{FreePort()}/Analytics/1.0/";
            Server = new AnalyticsListener(url, ServerDir);
            Server.Start();
            BDI.RegisterType<IBfPlatformLib, BfPlatformLibrary>();
            Lib = BDI.Resolve<IBfPlatformLib>();
            Lib.Initialize("test-client", 1000, 72, "TestApp", "1.0.0", BfConstParam.BFIRST_LOG_VERSION_100, url, LogDir);
            Lib.SetPermission(true);
            Lib.ForceUpload().Wait(); // an app may send what its last run left before it writes
        }

        /// <summary>
        /// A port of 127.0.0.1 where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port. Stopping the listener frees it again
            // for the server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string LogFile => Path.Combine(LogDir, "BfLog", "bflog.log");

        public string ReadyDir => Path.Combine(LogDir, "BfLog", "ready");

        public string[] LogLines()
        {
            return File.Exists(LogFile) ? File.ReadAllLines(LogFile) : new string[0];
        }

        public Dictionary<string, string> LastLog()
        {
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(LogLines().Last());
        }

        /// <summary>
        /// Takes the .gz files the server has stored since the last call: each one's client folder and unzipped lines.
        /// </summary>
        public List<(string ClientId, string[] Lines)> TakeUploads()
        {
            var uploads = new List<(string, string[])>();
            if (!Directory.Exists(ServerDir))
            {
                return uploads;
            }
            // AllDirectories is needed because the server stores each file under a folder named by
            // the client id. Deleting each file after reading means the next call sees only new
            // uploads.
            foreach (var file in Directory.GetFiles(ServerDir, "*.gz", SearchOption.AllDirectories))
            {
                using (var reader = new StreamReader(new GZipStream(File.OpenRead(file), CompressionMode.Decompress)))
                {
                    // The parent folder's name is the client id. Splitting on '\n' with
                    // RemoveEmptyEntries drops the empty entry after the final newline.
                    uploads.Add((Path.GetFileName(Path.GetDirectoryName(file)), reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)));
                }
                File.Delete(file);
            }
            return uploads;
        }

        public void Dispose()
        {
            // The server is stopped first so that no upload writes into ServerDir while it is
            // deleted.
            Server.Stop();
            foreach (var dir in new[] { LogDir, ServerDir })
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
        }
    }

    /// <summary>
    /// All three test classes share one LoggerFixture instance through this collection.
    /// </summary>
    [CollectionDefinition("BfLog")]
    public class BfLogCollection : ICollectionFixture<LoggerFixture>
    {
    }
}
