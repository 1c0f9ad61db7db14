/*
 * Checks AppInfo.IsIPv4 against dotted addresses, expecting only four numeric parts from 0 to 255
 * to pass.
 */
using Xunit;

namespace TeenupSet.Tests
{
    public class AppInfoTests
    {
        [Theory]
        [InlineData("192.168.0.1", true)]
        [InlineData("", false)]
        [InlineData("192.168.0", false)]
        [InlineData("192.168.0.256", false)]
        [InlineData("192.168.a.1", false)]
        [InlineData("192.168.+1.1", false)]
        public void IsIPv4_TakesOnlyFourPlainPartsUpTo255(string ip, bool expected)
        {
            Assert.Equal(expected, AppInfo.IsIPv4(ip));
        }
    }
}
