using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BfPlatformLib;
using Xunit;

namespace BfLogger.Tests
{
    [Collection("BfLog")]
    public class UploadTests
    {
        private readonly LoggerFixture fixture;

        public UploadTests(LoggerFixture fixture)
        {
            this.fixture = fixture;
            // Permission is set again for each test because the shared logger keeps whatever a
            // test of another class left.
            fixture.Lib.SetPermission(true);
        }

        /// <summary>
        /// Sends what earlier tests left, so that each test sees only its own uploads.
        /// </summary>
        private async Task Flush()
        {
            // ForceUpload sends any leftovers, and TakeUploads then deletes the .gz files they
            // produced, so a later TakeUploads returns only this test's uploads.
            await fixture.Lib.ForceUpload();
            fixture.TakeUploads();
        }

        private Task Write(string feature)
        {
            return fixture.Lib.WriteLog(new Dictionary<string, string> { { "feature", feature } });
        }

        [Fact]
        public async Task ForceUploadSendsTheWrittenLinesWithTheServersIpAddress()
        {
            await Flush();
            await Write("a");
            // The expected lines leave out empty ones, so the blank line appended here must not
            // show up among the uploaded lines.
            File.AppendAllText(fixture.LogFile, "\r\n");
            await Write("b");
            var written = fixture.LogLines().Where(line => line.Length > 0);

            await fixture.Lib.ForceUpload();

            var upload = Assert.Single(fixture.TakeUploads());
            Assert.Equal(InternalBfPlatformLibrary.ClientId, upload.ClientId);
            // The uploaded lines must match the written lines in order, with only the placeholder
            // replaced by the loopback address the server sees.
            Assert.Equal(written.Select(line => line.Replace("___IPADDRESS_FOR_REPLACE___", "127.0.0.1")), upload.Lines);
            Assert.Empty(Directory.GetFiles(fixture.ReadyDir));
            Assert.Empty(fixture.LogLines());
        }

        [Fact]
        public async Task ReachingRotateLinesUploadsWithoutForceUpload()
        {
            await Flush();
            // Only the rotate-lines value is changed, since empty and zero keep the rest. With 3,
            // the writes of a and b leave two lines and no upload, and the write of c reaches
            // three and uploads all three.
            fixture.Lib.Initialize("", 3, 0, "", "", "", "", "");
            await Write("a");
            await Write("b");
            var beforeRotation = fixture.TakeUploads();
            await Write("c");
            // The value of 1000 is put back before the asserts, so a failing assert does not leave
            // later tests rotating every three lines.
            fixture.Lib.Initialize("", 1000, 0, "", "", "", "", "");

            Assert.Empty(beforeRotation);
            // This expects the upload caused by the third write to be stored by the time that
            // write's task has completed.
            Assert.Equal(3, Assert.Single(fixture.TakeUploads()).Lines.Length);
            Assert.Empty(fixture.LogLines());
        }

        [Fact]
        public async Task UnreachableServerKeepsTheFileUntilTheNextUpload()
        {
            await Flush();
            await Write("kept");
            // With the listener stopped, the upload fails and the rotated file must stay in
            // ReadyDir, which the kept list checks.
            fixture.Server.Stop();
            await fixture.Lib.ForceUpload();
            var kept = Directory.GetFiles(fixture.ReadyDir);
            fixture.Server.Start();
            // Without the delay, two rotations in one millisecond would get the same name.
            await Task.Delay(10); // ready files are named by the millisecond of their rotation
            await Write("new");

            // This upload must send both the kept file and the new lines, and the test expects
            // them to be stored as a single file of two lines.
            await fixture.Lib.ForceUpload();

            Assert.Single(kept);
            var lines = Assert.Single(fixture.TakeUploads()).Lines;
            Assert.Equal(2, lines.Length);
            Assert.Contains(lines, line => line.Contains("\"feature\":\"kept\""));
            Assert.Contains(lines, line => line.Contains("\"feature\":\"new\""));
            Assert.Empty(Directory.GetFiles(fixture.ReadyDir));
        }

        [Fact]
        public async Task ReadyFileOlderThanRemainingHoursIsDeletedAtRotation()
        {
            await Flush();
            // The ready file is backdated by RemainingHours plus one, which is 73 hours with the
            // fixture's 72. The rotation at the next upload must delete it, so only the "new" line
            // reaches the server.
            var expired = Path.Combine(fixture.ReadyDir, "bflog.log.expired");
            File.WriteAllText(expired, "{\"feature\":\"expired\"}\r\n");
            File.SetLastWriteTime(expired, DateTime.Now.AddHours(-InternalBfPlatformLibrary.RemainingHours - 1));
            await Write("new");

            await fixture.Lib.ForceUpload();

            var line = Assert.Single(Assert.Single(fixture.TakeUploads()).Lines);
            Assert.Contains("\"feature\":\"new\"", line);
        }

        [Fact]
        public async Task ProxyIsUsedUntilItIsCleared()
        {
            await Flush();
            await Write("a");

            // A proxy on a port where nothing listens makes the upload fail, so nothing is stored
            // and the rotated file stays in ReadyDir.
            fixture.Lib.SetProxy(new WebProxy($"http://127.0.0.1:{LoggerFixture.FreePort()}/"));
            await fixture.Lib.ForceUpload();
            var sentThroughDeadProxy = fixture.TakeUploads();
            var kept = Directory.GetFiles(fixture.ReadyDir);
            // The test expects a null proxy, set through the static class, to send later uploads
            // straight to the server.
            InternalBfPlatformLibrary.SetProxy(null);
            await Task.Delay(10); // ready files are named by the millisecond of their rotation
            await Write("b");
            await fixture.Lib.ForceUpload();

            Assert.Empty(sentThroughDeadProxy);
            Assert.Single(kept);
            // The kept "a" line and the new "b" line must arrive together in one stored file.
            Assert.Equal(2, Assert.Single(fixture.TakeUploads()).Lines.Length);
        }
    }
}
