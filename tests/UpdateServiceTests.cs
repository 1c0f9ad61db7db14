/*
 * Checks that UpdateService.IsNewer offers an update only for a version above AppInfo.Version.
 */
using Xunit;

namespace TeenupSet.Tests
{
    public class UpdateServiceTests
    {
        [Fact]
        public void IsNewer_OffersOnlyAHigherVersion()
        {
            // Assumes Version has at least three numeric parts; for example, 1.2.3 gives 1.2.4.
            string[] p = AppInfo.Version.Split('.');
            Assert.True(UpdateService.IsNewer(p[0] + "." + p[1] + "." + (int.Parse(p[2]) + 1)));
            Assert.False(UpdateService.IsNewer(AppInfo.Version));
            Assert.False(UpdateService.IsNewer("0.0.1"));
            Assert.False(UpdateService.IsNewer("새 버전"));
        }
    }
}
