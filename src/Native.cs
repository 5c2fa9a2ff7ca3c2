using System.Windows.Forms;

namespace MimeRex
{
    /// <summary>
    /// Thin wrappers over Win32 calls. Every public method swallows failures and returns null,
    /// false or nothing, so a missing DLL or entry point never stops the caller.
    /// </summary>
    static class Native
    {
        // TPM_DEVICE_INFO - tbs.h.
        // Must match NATIVE BYTE-FOR-BYTE: the DLL writes its own struct there and
        // any mismatch scrambles the values.
        struct TPM_DEVICE_INFO
        {
            /// <summary>
            /// Caller sets this to 1 before the call; the field order of all four uints is what the
            /// DLL writes into.
            /// </summary>
            public uint StructVersion;
            public uint TpmVersion;          // 1 = TPM 1.2, 2 = TPM 2.0
            public uint TpmInterfaceType;
            public uint TpmImpRevision;
        }

        /// <summary>
        /// SetLastError is declared, but failure is read only from the bool result.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFirmwareType(out uint type);

        [System.Runtime.InteropServices.DllImport("tbs.dll")]
        static extern uint Tbsi_GetDeviceInfo(uint size, out TPM_DEVICE_INFO info);

        // ---- CPU identity ----
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool IsProcessorFeaturePresent(uint feature);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern System.IntPtr SendMessage(System.IntPtr hWnd, uint msg, System.IntPtr wParam, System.IntPtr lParam);

        /// <summary>
        /// Button message that toggles the shield; lParam 1 shows it, 0 would hide it.
        /// </summary>
        const uint BCM_SETSHIELD = 0x160C; // BCM_FIRST + 0x000C

        // ---- Power management ----
        [System.Runtime.InteropServices.DllImport("powrprof.dll")]
        static extern uint PowerGetActiveScheme(System.IntPtr rootPowerKey, out System.IntPtr activePolicyGuid);

        [System.Runtime.InteropServices.DllImport("powrprof.dll")]
        static extern uint PowerReadFriendlyName(System.IntPtr rootPowerKey, System.IntPtr schemeGuid,
            System.IntPtr subGroup, System.IntPtr setting, byte[] buffer, ref uint bufferSize);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern System.IntPtr LocalFree(System.IntPtr h);

        /// <summary>
        /// UEFI or Legacy BIOS - the same answer msinfo32 gives. UEFI means Secure Boot
        /// can exist on the machine; "Legacy BIOS" means it cannot.
        /// </summary>
        public static string FirmwareType()
        {
            try
            {
                // 2 maps to UEFI and 1 to Legacy BIOS; any other reported value gives null, the
                // same as a failed call.
                return GetFirmwareType(out uint type)
                    ? (type == 2 ? "UEFI" : type == 1 ? "Legacy BIOS" : null)
                    : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// TPM version the firmware reported. "1.2", "2.0", an empty string for an
        /// unknown version, or null when there is no readable TPM.
        /// </summary>
        public static string TpmVersion()
        {
            try
            {
                var info = new TPM_DEVICE_INFO { StructVersion = 1 };
                // A nonzero status means no usable TPM and yields null. The size passed is the
                // managed struct size, 16 bytes for four uints.
                if (Tbsi_GetDeviceInfo((uint)System.Runtime.InteropServices.Marshal.SizeOf<TPM_DEVICE_INFO>(), out info) != 0)
                    return null;
                // An empty string, not null, separates a readable TPM of an unrecognised version
                // from no TPM at all.
                return info.TpmVersion == 2 ? "2.0" : info.TpmVersion == 1 ? "1.2" : "";
            }
            catch { return null; }
        }

        // processorFeature codes for IsProcessorFeaturePresent.
        public const uint PF_SSE2_INSTRUCTIONS_AVAILABLE = 10;      // PF_XMMI64_INSTRUCTIONS_AVAILABLE
        public const uint PF_SSE3_INSTRUCTIONS_AVAILABLE = 13;
        public const uint PF_RDRAND_INSTRUCTIONS_AVAILABLE = 28;
        public const uint PF_SSSE3_INSTRUCTIONS_AVAILABLE = 36;
        public const uint PF_SSE4_1_INSTRUCTIONS_AVAILABLE = 37;
        public const uint PF_SSE4_2_INSTRUCTIONS_AVAILABLE = 38;
        public const uint PF_AVX_INSTRUCTIONS_AVAILABLE = 39;
        public const uint PF_AVX2_INSTRUCTIONS_AVAILABLE = 40;
        public const uint PF_AVX512F_INSTRUCTIONS_AVAILABLE = 41;

        public static bool CpuFeature(uint feature)
        {
            try { return IsProcessorFeaturePresent(feature); }
            catch { return false; }
        }

        /// <summary>
        /// Shows the standard User Account Control shield icon on the button.
        /// </summary>
        public static void ShowShield(Button button)
        {
            // Needs a window handle; reading Handle creates it if the button has none yet.
            try { SendMessage(button.Handle, BCM_SETSHIELD, System.IntPtr.Zero, (System.IntPtr)1); } catch { }
        }

        /// <summary>
        /// The currently active Windows power plan, "Balanced" and so on, or null when
        /// it cannot be read.
        /// </summary>
        public static string ActivePowerPlan()
        {
            var guid = System.IntPtr.Zero;
            try
            {
                // The GUID returned here is allocated by the system and freed by the finally block
                // below, on every path including early returns.
                if (PowerGetActiveScheme(System.IntPtr.Zero, out guid) != 0 || guid == System.IntPtr.Zero)
                    return null;

                uint size = 0;
                // First call with a null buffer only asks for the size in bytes; its status is
                // ignored and a zero size means no name.
                PowerReadFriendlyName(System.IntPtr.Zero, guid, System.IntPtr.Zero, System.IntPtr.Zero, null, ref size);
                if (size == 0) return null;

                var buf = new byte[size];
                if (PowerReadFriendlyName(System.IntPtr.Zero, guid, System.IntPtr.Zero, System.IntPtr.Zero, buf, ref size) != 0)
                    return null;

                // size is in bytes of UTF-16 text and may include the terminating null, so
                // trailing nulls are trimmed before the blank check.
                var name = System.Text.Encoding.Unicode.GetString(buf, 0, (int)size).TrimEnd('\0').Trim();
                return name.Length == 0 ? null : name;
            }
            catch { return null; }
            finally { if (guid != System.IntPtr.Zero) LocalFree(guid); }
        }
    }
}
