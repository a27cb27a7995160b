/*
 * Sets Application's platform, mobile flag and URL, starts WebPlatformService through its Awake
 * and Start, and checks the detected platform, mobile type, IsMobile (also published to
 * GlobalModel under "IsMobile"), PWA state and browser name. Application and GlobalModel are
 * static and shared across rows, so each row sets all three inputs first.
 */
using Example;
using org.ElvoMex.Core.Settings;
using org.ElvoMex.ToolsWebGL;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WebPlatformServiceTests
    {
        /// <summary>
        /// Only the "?pwa=true" URL expects PWA, and a WebGL player in a mobile browser counts as
        /// OtherMobile. The undefined value 100 is expected to give Unknown.
        /// </summary>
        [Theory]
        [InlineData(RuntimePlatform.Android, false, "https://game.test/?pwa=true", PlatformType.Android, "Android", true, true)]
        [InlineData(RuntimePlatform.IPhonePlayer, false, "https://game.test/", PlatformType.iOS, "iOS", true, false)]
        [InlineData(RuntimePlatform.WindowsPlayer, false, "https://game.test/", PlatformType.PC, "Desktop", false, false)]
        [InlineData(RuntimePlatform.WebGLPlayer, false, "https://game.test/", PlatformType.PC, "Desktop", false, false)]
        [InlineData(RuntimePlatform.WebGLPlayer, true, "https://game.test/", PlatformType.OtherMobile, "Other Mobile", true, false)]
        [InlineData((RuntimePlatform)100, false, "https://game.test/", PlatformType.Unknown, "Unknown", false, false)]
        public void DetectsPlatformWhenStartedByTheEngine(RuntimePlatform runtime, bool mobileBrowser, string url, PlatformType platform, string type, bool mobile, bool pwa)
        {
            Application.platform = runtime;
            Application.isMobilePlatform = mobileBrowser;
            Application.absoluteURL = url;

            WebPlatformService service = Program.StartPlatformService();

            Assert.Equal(platform, service.CurrentPlatform);
            Assert.Equal(type, service.GetMobileType());
            Assert.Equal(mobile, service.IsMobile());
            Assert.Equal(mobile, GlobalModel.Get<bool>("IsMobile"));
            Assert.Equal(pwa, WebPlatformService.IsPlatformPWA());
            // Every row expects the browser name "Unknown".
            Assert.Equal("Unknown", service.GetBrowserName());
        }
    }
}
