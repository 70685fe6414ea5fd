/*
 * Checks the registration a calling app does through BDI, and that Initialize stores each given
 * value in InternalBfPlatformLibrary's static fields while an empty string or a zero leaves the
 * stored value as it was.
 */
using BfPlatformLib;
using Xunit;

namespace BfLogger.Tests
{
    /// <summary>
    /// Joining the "BfLog" collection gives this class the one LoggerFixture that the upload and
    /// write tests share.
    /// </summary>
    [Collection("BfLog")]
    public class InitializeTests
    {
        private readonly LoggerFixture fixture;

        public InitializeTests(LoggerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void CallerRegistersAndResolvesTheLibrary()
        {
            BDI.RegisterType<IBfPlatformLib, BfPlatformLibrary>();

            Assert.True(BDI.IsRegistered<IBfPlatformLib>());
            Assert.IsType<BfPlatformLibrary>(BDI.Resolve<IBfPlatformLib>());
        }

        [Fact]
        public void InitializeStoresGivenValuesAndKeepsThemOnEmptyOrZero()
        {
            var url = InternalBfPlatformLibrary.ServerBaseUrl;
            var lib = BDI.Resolve<IBfPlatformLib>();

            lib.Initialize("client-2", 1000, 48, "App2", "2.0", "Log2", "http://127.0.0.1:9/", "other-dir");
            // An all-empty, all-zero call is expected to change nothing, so every value from the
            // line above must survive it.
            lib.Initialize("", 0, 0, "", "", "", "", "");
            // The URL and folder are captured now because the next call puts the fixture's values
            // back, so the shared logger is not left pointing at port 9 and other-dir.
            var stored = (InternalBfPlatformLibrary.ServerBaseUrl, InternalBfPlatformLibrary.LogBaseDir);
            lib.Initialize("", 0, 0, "", "", "", url, fixture.LogDir);

            // These checks still see the values of the first call because the restoring call
            // passed only empty strings and zeros for them.
            Assert.Equal("client-2", InternalBfPlatformLibrary.ClientId);
            Assert.Equal(1000, InternalBfPlatformLibrary.RotateLines);
            Assert.Equal(48, InternalBfPlatformLibrary.RemainingHours);
            Assert.Equal("App2", InternalBfPlatformLibrary.AppId);
            Assert.Equal("2.0", InternalBfPlatformLibrary.AppVersion);
            Assert.Equal("Log2", InternalBfPlatformLibrary.LogVersion);
            Assert.Equal(("http://127.0.0.1:9/", "other-dir"), stored);
        }
    }
}
