// Stand-in for the analytics server that BfLogger uploads to, for running on this machine.
// Usage: dotnet run --project stubs/AnalyticsServer -- <url prefix> <folder>
using System;
using System.Threading;
using AnalyticsServer;

var listener = new AnalyticsListener(args[0], args[1]);
listener.Start();
Console.WriteLine($"Analytics server stand-in on {args[0]}, storing into {args[1]}");
Thread.Sleep(Timeout.Infinite);
