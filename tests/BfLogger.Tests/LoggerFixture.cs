using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BfLogger;
using BfPlatformLib;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BfLogger.Tests
{
    /// <summary>
    /// The library keeps its log file path and server URL for the life of the process,
    /// so every test shares this one logger, log folder and server.
    /// </summary>
    public class LoggerFixture : IDisposable
    {
        public readonly string LogDir = Path.Combine(Path.GetTempPath(), "BfLoggerTests-" + Guid.NewGuid());
        public readonly IBfPlatformLib Lib;

        public LoggerFixture()
        {
            BDI.RegisterType<IBfPlatformLib, BfPlatformLibrary>();
            Lib = BDI.Resolve<IBfPlatformLib>();
            Lib.Initialize("test-client", 1000, 72, "TestApp", "1.0.0", BfConstParam.BFIRST_LOG_VERSION_100, "", LogDir);
            Lib.SetPermission(true);
        }

        public string LogFile => Path.Combine(LogDir, "BfLog", "bflog.log");

        public string[] LogLines()
        {
            return File.Exists(LogFile) ? File.ReadAllLines(LogFile) : new string[0];
        }

        public Dictionary<string, string> LastLog()
        {
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(LogLines().Last());
        }

        public void Dispose()
        {
            if (Directory.Exists(LogDir))
            {
                Directory.Delete(LogDir, true);
            }
        }
    }

    [CollectionDefinition("BfLog")]
    public class BfLogCollection : ICollectionFixture<LoggerFixture>
    {
    }
}
