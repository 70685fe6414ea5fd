// A calling app's part: registers and resolves the logger, initializes it, writes each line of
// standard input (key=value pairs joined by &) as one log, then uploads.
// Usage: dotnet run --project examples/BfLoggerExample -- <server base URL> <log folder> [proxy URL]
using System;
using System.Linq;
using System.Net;
using BfLogger;
using BfPlatformLib;
using BfPlatformLib.Windows;

BDI.RegisterType<IBfPlatformLib, BfPlatformLibrary>();
var logger = BDI.Resolve<IBfPlatformLib>();
// An empty client id and zero remaining hours keep what the library already holds. 10 is the
// rotate line count, so every tenth line triggers an upload without ForceUpload.
logger.Initialize("", 10, 0, "BfLoggerExample", "1.0.0", BfConstParam.BFIRST_LOG_VERSION_100, args[0], args[1]);
if (args.Length > 2)
{
    logger.SetProxy(new WebProxy(args[2]));
}
logger.SetPermission(true);
((BfPlatformLibrary)logger).SetUserValue("normal", deviceName: Environment.MachineName);

string line;
while ((line = Console.ReadLine()) != null)
{
    // A key repeated within one line makes ToDictionary throw. A pair without '=' maps its key to
    // an empty string.
    var log = line.Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(pair => pair.Split('=', 2))
        .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");
    logger.WriteLog(log).Wait();
}
logger.ForceUpload().Wait();
Console.WriteLine("Nation: " + new GeoInfoService().GetGeoInfoISO2());
