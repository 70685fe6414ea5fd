/*
 * Checks the JSON line that WriteLog appends to bflog.log: the caller's keys, the common.* values
 * the library adds, and a placeholder for the IP address. It also covers writing into another
 * folder, user values tied to one device, and that with permission off neither WriteLog nor
 * ForceUpload changes any file. Country and language are compared with the fixed values JP and ja.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BfPlatformLib;
using BfPlatformLib.Windows;
using Xunit;

namespace BfLogger.Tests
{
    [Collection("BfLog")]
    public class WriteLogTests
    {
        private readonly LoggerFixture fixture;

        public WriteLogTests(LoggerFixture fixture)
        {
            this.fixture = fixture;
            // Permission is set again because the shared logger keeps what other tests left.
            fixture.Lib.SetPermission(true);
        }

        [Fact]
        public async Task WriteLogAppendsOneJsonLineWithCommonAndTerminalValues()
        {
            // The lines are counted first instead of assuming an empty file, because earlier tests
            // write to the same log.
            var before = fixture.LogLines().Length;

            await fixture.Lib.WriteLog(new Dictionary<string, string> { { "feature", "scan" } });

            Assert.Equal(before + 1, fixture.LogLines().Length);
            var log = fixture.LastLog();
            var os = Environment.OSVersion.Version;
            Assert.Equal("scan", log["feature"]);
            Assert.Equal(InternalBfPlatformLibrary.AppId, log["common.appId"]);
            Assert.Equal(InternalBfPlatformLibrary.AppVersion, log["common.appVersion"]);
            Assert.Equal(InternalBfPlatformLibrary.LogVersion, log["common.logVersion"]);
            // loggedAt and trackId change on each call, so they only have to parse as a date and
            // as a GUID.
            Assert.True(DateTime.TryParse(log["common.loggedAt"], out _));
            Assert.True(Guid.TryParse(log["common.trackId"], out _));
            Assert.Equal("JP", log["common.terminal.country"]);
            Assert.Equal("ja", log["common.terminal.language"]);
            // On disk the address stays a placeholder, and UploadTests expects it to be replaced
            // only at upload.
            Assert.Equal("___IPADDRESS_FOR_REPLACE___", log["common.terminal.ipAddress"]);
            // The OS version is expected as Major.Minor.Build, without the revision.
            Assert.Equal($"{os.Major}.{os.Minor}.{os.Build}", log["common.terminal.osVersion"]);
            Assert.Equal(InternalBfPlatformLibrary.ClientId, log["common.terminal.clientId"]);
        }

        [Fact]
        public async Task WriteLogIntoGivenDirectoryKeepsCallersTrackId()
        {
            // The overload that takes a folder, and SetUserValue and SetDeviceValue, are reached
            // only through the concrete class.
            var lib = (BfPlatformLibrary)fixture.Lib;
            var otherDir = fixture.LogDir + "-other";
            var before = fixture.LogLines().Length;

            // Writing into otherDir creates its own BfLog/bflog.log. The folder is deleted right
            // away because the fixture's Dispose removes only LogDir and ServerDir.
            await lib.WriteLog(new Dictionary<string, string> { { "feature", "other" } }, otherDir);
            var otherLines = File.ReadAllLines(Path.Combine(otherDir, "BfLog", "bflog.log"));
            Directory.Delete(otherDir, true);
            // A trackId given by the caller is expected to win over the generated GUID, while the
            // other common values are still added, which the country check confirms.
            await lib.WriteLog(new Dictionary<string, string> { { "common.trackId", "my-track" } }, fixture.LogDir);

            Assert.Contains("\"feature\":\"other\"", Assert.Single(otherLines));
            // The write into otherDir must not have added a line to the fixture's log, so exactly
            // one new line is expected.
            Assert.Equal(before + 1, fixture.LogLines().Length);
            var log = fixture.LastLog();
            Assert.Equal("my-track", log["common.trackId"]);
            Assert.Equal("JP", log["common.terminal.country"]);
        }

        [Fact]
        public async Task UserValuesAreAddedForTheCurrentDeviceOnly()
        {
            var lib = (BfPlatformLibrary)fixture.Lib;

            // The user values are expected under app.launch.mode and app.user_status while the
            // Scanner SN-1 device is current.
            lib.SetUserValue("trial", "premium", "Scanner", "SN-1");
            await lib.WriteLog(new Dictionary<string, string>());
            var withUser = fixture.LastLog();
            // After switching to another device, those keys must be gone from new logs.
            lib.SetDeviceValue("Printer", "SN-2");
            await lib.WriteLog(new Dictionary<string, string>());
            var otherDevice = fixture.LastLog();

            Assert.Equal("trial", withUser["app.launch.mode"]);
            Assert.Equal("premium", withUser["app.user_status"]);
            Assert.False(otherDevice.ContainsKey("app.launch.mode"));
            Assert.False(otherDevice.ContainsKey("app.user_status"));
        }

        [Fact]
        public async Task WithoutPermissionNothingChangesOnDisk()
        {
            // This first write makes sure the log file exists, so the comparison covers a real
            // file.
            await fixture.Lib.WriteLog(new Dictionary<string, string> { { "feature", "first" } });
            var before = Directory.GetFiles(fixture.LogDir, "*", SearchOption.AllDirectories);
            var lines = fixture.LogLines();

            fixture.Lib.SetPermission(false);
            await fixture.Lib.WriteLog(new Dictionary<string, string> { { "feature", "denied" } });
            await fixture.Lib.ForceUpload();
            // Permission is restored before the asserts, so a failing assert does not leave the
            // shared logger without permission.
            fixture.Lib.SetPermission(true);

            // Both the file list and the content must be unchanged: the denied line was not
            // written, and ForceUpload neither rotated nor removed a file.
            Assert.Equal(before, Directory.GetFiles(fixture.LogDir, "*", SearchOption.AllDirectories));
            Assert.Equal(lines, fixture.LogLines());
        }

        [Fact]
        public void GeoInfoServiceGivesTheNationOfTheLocale()
        {
            Assert.Equal("JP", new GeoInfoService().GetGeoInfoISO2());
        }
    }
}
