using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MimeRex
{
    /// <summary>
    /// The wireless interfaces and their current connections from the native WLAN API
    /// (wlanapi.dll). Any failure - no WLAN service, no DLL - gives an empty list, never an
    /// exception, in the manner of <see cref="Native"/>.
    /// </summary>
    static class Wlan
    {
        /// <summary>One wireless interface and, when connected, its link.</summary>
        internal sealed class Link
        {
            public string Adapter = "";
            public bool Connected;
            public string Ssid;
            public uint Signal;                 // signal quality in percent
            public string Standard;
            public ulong RxKbps;
            public ulong TxKbps;
            public string Security;
            public string Bssid;
            public uint Channel;                // 0 when the driver does not say
            public uint PhyType;                // DOT11_PHY_TYPE
        }

        [DllImport("wlanapi.dll")]
        static extern uint WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll")]
        static extern uint WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        static extern uint WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

        [DllImport("wlanapi.dll")]
        static extern uint WlanQueryInterface(IntPtr clientHandle, ref Guid interfaceGuid, uint opCode, IntPtr reserved,
            out uint dataSize, out IntPtr data, IntPtr opcodeValueType);

        [DllImport("wlanapi.dll")]
        static extern void WlanFreeMemory(IntPtr memory);

        // WLAN_INTF_OPCODE values and WLAN_INTERFACE_STATE's connected state - wlanapi.h.
        const uint OpcodeCurrentConnection = 7;
        const uint OpcodeChannelNumber = 8;
        const int StateConnected = 1;

        // WLAN_INTERFACE_INFO is a GUID, WCHAR[256] and a state: 532 bytes, after the list's two
        // DWORD counters.
        const int InfoSize = 16 + 512 + 4;

        // Offsets into WLAN_CONNECTION_ATTRIBUTES: state, mode and the WCHAR[256] profile name
        // come first, then WLAN_ASSOCIATION_ATTRIBUTES at 520 and WLAN_SECURITY_ATTRIBUTES at 588.
        const int SsidLength = 520, SsidBytes = 524, BssidBytes = 560, PhyTypeAt = 568, SignalAt = 576,
                  RxRateAt = 580, TxRateAt = 584, SecurityEnabledAt = 588, AuthAt = 596, CipherAt = 600;

        public static List<Link> Read()
        {
            var links = new List<Link>();
            IntPtr handle = IntPtr.Zero, list = IntPtr.Zero;
            try
            {
                if (WlanOpenHandle(2, IntPtr.Zero, out _, out handle) != 0) return links;
                if (WlanEnumInterfaces(handle, IntPtr.Zero, out list) != 0) return links;
                int count = Marshal.ReadInt32(list);
                for (int i = 0; i < count; i++)
                {
                    IntPtr info = list + 8 + i * InfoSize;
                    Guid id = Marshal.PtrToStructure<Guid>(info);
                    var link = new Link
                    {
                        Adapter = (Marshal.PtrToStringUni(info + 16, 256) ?? "").TrimEnd('\0').Trim(),
                        Connected = Marshal.ReadInt32(info + 16 + 512) == StateConnected,
                    };
                    if (link.Connected) ReadConnection(handle, id, link);
                    links.Add(link);
                }
            }
            catch { links.Clear(); }
            finally
            {
                try
                {
                    if (list != IntPtr.Zero) WlanFreeMemory(list);
                    if (handle != IntPtr.Zero) WlanCloseHandle(handle, IntPtr.Zero);
                }
                catch { }
            }
            return links;
        }

        static void ReadConnection(IntPtr handle, Guid id, Link link)
        {
            if (WlanQueryInterface(handle, ref id, OpcodeCurrentConnection, IntPtr.Zero, out _, out IntPtr c, IntPtr.Zero) == 0)
            {
                try
                {
                    int length = Math.Min(32, Marshal.ReadInt32(c + SsidLength));
                    var ssid = new byte[Math.Max(0, length)];
                    Marshal.Copy(c + SsidBytes, ssid, 0, ssid.Length);
                    link.Ssid = Encoding.UTF8.GetString(ssid);
                    var mac = new byte[6];
                    Marshal.Copy(c + BssidBytes, mac, 0, 6);
                    link.Bssid = BitConverter.ToString(mac).Replace('-', ':').ToLowerInvariant();
                    link.PhyType = (uint)Marshal.ReadInt32(c + PhyTypeAt);
                    link.Standard = Standard(link.PhyType);
                    link.Signal = (uint)Marshal.ReadInt32(c + SignalAt);
                    link.RxKbps = (uint)Marshal.ReadInt32(c + RxRateAt);
                    link.TxKbps = (uint)Marshal.ReadInt32(c + TxRateAt);
                    link.Security = Marshal.ReadInt32(c + SecurityEnabledAt) == 0
                        ? Security(1, 0)
                        : Security((uint)Marshal.ReadInt32(c + AuthAt), (uint)Marshal.ReadInt32(c + CipherAt));
                }
                finally { WlanFreeMemory(c); }
            }
            if (WlanQueryInterface(handle, ref id, OpcodeChannelNumber, IntPtr.Zero, out _, out IntPtr ch, IntPtr.Zero) == 0)
            {
                try { link.Channel = (uint)Marshal.ReadInt32(ch); }
                finally { WlanFreeMemory(ch); }
            }
        }

        /// <summary>
        /// The radio band from the channel: 1 to 14 is 2.4 GHz, 32 to 177 is 5 GHz and 181 to 233
        /// only exists at 6 GHz. Without a channel the PHY type decides where it can: 802.11b and g
        /// are 2.4 GHz only, 802.11a and ac 5 GHz only.
        /// </summary>
        public static string Band(Link link)
        {
            uint ch = link.Channel;
            if (ch >= 1 && ch <= 14) return "2.4 GHz";
            if (ch >= 32 && ch <= 177) return "5 GHz";
            if (ch >= 181 && ch <= 233) return "6 GHz";
            switch (link.PhyType)
            {
                case 2: case 5: case 6: return "2.4 GHz";      // DSSS, HR-DSSS (b), ERP (g)
                case 4: case 8: return "5 GHz";                // OFDM (a), VHT (ac)
                default: return "not reported";
            }
        }

        /// <summary>DOT11_PHY_TYPE as the 802.11 name.</summary>
        internal static string Standard(uint phyType)
        {
            switch (phyType)
            {
                case 1: return "802.11 (FHSS)";
                case 2: return "802.11 (DSSS)";
                case 4: return "802.11a";
                case 5: return "802.11b";
                case 6: return "802.11g";
                case 7: return "802.11n (Wi-Fi 4)";
                case 8: return "802.11ac (Wi-Fi 5)";
                case 9: return "802.11ad";
                case 10: return "802.11ax (Wi-Fi 6)";
                case 11: return "802.11be (Wi-Fi 7)";
                default: return "not reported";
            }
        }

        /// <summary>
        /// DOT11_AUTH_ALGORITHM and DOT11_CIPHER_ALGORITHM as text. An open network's text starts
        /// with "open"; WEP and TKIP say "obsolete" - AddWifi raises the alarm on both.
        /// </summary>
        internal static string Security(uint auth, uint cipher)
        {
            // Shared-key authentication, or any WEP key, is WEP whatever else the link says.
            if (auth == 2 || cipher == 1 || cipher == 5 || cipher == 0x101) return "WEP - obsolete, broken in minutes";
            if (auth == 1 && cipher == 0) return "open - no encryption";
            string method;
            switch (auth)
            {
                case 1: method = "open"; break;
                case 3: method = "WPA-Enterprise"; break;
                case 4: method = "WPA-Personal"; break;
                case 5: method = "WPA (ad hoc)"; break;
                case 6: method = "WPA2-Enterprise"; break;
                case 7: method = "WPA2-Personal"; break;
                case 8: method = "WPA3-Enterprise 192-bit"; break;
                case 9: method = "WPA3-Personal"; break;
                case 10: method = "OWE (enhanced open)"; break;
                case 11: method = "WPA3-Enterprise"; break;
                default: method = "authentication " + auth; break;
            }
            switch (cipher)
            {
                case 2: return method + " · TKIP - obsolete";
                case 4: return method + " · AES (CCMP)";
                case 8: return method + " · AES (GCMP)";
                case 9: return method + " · AES (GCMP-256)";
                case 10: return method + " · AES (CCMP-256)";
                default: return method;
            }
        }
    }
}
