using Example;
using org.ElvoMex.Core.Settings;
using org.ElvoMex.ToolsWebGL;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WebPlatformServiceTests
    {
        [Theory]
        [InlineData(RuntimePlatform.Android, "https://game.test/?pwa=true", PlatformType.Android, "Android", true, true)]
        [InlineData(RuntimePlatform.IPhonePlayer, "https://game.test/", PlatformType.iOS, "iOS", true, false)]
        [InlineData(RuntimePlatform.WindowsPlayer, "https://game.test/", PlatformType.PC, "Desktop", false, false)]
        [InlineData((RuntimePlatform)100, "https://game.test/", PlatformType.Unknown, "Unknown", false, false)]
        public void DetectsPlatformWhenStartedByTheEngine(RuntimePlatform runtime, string url, PlatformType platform, string type, bool mobile, bool pwa)
        {
            Application.platform = runtime;
            Application.absoluteURL = url;

            WebPlatformService service = Program.StartPlatformService();

            Assert.Equal(platform, service.CurrentPlatform);
            Assert.Equal(type, service.GetMobileType());
            Assert.Equal(mobile, service.IsMobile());
            Assert.Equal(mobile, GlobalModel.Get<bool>("IsMobile"));
            Assert.Equal(pwa, WebPlatformService.IsPlatformPWA());
            Assert.Equal("Unknown", service.GetBrowserName());
        }
    }
}
