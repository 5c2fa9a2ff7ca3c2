using Xunit;

namespace MimeRex.Tests
{
    public class WlanTests
    {
        [Fact]
        public void BandStandardAndSecurityRules()
        {
            Assert.Empty(Wlan.Read());     // no wlanapi.dll here: an empty list, never an exception

            // A channel decides the band: 11 is 2.4 GHz, 36 is 5 GHz, and 197 on PHY type 10 is 6
            // GHz. Without a channel, PHY type 6 or 8 alone decides. Type 10 alone gives "not
            // reported".
            Assert.Equal("2.4 GHz", Wlan.Band(new Wlan.Link { Channel = 11, PhyType = 10 }));
            Assert.Equal("5 GHz", Wlan.Band(new Wlan.Link { Channel = 36, PhyType = 7 }));
            Assert.Equal("6 GHz", Wlan.Band(new Wlan.Link { Channel = 197, PhyType = 10 }));
            Assert.Equal("2.4 GHz", Wlan.Band(new Wlan.Link { PhyType = 6 }));
            Assert.Equal("5 GHz", Wlan.Band(new Wlan.Link { PhyType = 8 }));
            Assert.Equal("not reported", Wlan.Band(new Wlan.Link { PhyType = 10 }));

            Assert.Equal("802.11ax (Wi-Fi 6)", Wlan.Standard(10));
            Assert.Equal("802.11n (Wi-Fi 4)", Wlan.Standard(7));
            Assert.Equal("not reported", Wlan.Standard(0));

            // Security takes two codes and names both parts. Some pairs carry an "obsolete"
            // warning and pair 9/4 does not.
            Assert.Equal("WPA2-Personal · AES (CCMP)", Wlan.Security(7, 4));
            Assert.StartsWith("open", Wlan.Security(1, 0));
            Assert.Contains("obsolete", Wlan.Security(1, 1));
            Assert.Contains("obsolete", Wlan.Security(2, 5));
            Assert.Equal("WPA-Personal · TKIP - obsolete", Wlan.Security(4, 2));
            Assert.DoesNotContain("obsolete", Wlan.Security(9, 4));
        }
    }
}
