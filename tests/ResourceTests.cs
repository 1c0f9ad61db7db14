/*
 * Checks that both licence texts are embedded as manifest resources in the AppInfo assembly under
 * these exact names.
 */
using Xunit;

namespace TeenupSet.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void LicenceTextsAreEmbeddedUnderTheNamesTheManualReads()
        {
            string[] names = typeof(AppInfo).Assembly.GetManifestResourceNames();
            Assert.Contains("OFL.txt", names);
            Assert.Contains("Lucide-LICENSE.txt", names);
        }
    }
}
