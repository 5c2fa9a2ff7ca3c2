/*
 * Builds a HardwareSnapshot that describes the local machine. It reads WMI classes across several
 * namespaces, plus registry values, the System event log, the shell and a few Native calls. Read
 * creates a fresh reader, and its Scan first runs Prefetch to fill the per-instance query cache in
 * parallel; it then lays the sections out one after another, so later Query calls are normally
 * cache hits. Scan builds the health check before the summary because the health check writes the
 * Windows 11 verdict fields that the summary reads, and the physical-disk list and BitLocker map
 * are likewise built once and shared between sections. Failed queries in the core namespaces go to
 * the snapshot's problem list, and the static helpers at the bottom turn raw WMI values into
 * display text, mapping empty, placeholder and unknown-code values to null or "not reported".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MimeRex
{
    /// <summary>
    /// Queries WMI and related APIs for describing this machine.
    /// Pure .NET, no external tools.
    /// </summary>
    sealed class HardwareReader
    {
        /// <summary>Categories in the order the sidebar shows them.</summary>
        public static readonly string[] CategoryNames =
            {"Summary", "Health check", "Motherboard & BIOS", "Processor", "Memory", "Disk drives", "Volumes",
             "Graphics", "Displays", "Network", "Audio", "Peripherals", "Power & battery", "Operating system",
             "Drivers", "Problem devices"};

        /// <summary>
        /// Text that firmware leaves in unfilled SMBIOS fields. S compares a trimmed value against
        /// this set, ignoring case, and returns null on a hit. A board that reports "Default
        /// string" as its serial therefore looks the same as one that reports nothing, and
        /// fallbacks such as the enclosure serial in Scan get their turn.
        /// </summary>
        static readonly HashSet<string> Placeholder = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "To Be Filled By O.E.M.", "To be filled by O.E.M", "Default string", "Default String",
            "System Product Name", "System manufacturer", "System Serial Number", "System Version",
            "Base Board Serial Number", "Chassis Serial Number", "Not Specified", "Not Applicable", "N/A",
            "None", "OEM", "O.E.M.", "INVALID", "Type1ProductConfigId", "SKU", "Not Available",
            "Base Board", "Chassis Manufacture", "No Asset Tag", "No Asset Information"
        };

        /// <summary>
        /// Pulls a channel letter A to H out of slot labels: "ChannelB-DIMM0" matches "Channel"
        /// then "B", and "DIMM_A1" matches "DIMM_" then "A". The lookahead rejects a letter that is
        /// followed by another letter, so a word after the prefix is not taken as a channel.
        /// ChannelMode relies on group 1 holding the single letter.
        /// </summary>
        static readonly Regex ChannelName = new Regex(
            @"(?:channel\s*-?\s*|dimm[_\s-]?|chan\s*)([A-H])(?![A-Za-z])",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Four-hex-digit USB vendor IDs mapped to display names. AddUsbDevices looks them up
        /// case-insensitively with the VID it parsed from the device ID, and an ID not listed is
        /// shown as the bare VID:PID pair.
        /// </summary>
        static readonly Dictionary<string, string> UsbVendors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["03F0"] = "HP", ["0403"] = "FTDI", ["0424"] = "Microchip", ["0458"] = "Genius", ["045E"] = "Microsoft",
            ["046D"] = "Logitech", ["04A9"] = "Canon", ["04B8"] = "Epson", ["04CA"] = "Lite-On", ["04E8"] = "Samsung",
            ["04F2"] = "Chicony", ["04F9"] = "Brother", ["05AC"] = "Apple", ["05E3"] = "Genesys Logic", ["067B"] = "Prolific",
            ["06CB"] = "Synaptics", ["0781"] = "SanDisk", ["0951"] = "Kingston", ["093A"] = "Pixart", ["090C"] = "Silicon Motion",
            ["0A5C"] = "Broadcom", ["0B05"] = "ASUS", ["0BC2"] = "Seagate", ["0BDA"] = "Realtek", ["0C45"] = "Microdia",
            ["0CF3"] = "Qualcomm Atheros", ["0D8C"] = "C-Media", ["0E8D"] = "MediaTek", ["1050"] = "Yubico",
            ["1058"] = "Western Digital", ["10C4"] = "Silicon Labs", ["12D1"] = "Huawei", ["138A"] = "Validity",
            ["13D3"] = "AzureWave", ["152D"] = "JMicron", ["1532"] = "Razer", ["174C"] = "ASMedia", ["17EF"] = "Lenovo",
            ["18D1"] = "Google", ["1A86"] = "QinHeng (CH340)", ["1B1C"] = "Corsair", ["1BCF"] = "Sunplus",
            ["2109"] = "VIA Labs", ["22B8"] = "Motorola", ["2717"] = "Xiaomi", ["27C6"] = "Goodix", ["2A70"] = "OnePlus",
            ["413C"] = "Dell", ["5986"] = "Bison", ["8086"] = "Intel", ["8087"] = "Intel"
        };

        /// <summary>
        /// WMI namespaces the reader queries. Cache keys combine namespace and query text, so the
        /// same class under two namespaces is cached separately. Prefetch treats RootWmi, TpmNs,
        /// PowerNs, SecurityCenter, DeviceGuardNs and BitLockerNs as the optional ones.
        /// </summary>
        const string CimV2 = @"root\CIMV2";
        const string RootWmi = @"root\WMI";              // EDID and battery static data.
        const string Storage = @"root\Microsoft\Windows\Storage";
        const string TpmNs = @"root\CIMV2\Security\MicrosoftTpm";
        const string PowerNs = @"root\CIMV2\power";
        const string SecurityCenter = @"root\SecurityCenter2";
        const string DeviceGuardNs = @"root\Microsoft\Windows\DeviceGuard";
        const string BitLockerNs = @"root\CIMV2\Security\MicrosoftVolumeEncryption";

        /// <summary>
        /// USB PnP entities whose device ID starts with a vendor ID. The doubled backslash is the
        /// WQL escape for a literal one inside LIKE. Only the columns AddUsbDevices reads are
        /// selected, and the constant is shared with Prefetch so both use the same cache key.
        /// </summary>
        const string UsbQuery = @"SELECT Name, DeviceID, Status, PNPClass, Service, CompatibleID FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\VID%'";
        /// <summary>
        /// Every Bluetooth-class PnP entity, radios and paired devices alike. AddBluetooth and
        /// BuildDrivers both use this constant, so the second caller gets the cached list.
        /// </summary>
        const string BluetoothQuery = "SELECT Name, DeviceID, Status, Manufacturer FROM Win32_PnPEntity WHERE PNPClass='Bluetooth'";
        const string QfeQuery = "SELECT HotFixID, InstalledOn FROM Win32_QuickFixEngineering";
        /// <summary>
        /// Licensing products that have a partial product key and match one fixed application ID;
        /// AddSecurity reads only the first row returned.
        /// </summary>
        const string LicenseQuery = "SELECT Name, Description, LicenseStatus, PartialProductKey FROM SoftwareLicensingProduct WHERE PartialProductKey IS NOT NULL AND ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f'";
        /// <summary>
        /// Selects only the firmware-embedded key column. AddSecurity tests it for null and puts
        /// nothing of the key itself into the output.
        /// </summary>
        const string FirmwareKeyQuery = "SELECT OA3xOriginalProductKey FROM SoftwareLicensingService";

        // Filled once by ReadPhysicalDisks and reused by the summary and the disk sections.
        List<PhysicalDisk> _physical;

        /// <summary>
        /// Query results keyed by "namespace|query". The list, possibly empty, is stored for failed
        /// queries too, so a failure is not run again during this scan. Guarded by _gate because
        /// Prefetch fills it from several threads.
        /// </summary>
        readonly Dictionary<string, List<ManagementObject>> _cache = new Dictionary<string, List<ManagementObject>>();
        /// <summary>
        /// Error text for each cache key whose query threw, stored even when the failure was not
        /// reported as a problem. Failed reads it so TpmText and AddSecurity can tell "could not
        /// ask" from "nothing there".
        /// </summary>
        readonly Dictionary<string, string> _failed = new Dictionary<string, string>();
        /// <summary>
        /// Lock for _cache and _failed only; the WMI calls themselves run outside it.
        /// </summary>
        readonly object _gate = new object();
        /// <summary>
        /// The Windows 11 verdict text and its failure flag. AddWindows11 writes them during
        /// BuildHealth and BuildSummary reads them; a summary built before the health check would
        /// show the initial "not checked".
        /// </summary>
        string _win11Verdict = "not checked";
        bool _win11Fails;
        /// <summary>
        /// Drive letter to BitLocker state, built lazily by BitLockerStates and shared by
        /// BuildVolumes and AddSecurity; it stays null until the first request.
        /// </summary>
        Dictionary<string, int> _bitLocker;

        /// <summary>
        /// Each call makes a new reader, so the query cache, disk list and BitLocker map last for
        /// one scan and a second Read queries everything again.
        /// </summary>
        public static HardwareSnapshot Read() => new HardwareReader().Scan();

        HardwareSnapshot Scan()
        {
            // The problem list on the snapshot is passed to nearly every query, so failures from
            // all sections collect in one place as they happen.
            var snap = new HardwareSnapshot();
            // Times the whole scan, prefetch included; the elapsed time becomes snap.Duration at
            // the end.
            var clock = Stopwatch.StartNew();
            // Elevation is checked once here and reused by the summary and operating system
            // sections.
            snap.Elevated = IsElevated();
            // Has to run before the One and Query calls below: it runs the queries in parallel,
            // and every later call with the same namespace and text is then served from the cache.
            Prefetch(snap.Problems);

            // One returns the first instance or null. S, U, UL and B accept a null object and
            // return null, so a machine lacking one of these classes still produces all sections.
            var cs = One(CimV2, "SELECT * FROM Win32_ComputerSystem", snap.Problems);
            var bios = One(CimV2, "SELECT * FROM Win32_BIOS", snap.Problems);
            var board = One(CimV2, "SELECT * FROM Win32_BaseBoard", snap.Problems);
            var encl = One(CimV2, "SELECT * FROM Win32_SystemEnclosure", snap.Problems);
            var os = One(CimV2, "SELECT * FROM Win32_OperatingSystem", snap.Problems);
            var cpus = Query(CimV2, "SELECT * FROM Win32_Processor", snap.Problems);
            var modules = Query(CimV2, "SELECT * FROM Win32_PhysicalMemory", snap.Problems);
            var disks = Query(CimV2, "SELECT * FROM Win32_DiskDrive", snap.Problems);
            // RealFirst puts PCI adapters ahead of the rest. BuildTiles shows only gpus[0], so
            // this order decides which card the Graphics tile names.
            var gpus = RealFirst(Query(CimV2, "SELECT * FROM Win32_VideoController", snap.Problems));

            snap.Vendor = S(cs, "Manufacturer") ?? "";
            snap.Model = S(cs, "Model") ?? "";
            snap.Family = S(cs, "SystemFamily") ?? "";
            // The BIOS serial is preferred. When it is missing or a placeholder, S gives null and
            // the enclosure serial is tried, with an empty string when both fail.
            snap.Serial = S(bios, "SerialNumber") ?? S(encl, "SerialNumber") ?? "";
            // Chassis and OS name are stored on the snapshot; the summary and board sections reuse
            // snap.Chassis instead of recomputing it.
            snap.Chassis = ChassisText(encl);
            snap.OsName = OsCaption(os);

            // The health check runs first: the summary shows its Windows 11 verdict.
            var health = BuildHealth(snap, os, cpus, modules, disks);
            // Sections are added in the same order and with the same Name values as CategoryNames,
            // even though the health section was built first.
            snap.Sections.Add(BuildSummary(snap, cs, bios, board, encl, os, cpus, modules, disks, gpus));
            snap.Sections.Add(health);
            snap.Sections.Add(BuildBoard(snap, board, encl, bios, cs));
            snap.Sections.Add(BuildProcessor(cpus, cs));
            snap.Sections.Add(BuildMemory(snap, cs, modules));
            snap.Sections.Add(BuildDisks(snap, disks));
            snap.Sections.Add(BuildVolumes(snap));
            snap.Sections.Add(BuildGraphics(gpus));
            snap.Sections.Add(BuildDisplays(snap));
            snap.Sections.Add(BuildNetwork(snap));
            snap.Sections.Add(BuildAudio(snap));
            snap.Sections.Add(BuildPeripherals(snap));
            snap.Sections.Add(BuildPower(snap));
            snap.Sections.Add(BuildOperatingSystem(snap, os, cs));
            snap.Sections.Add(BuildDrivers(snap, gpus));
            snap.Sections.Add(BuildProblemDevices(snap));
            // Tiles are built last from objects the sections already read, so they cost no extra
            // WMI calls.
            snap.Tiles = BuildTiles(cs, cpus, modules, disks, gpus, os);
            snap.Duration = clock.Elapsed;
            return snap;
        }

        // ------- sections -------

        InfoSection BuildSummary(HardwareSnapshot snap, ManagementObject cs, ManagementObject bios, ManagementObject board,
            ManagementObject encl, ManagementObject os, List<ManagementObject> cpus, List<ManagementObject> modules,
            List<ManagementObject> disks, List<ManagementObject> gpus)
        {
            // Repeats headline values from the other sections. As the first caller of
            // ReadPhysicalDisks, it decides when the storage namespace and reliability counters
            // are read.
            var section = new InfoSection { Name = "Summary", Title = "System summary" };
            section.Add("Computer name", Environment.MachineName);
            section.Add("Manufacturer", S(cs, "Manufacturer"));
            section.Add("Model", S(cs, "Model"));
            // These rows appear only when S returns a real value; a value listed in Placeholder
            // counts as missing.
            section.AddIf(!string.IsNullOrEmpty(S(cs, "SystemFamily")), "System family", S(cs, "SystemFamily"));
            section.AddIf(!string.IsNullOrEmpty(S(cs, "SystemSKUNumber")), "System SKU", S(cs, "SystemSKUNumber"));
            section.Add("Serial number", snap.Serial);
            section.Add("Chassis", snap.Chassis);
            section.Add("System type", S(cs, "SystemType"));

            section.Group("Motherboard and firmware");
            section.Add("Motherboard", Join(S(board, "Manufacturer"), S(board, "Product")));
            section.Add("BIOS / UEFI", BiosText(bios));
            section.Add("BIOS mode", FirmwareMode());
            section.Add("Secure Boot", SecureBootText());
            section.Add("TPM", TpmText());

            section.Group("Processor");
            // With one CPU the row is plain "Processor"; with two they become "Processor 1" and
            // "Processor 2".
            for (int i = 0; i < cpus.Count; i++)
                section.Add(cpus.Count != 1 ? "Processor " + (i + 1) : "Processor", CpuLine(cpus[i]));

            section.Group("Memory");
            section.Add("Installed RAM", BytesLong(InstalledMemory(modules, cs)));
            section.Add("Modules", MemorySlotText(modules, snap.Problems));
            section.Add("Memory type", MemoryTypeSummary(modules, true));

            section.Group("Storage");
            // The first call queries MSFT_PhysicalDisk and its reliability counters; BuildDisks
            // later receives this same list object.
            var physical = ReadPhysicalDisks(snap.Problems);
            foreach (var d in disks)
            {
                var p = MatchPhysical(physical, d);
                // Life left is shown only when PhysicalDisk.LifeLeft has a value. For example, a
                // wear of 7 adds "93 % life left", while an HDD or an unmatched disk adds nothing
                // because Join drops null parts.
                double? life = p?.LifeLeft;
                section.Add(S(d, "Caption") ?? "Disk", Join(
                    Bytes(UL(d, "Size")),
                    p?.MediaType ?? MediaShort(d),
                    p?.BusType ?? S(d, "InterfaceType"),
                    p?.Health,
                    life != null ? life.Value.ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " % life left" : null));
            }

            section.Group("Graphics");
            // One row per adapter, PCI cards first; Join leaves out memory, resolution or refresh
            // rate when they come back as "not reported".
            foreach (var g in gpus)
                section.Add(S(g, "Name") ?? "Display adapter", Join(GpuMemory(g), Resolution(g), Hz(U(g, "CurrentRefreshRate"))));

            section.Group("Operating system");
            section.Add("Operating system", OsCaption(os));
            section.Add("Version", OsVersionText(os));
            section.Add("Installed", Local(Dmtf(os, "InstallDate")));
            section.Add("Last boot", Local(Dmtf(os, "LastBootUpTime")));
            section.Add("Uptime", UptimeNote(os));
            // Reads the fields set by AddWindows11; the third argument passes its failure flag
            // along with the text.
            section.Add("Windows 11 ready", _win11Verdict, _win11Fails);
            section.Add("Logged on user", Environment.UserDomainName + "\\" + Environment.UserName);
            section.Add("Domain / workgroup", S(cs, "Domain"));
            // Wording chosen from the IsElevated result taken at the start of Scan.
            section.Add("Scan", snap.Elevated
                ? "running elevated - every value available"
                : "running as a standard user - SMART counters and some serial numbers stay hidden");
            return section;
        }

        InfoSection BuildBoard(HardwareSnapshot snap, ManagementObject board, ManagementObject encl, ManagementObject bios, ManagementObject cs)
        {
            // Board, chassis, firmware and platform values. The BIOS mode, Secure Boot and TPM
            // rows call the same helpers as the summary: those read the registry again each time,
            // while TpmText's WMI query comes from the cache.
            var section = new InfoSection { Name = "Motherboard & BIOS", Title = "Motherboard and firmware" };
            section.Group("Motherboard");
            section.Add("Manufacturer", S(board, "Manufacturer"));
            section.Add("Product", S(board, "Product"));
            section.Add("Version", S(board, "Version"));
            section.Add("Serial number", S(board, "SerialNumber"));
            section.Add("Asset tag", S(board, "Tag"));
            section.Add("Hosting board", YesNo(B(board, "HostingBoard")));

            section.Group("Chassis");
            section.Add("Type", snap.Chassis);
            section.Add("Manufacturer", S(encl, "Manufacturer"));
            section.Add("Serial number", S(encl, "SerialNumber"));
            section.Add("Asset tag", S(encl, "SMBIOSAssetTag"));
            section.Add("Lock present", YesNo(B(encl, "LockPresent")));

            section.Group("BIOS / UEFI");
            section.Add("Vendor", S(bios, "Manufacturer"));
            // SMBIOSBIOSVersion is preferred, with the generic Version property as the fallback
            // when it is absent or a placeholder.
            section.Add("Version", S(bios, "SMBIOSBIOSVersion") ?? S(bios, "Version"));
            // Passing false to Local gives the short date with no time.
            section.Add("Release date", Local(Dmtf(bios, "ReleaseDate"), false));
            section.Add("SMBIOS version", SmbiosVersion(bios));
            section.Add("BIOS mode", FirmwareMode());
            section.Add("Secure Boot", SecureBootText());
            section.Add("System serial number", S(bios, "SerialNumber"));
            // EcVersion treats a major version of 0xFF as absent.
            section.Add("Embedded controller", EcVersion(bios));

            section.Group("Platform");
            section.Add("System type", S(cs, "SystemType"));
            section.Add("Hypervisor present", YesNo(B(cs, "HypervisorPresent")));
            section.Add("Boot state", S(cs, "BootupState"));
            section.Add("Thermal state", ThermalText(cs));
            section.Add("TPM", TpmText());
            return section;
        }

        InfoSection BuildProcessor(List<ManagementObject> cpus, ManagementObject cs)
        {
            // One group per processor object; the Empty text covers a Win32_Processor query that
            // returned nothing.
            var section = new InfoSection { Name = "Processor", Title = "Processor", Empty = "No processor reported." };
            foreach (var cpu in cpus)
            {
                section.Group(S(cpu, "Name") ?? "Processor");
                section.Add("Manufacturer", S(cpu, "Manufacturer"));
                section.Add("Socket", S(cpu, "SocketDesignation"));
                section.Add("Description", S(cpu, "Description"));
                section.Add("Cores", Num(U(cpu, "NumberOfCores")));
                section.Add("Logical processors", Num(U(cpu, "NumberOfLogicalProcessors")));
                section.Add("Enabled cores", Num(U(cpu, "NumberOfEnabledCore")));
                section.Add("Base clock", Mhz(U(cpu, "MaxClockSpeed")));
                section.Add("Current clock", Mhz(U(cpu, "CurrentClockSpeed")));
                section.Add("External clock", Mhz(U(cpu, "ExtClock")));
                section.Add("L2 cache", Kb(U(cpu, "L2CacheSize")));
                section.Add("L3 cache", Kb(U(cpu, "L3CacheSize")));
                section.Add("Address width", Bit(U(cpu, "AddressWidth")));
                section.Add("Data width", Bit(U(cpu, "DataWidth")));
                section.Add("Processor ID", S(cpu, "ProcessorId"));
                section.Add("Virtualization in firmware", YesNo(B(cpu, "VirtualizationFirmwareEnabled")));
                section.Add("Second level address translation", YesNo(B(cpu, "SecondLevelAddressTranslationExtensions")));
                section.Add("Load right now", Percent(U(cpu, "LoadPercentage")));
                section.Add("Status", S(cpu, "Status"));
                section.Add("Device ID", S(cpu, "DeviceID"));
            }
            // Machine-wide features and totals come once, after the per-processor groups, and only
            // when at least one processor was reported. They come from CPU feature flags, the
            // registry and Win32_ComputerSystem rather than from a processor object.
            if (cpus.Count > 0)
            {
                section.Group("Features");
                section.Add("Instruction sets", InstructionSets());
                section.Add("Data execution prevention (NX)", YesNo(Native.CpuFeature(12u))); // PF_NX_ENABLED
                section.Add("Microcode revision", Microcode());
                section.Group("Totals");
                section.Add("Physical processors", Num(U(cs, "NumberOfProcessors")));
                section.Add("Logical processors", Num(U(cs, "NumberOfLogicalProcessors")));
                section.Add("Hypervisor present", YesNo(B(cs, "HypervisorPresent")));
            }
            return section;
        }

        InfoSection BuildMemory(HardwareSnapshot snap, ManagementObject cs, List<ManagementObject> modules)
        {
            // A table with one row per memory module, with cells in Columns order; the totals go
            // into a separate key-value section attached as Extra.
            var section = new InfoSection
            {
                Name = "Memory",
                Title = "Memory modules",
                KeyValue = false,
                Columns = new[] { "Slot", "Size", "Type", "Speed", "Configured", "Form factor", "Manufacturer", "Part number", "Serial number" },
                Empty = "No memory module reported. SMBIOS memory data is often hidden in virtual machines."
            };
            foreach (var m in modules)
            {
                // Each row must keep nine cells in Columns order: slot, size, type, speed,
                // configured speed, form factor, manufacturer, part number, serial.
                section.Row(new[]
                {
                    Join(S(m, "DeviceLocator"), S(m, "BankLabel")),
                    Bytes(UL(m, "Capacity")),
                    MemoryType(m),
                    Mhz(U(m, "Speed")),
                    Mhz(U(m, "ConfiguredClockSpeed")),
                    FormFactor(U(m, "FormFactor")),
                    S(m, "Manufacturer"),
                    S(m, "PartNumber"),
                    S(m, "SerialNumber")
                });
            }

            var totals = new InfoSection { Name = "Memory totals", Title = "Memory totals" };
            // The two rows differ in source: the module capacities summed, versus
            // Win32_ComputerSystem's TotalPhysicalMemory.
            totals.Add("Installed RAM", BytesLong(InstalledMemory(modules, cs)));
            totals.Add("Usable to Windows", BytesLong(UL(cs, "TotalPhysicalMemory")));
            totals.Add("Modules fitted", modules.Count.ToString(System.Globalization.CultureInfo.CurrentCulture));
            // A board can report more than one memory array; each adds its own pair of rows under
            // the same keys.
            foreach (var array in Query(CimV2, "SELECT * FROM Win32_PhysicalMemoryArray", snap.Problems))
            {
                totals.Add("Slots on board", Num(U(array, "MemoryDevices")));
                // MaxCapacity is in kilobytes and Kb multiplies by 1024 first: 33,554,432 KB shows
                // as 32 GB followed by the exact byte count.
                totals.Add("Maximum capacity", Kb(U(array, "MaxCapacity"), true));
            }
            totals.Add("Memory type", MemoryTypeSummary(modules, true));
            totals.Add("Channel mode", ChannelMode(modules));
            section.Extra = totals;
            return section;
        }

        InfoSection BuildDisks(HardwareSnapshot snap, List<ManagementObject> disks)
        {
            // Disk table with one row per Win32_DiskDrive, enriched where MatchPhysical finds the
            // storage-namespace entry. Unmatched disks fall back to Win32_DiskDrive's own media
            // and interface fields.
            var section = new InfoSection
            {
                Name = "Disk drives",
                Title = "Disk drives",
                KeyValue = false,
                Columns = new[] { "Model", "Size", "Media", "Bus", "Firmware", "Serial number", "Health", "Power on", "Life left", "Parts" },
                Empty = "No disk drive reported."
            };
            // Returns the list cached during BuildSummary, so no second MSFT_PhysicalDisk query or
            // reliability-counter read happens here.
            var physical = ReadPhysicalDisks(snap.Problems);
            foreach (var d in disks)
            {
                var p = MatchPhysical(physical, d);
                // Cells follow Columns: model, size, media, bus, firmware, serial, health,
                // power-on hours, life left, partitions.
                var row = InfoRow.Cells(new[]
                {
                    S(d, "Model") ?? S(d, "Caption"),
                    Bytes(UL(d, "Size")),
                    p?.MediaType ?? MediaShort(d),
                    p?.BusType ?? S(d, "InterfaceType"),
                    S(d, "FirmwareRevision"),
                    S(d, "SerialNumber"),
                    p?.Health,
                    p?.PowerOnHours,
                    p?.LifeText,
                    Num(U(d, "Partitions"))
                });
                // Metric carries the numeric life percentage beside the text; it stays null for
                // hard disks and for drives with no usable wear value.
                row.Metric = p?.LifeLeft;
                // A disk is an alarm when under 10 % life remains or its health is Warning or
                // Unhealthy. A null LifeLeft compares false, so an HDD can only alarm through its
                // health. Example: wear 93 gives 7 % life left and an alarm.
                bool alarm = p != null && p.LifeLeft < 10;
                if (!alarm) alarm = p?.Health == "Warning" || p?.Health == "Unhealthy";
                if (alarm) row.Kind = RowKind.Alarm;
                section.Rows.Add(row);
            }

            // Per-disk key-value detail. Each disk is matched to its physical entry a second time
            // because the table loop above kept no pairing.
            var detail = new InfoSection { Name = "Disk detail", Title = "Disk drive detail" };
            foreach (var d in disks)
            {
                var p = MatchPhysical(physical, d);
                detail.Group(S(d, "Model") ?? "Disk");
                detail.Add("Size", BytesLong(UL(d, "Size")));
                detail.Add("Media type", p?.MediaType ?? MediaShort(d));
                detail.Add("Bus type", p?.BusType ?? S(d, "InterfaceType"));
                detail.Add("Firmware", S(d, "FirmwareRevision"));
                detail.Add("Serial number", S(d, "SerialNumber"));
                detail.Add("Partitions", Num(U(d, "Partitions")));
                detail.Add("Geometry", Geometry(d));
                detail.Add("Bytes per sector", Num(U(d, "BytesPerSector")));
                // Adds partition style, 4 KB alignment and, for SSDs, the TRIM setting before the
                // SMART rows.
                AddPartitionInfo(detail, snap, d, p);
                detail.Add("SMART status", S(d, "Status"));
                // Reliability rows exist only for disks matched to a storage entry, and their
                // values can still be null when the counters were not readable.
                if (p != null)
                {
                    detail.Add("Health status", p.Health);
                    detail.Add("Spindle speed", p.Spindle);
                    detail.Add("Power on hours", p.PowerOnHours);
                    detail.Add("Life left", p.LifeDetail);
                    detail.Add("Temperature", p.Temperature);
                    detail.Add("Read errors corrected", p.ReadErrors);
                    detail.Add("Write errors corrected", p.WriteErrors);
                }
                detail.Add("Device ID", S(d, "DeviceID"));
                detail.Add("PNP device ID", S(d, "PNPDeviceID"));
            }
            section.Extra = detail;
            return section;
        }

        InfoSection BuildVolumes(HardwareSnapshot snap)
        {
            // One row per Win32_LogicalDisk; the same cached result also feeds AddSecurity and the
            // BitLocker shell fallback.
            var section = new InfoSection
            {
                Name = "Volumes",
                Title = "Volumes",
                KeyValue = false,
                Columns = new[] { "Drive", "Label", "File system", "Type", "Capacity", "Free", "Used", "Used %", "BitLocker" },
                Empty = "No volume reported."
            };
            foreach (var v in Query(CimV2, "SELECT * FROM Win32_LogicalDisk", snap.Problems))
            {
                ulong? size = UL(v, "Size"), free = UL(v, "FreeSpace");
                // Used percentage is computed only when size is above zero and free space is
                // known: 500 GB with 125 GB free gives 75.0 %. A null or zero size compares false,
                // so there is no division by zero.
                double? used = size > 0 && free != null ? (size.Value - free.Value) * 100.0 / size.Value : (double?)null;
                uint? type = U(v, "DriveType");
                // Removable (2) and optical (5) drives without a size have no medium. They get a
                // placeholder row and skip the BitLocker lookup.
                if (size == null && (type == 2 || type == 5))
                {
                    section.Row(new[] { S(v, "DeviceID"), "no media", "–", DriveType(type), "–", "–", "–", "–", "–" });
                    continue;
                }
                // Free and used space pass zeroIsValue, so a full or empty volume shows "0 B"
                // rather than "not reported". BitLocker is asked only for local disks, type 3.
                var row = InfoRow.Cells(new[]
                {
                    S(v, "DeviceID"),
                    S(v, "VolumeName") ?? "no label",
                    S(v, "FileSystem"),
                    DriveType(type),
                    Bytes(size),
                    free != null ? Bytes(free, true) : null,
                    size != null && free != null ? Bytes(size - free, true) : null,
                    used != null ? used.Value.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " %" : null,
                    type == 3 ? BitLockerText(S(v, "DeviceID")) : "–"
                });
                // Optical drives get no metric and never raise the 90 % alarm; any other volume at
                // 90 % or more used is flagged.
                bool optical = type == 5;
                row.Metric = optical ? null : used;
                if (!optical && used >= 90) row.Kind = RowKind.Alarm;
                section.Rows.Add(row);
            }
            return section;
        }

        InfoSection BuildGraphics(List<ManagementObject> gpus)
        {
            // One key-value group per adapter, in RealFirst order.
            var section = new InfoSection { Name = "Graphics", Title = "Graphics adapters", Empty = "No display adapter reported." };
            foreach (var g in gpus)
            {
                section.Group(S(g, "Name") ?? "Display adapter");
                section.Add("Manufacturer", S(g, "AdapterCompatibility"));
                section.Add("Chip", S(g, "VideoProcessor"));
                section.Add("Dedicated memory", GpuMemory(g));
                section.Add("DAC type", S(g, "AdapterDACType"));
                section.Add("Resolution", Resolution(g));
                section.Add("Refresh rate", Hz(U(g, "CurrentRefreshRate")));
                section.Add("Bits per pixel", Num(U(g, "CurrentBitsPerPixel")));
                section.Add("Driver version", S(g, "DriverVersion"));
                section.Add("Driver date", Local(Dmtf(g, "DriverDate"), false));
                // The INF file and its section are joined into one value, dropping whichever one
                // is missing.
                section.Add("INF file", Join(S(g, "InfFilename"), S(g, "InfSection")));
                section.Add("Status", S(g, "Status"));
                section.Add("PNP device ID", S(g, "PNPDeviceID"));
            }
            return section;
        }

        InfoSection BuildDisplays(HardwareSnapshot snap)
        {
            var section = new InfoSection
            {
                Name = "Displays",
                Title = "Displays",
                KeyValue = false,
                Columns = new[] { "Display", "Manufacturer", "Model", "Serial number", "Made", "Size", "Connection" },
                Empty = "No monitor EDID reported. Remote sessions and some docks hide it."
            };
            // These root\WMI queries pass null for problems, so a missing EDID class never shows
            // in the problem list.
            var ids = Query(RootWmi, "SELECT * FROM WmiMonitorID", null);
            // Basic display and connection parameters are keyed by InstanceName, so each monitor
            // ID row can find its own size and connection.
            var basics = ByInstance(Query(RootWmi, "SELECT * FROM WmiMonitorBasicDisplayParams", null));
            var connections = ByInstance(Query(RootWmi, "SELECT * FROM WmiMonitorConnectionParams", null));
            int number = 0;
            foreach (var id in ids)
            {
                // A monitor with no instance name looks up the empty key. ByInstance never creates
                // that key, so the size and connection cells read "not reported".
                string instance = S(id, "InstanceName") ?? "";
                basics.TryGetValue(instance, out var par);
                connections.TryGetValue(instance, out var conn);
                // Displays are numbered from 1 in WmiMonitorID order.
                number++;
                section.Row(new[]
                {
                    "Display " + number,
                    EdidVendor(Chars(id, "ManufacturerName")),
                    Chars(id, "UserFriendlyName"),
                    Chars(id, "SerialNumberID"),
                    Made(id),
                    ScreenSize(par),
                    VideoInput(conn)
                });
            }
            return section;
        }

        InfoSection BuildNetwork(HardwareSnapshot snap)
        {
            // Physical adapters only; their IP configuration lives in a different class and is
            // joined on the Index property.
            var section = new InfoSection
            {
                Name = "Network",
                Title = "Network adapters",
                KeyValue = false,
                Columns = new[] { "Connection", "Adapter", "MAC address", "Link speed", "Status", "IP address", "DHCP" },
                Empty = "No physical network adapter reported."
            };
            var adapters = Query(CimV2, "SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter=TRUE", snap.Problems);
            // Configurations keyed by Index; a later entry with the same index replaces an earlier
            // one.
            var configs = new Dictionary<uint, ManagementObject>();
            foreach (var cfg in Query(CimV2, "SELECT * FROM Win32_NetworkAdapterConfiguration", snap.Problems))
            {
                if (U(cfg, "Index") is uint index) configs[index] = cfg;
            }

            foreach (var a in adapters)
            {
                // An adapter without an Index looks up uint.MaxValue, so TryGetValue fails, cfg
                // stays null, and the IP and DHCP cells become null.
                configs.TryGetValue(U(a, "Index") ?? uint.MaxValue, out var cfg);
                section.Row(new[]
                {
                    S(a, "NetConnectionID") ?? S(a, "Name"),
                    S(a, "Name"),
                    S(a, "MACAddress"),
                    Bits(UL(a, "Speed")),
                    ConnStatus(U(a, "NetConnectionStatus")),
                    Ips(cfg),
                    cfg == null ? null : YesNo(B(cfg, "DHCPEnabled"))
                });
            }

            // Detail groups per adapter. The IP configuration rows appear only when a matching
            // configuration exists, and the Wi-Fi and Bluetooth groups follow.
            var detail = new InfoSection { Name = "Network detail", Title = "Network detail" };
            foreach (var a in adapters)
            {
                configs.TryGetValue(U(a, "Index") ?? uint.MaxValue, out var cfg);
                detail.Group(S(a, "NetConnectionID") ?? S(a, "Name") ?? "Adapter");
                detail.Add("Adapter", S(a, "Name"));
                detail.Add("Manufacturer", S(a, "Manufacturer"));
                detail.Add("Adapter type", S(a, "AdapterType"));
                detail.Add("MAC address", S(a, "MACAddress"));
                detail.Add("Link speed", Bits(UL(a, "Speed")));
                detail.Add("Connection status", ConnStatus(U(a, "NetConnectionStatus")));
                detail.Add("Enabled", YesNo(B(a, "NetEnabled")));
                if (cfg != null)
                {
                    detail.Add("IP address", Ips(cfg));
                    detail.Add("Subnet mask", Subnets(cfg));
                    detail.Add("Default gateway", Strings(cfg, "DefaultIPGateway"));
                    detail.Add("DNS servers", Strings(cfg, "DNSServerSearchOrder"));
                    detail.Add("DHCP enabled", YesNo(B(cfg, "DHCPEnabled")));
                    detail.Add("DHCP server", S(cfg, "DHCPServer"));
                    detail.Add("DHCP lease obtained", Local(Dmtf(cfg, "DHCPLeaseObtained")));
                    detail.Add("DNS domain", S(cfg, "DNSDomain"));
                }
                detail.Add("PNP device ID", S(a, "PNPDeviceID"));
            }
            // Wi-Fi comes from Wlan rather than WMI, and Bluetooth from the PnP entity list; both
            // append groups to the same detail section.
            AddWifi(detail);
            AddBluetooth(detail, snap);
            section.Extra = detail;
            return section;
        }

        InfoSection BuildAudio(HardwareSnapshot snap)
        {
            var section = new InfoSection
            {
                Name = "Audio",
                Title = "Audio devices",
                KeyValue = false,
                Columns = new[] { "Device", "Manufacturer", "Status", "Device ID" },
                Empty = "No sound device reported."
            };
            // Rows in Win32_SoundDevice order; an empty result leaves the Empty text.
            foreach (var d in Query(CimV2, "SELECT * FROM Win32_SoundDevice", snap.Problems))
                section.Row(new[] { S(d, "Name"), S(d, "Manufacturer"), S(d, "Status"), S(d, "DeviceID") });
            return section;
        }

        InfoSection BuildPeripherals(HardwareSnapshot snap)
        {
            var section = new InfoSection
            {
                Name = "Peripherals",
                Title = "Peripherals and controllers",
                KeyValue = false,
                Columns = new[] { "Kind", "Device", "Detail", "Status" },
                Empty = "No peripheral reported."
            };
            // Keyboards, pointing devices, optical drives, USB controllers, USB devices and
            // printers share one four-column table. They appear in this fixed order and are told
            // apart by the Kind cell.
            foreach (var k in Query(CimV2, "SELECT * FROM Win32_Keyboard", snap.Problems))
                section.Row(new[] { "Keyboard", S(k, "Description"), KeyboardLayout(S(k, "Layout")), S(k, "Status") });

            foreach (var m in Query(CimV2, "SELECT * FROM Win32_PointingDevice", snap.Problems))
            {
                // The button count is shown only when above zero; a null count compares false and
                // adds nothing.
                uint? buttons = U(m, "NumberOfButtons");
                section.Row(new[]
                {
                    "Pointing device",
                    S(m, "Name"),
                    Join(S(m, "Manufacturer"), buttons > 0 ? buttons.Value + " buttons" : null),
                    S(m, "Status")
                });
            }

            foreach (var o in Query(CimV2, "SELECT * FROM Win32_CDROMDrive", snap.Problems))
                section.Row(new[] { "Optical drive", S(o, "Name"), Join(S(o, "Drive"), S(o, "MediaType")), S(o, "Status") });

            foreach (var u in Query(CimV2, "SELECT * FROM Win32_USBController", snap.Problems))
                section.Row(new[] { "USB controller", S(u, "Name"), S(u, "Manufacturer"), S(u, "Status") });

            // USB devices are grouped per VID:PID before their rows are added, between the
            // controllers and the printers.
            AddUsbDevices(section, snap);

            foreach (var p in Query(CimV2, "SELECT * FROM Win32_Printer", snap.Problems))
                section.Row(new[] { "Printer", S(p, "Name"), Join(S(p, "DriverName"), S(p, "PortName")), PrinterState(p) });
            return section;
        }

        InfoSection BuildPower(HardwareSnapshot snap)
        {
            var section = new InfoSection { Name = "Power & battery", Title = "Power and battery" };
            // Three battery sources are read. Only Win32_Battery reports failures; the other two
            // pass null, so their failures never reach the problem list.
            var batteries = Query(CimV2, "SELECT * FROM Win32_Battery", snap.Problems);
            var portable = Query(CimV2, "SELECT * FROM Win32_PortableBattery", null);
            var packs = Query(RootWmi, "SELECT * FROM BatteryStaticData", null);

            // The machine counts as having no battery only when all three sources are empty;
            // otherwise each source adds its own groups.
            if (batteries.Count == 0 && portable.Count == 0 && packs.Count == 0)
            {
                section.Add("Battery", "no battery detected - a desktop, or the pack is removed");
            }
            else
            {
                for (int i = 0; i < batteries.Count; i++)
                {
                    var b = batteries[i];
                    // A battery without a usable name is called "Battery 1", "Battery 2" and so on
                    // by position.
                    section.Group(S(b, "Name") ?? "Battery " + (i + 1));
                    section.Add("Device", S(b, "DeviceID"));
                    section.Add("Chemistry", Chemistry(U(b, "Chemistry")));
                    section.Add("Status", BatteryStatus(U(b, "BatteryStatus")));
                    section.Add("Charge remaining", Percent(U(b, "EstimatedChargeRemaining")));
                    section.Add("Runtime estimate", Minutes(U(b, "EstimatedRunTime")));
                    section.Add("Design voltage", Mv(UL(b, "DesignVoltage")));
                    section.Add("Design capacity", Mwh(U(b, "DesignCapacity")));
                    section.Add("Full charge capacity", Mwh(U(b, "FullChargeCapacity")));
                }
                foreach (var p in portable)
                {
                    section.Group(S(p, "Name") ?? "Portable battery");
                    section.Add("Manufacturer", S(p, "Manufacturer"));
                    section.Add("Manufacture date", S(p, "ManufactureDate"));
                    section.Add("Chemistry", Chemistry(U(p, "Chemistry")));
                    section.Add("Design capacity", Mwh(U(p, "DesignCapacity")));
                    section.Add("Design voltage", Mv(UL(p, "DesignVoltage")));
                    section.Add("Location", S(p, "Location"));
                    section.Add("SMART battery version", S(p, "SmartBatteryVersion"));
                }
                // Per-pack health joins the root\WMI static data with the full-charge and
                // cycle-count classes by instance name.
                AddBatteryHealth(section, packs);
                section.Add("More battery detail", "AccuInfo reads the pack over IOCTL - charge rate, voltage, manufacture date");
            }

            // The power supply group is added whether or not a battery was found.
            section.Group("Power supply");
            section.Add("Power source", PowerSource());
            section.Add("Active power plan", ActivePowerPlan());
            section.Add("Fast startup", FastStartupText());
            section.Add("Hibernation", HibernationText());
            return section;
        }

        InfoSection BuildOperatingSystem(HardwareSnapshot snap, ManagementObject os, ManagementObject cs)
        {
            // Most rows read the cached Win32_OperatingSystem object; a few read the registry, the
            // current culture or the local time zone.
            var section = new InfoSection { Name = "Operating system", Title = "Operating system" };
            section.Add("Name", OsCaption(os));
            section.Add("Version", OsVersionText(os));
            // BuildText appends the update revision from the registry to the build number.
            section.Add("Build", BuildText(os));
            section.Add("Architecture", S(os, "OSArchitecture"));
            section.Add("Installed on", Local(Dmtf(os, "InstallDate")));
            section.Add("Last boot", Local(Dmtf(os, "LastBootUpTime")));
            section.Add("Uptime", UptimeNote(os));
            section.Add("Local time", Local(Dmtf(os, "LocalDateTime")));
            section.Add("Time zone", TimeZoneInfo.Local.DisplayName);
            section.Add("Windows product ID", S(os, "SerialNumber"));
            section.Add("Registered to", S(os, "RegisteredUser"));
            section.Add("Organization", S(os, "Organization"));
            section.Add("System directory", S(os, "SystemDirectory"));
            section.Add("Boot device", S(os, "BootDevice"));
            // The culture this process runs under, shown as code and display name.
            section.Add("Locale", System.Globalization.CultureInfo.CurrentCulture.Name + " (" + System.Globalization.CultureInfo.CurrentCulture.DisplayName + ")");

            section.Group("Memory in use");
            // These Win32_OperatingSystem sizes are in kilobytes, so they go through Kb in the
            // long form that also prints the exact byte count.
            section.Add("Physical memory total", Kb(U(os, "TotalVisibleMemorySize"), true));
            section.Add("Physical memory free", Kb(U(os, "FreePhysicalMemory"), true));
            section.Add("Virtual memory total", Kb(U(os, "TotalVirtualMemorySize"), true));
            section.Add("Virtual memory free", Kb(U(os, "FreeVirtualMemory"), true));
            // One row per page file; its sizes are already in megabytes and are printed as they
            // come.
            foreach (var pf in Query(CimV2, "SELECT * FROM Win32_PageFileUsage", snap.Problems))
            {
                uint? allocated = U(pf, "AllocatedBaseSize"), inUse = U(pf, "CurrentUsage");
                section.Add("Page file", Join(
                    S(pf, "Name"),
                    allocated != null ? allocated.Value + " MB allocated" : null,
                    inUse != null ? inUse.Value + " MB in use" : null));
            }

            section.Group("Identity");
            section.Add("Computer name", Environment.MachineName);
            section.Add("Domain / workgroup", S(cs, "Domain"));
            section.Add("Part of domain", YesNo(B(cs, "PartOfDomain")));
            section.Add("Logged on user", Environment.UserDomainName + "\\" + Environment.UserName);
            // Repeats the IsElevated result as yes or no.
            section.Add("Elevated", snap.Elevated ? "yes" : "no");
            return section;
        }

        InfoSection BuildProblemDevices(HardwareSnapshot snap)
        {
            // Every PnP entity with a non-zero configuration manager error code becomes an alarm
            // row; CmError turns the code into text.
            var section = new InfoSection
            {
                Name = "Problem devices",
                Title = "Problem devices",
                KeyValue = false,
                Columns = new[] { "Device", "Class", "Problem", "Device ID" },
                Empty = "No device reports a problem - every driver started."
            };
            foreach (var d in Query(CimV2, "SELECT Name, PNPClass, DeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0", snap.Problems))
            {
                var row = InfoRow.Cells(new[] { S(d, "Name"), S(d, "PNPClass"), CmError(U(d, "ConfigManagerErrorCode")), S(d, "DeviceID") });
                row.Kind = RowKind.Alarm;
                section.Rows.Add(row);
            }
            return section;
        }

        List<InfoTile> BuildTiles(ManagementObject cs, List<ManagementObject> cpus, List<ManagementObject> modules,
            List<ManagementObject> disks, List<ManagementObject> gpus, ManagementObject os)
        {
            // Total storage adds the sizes of every Win32_DiskDrive; a disk without a size counts
            // as zero.
            ulong storage = 0;
            foreach (var d in disks) storage += UL(d, "Size") ?? 0;

            // Cores and threads come from the first processor only, so a two-socket machine shows
            // one socket's counts.
            string cores = cpus.Count > 0
                ? Num(U(cpus[0], "NumberOfCores")) + " / " + Num(U(cpus[0], "NumberOfLogicalProcessors"))
                : "-";
            string family = S(cs, "SystemFamily"), model = S(cs, "Model");
            // The family is shown unless it is empty or already part of the model. Family "Alpha"
            // with model "Alpha 14" gives "Alpha 14"; family "Alpha" with model "20AB" gives
            // "Alpha"; a null model with a family gives the family.
            string machine = string.IsNullOrEmpty(family) || model != null && model.IndexOf(family, StringComparison.OrdinalIgnoreCase) >= 0
                ? model ?? ""
                : family;

            // Dash turns an empty joined string into "-"; the storage tile reads like "1.8 TB · 2
            // drives".
            return new List<InfoTile>
            {
                new InfoTile("Machine", Dash(string.Join(" ", new[] { S(cs, "Manufacturer"), machine }.Where(x => !string.IsNullOrEmpty(x))))),
                new InfoTile("Processor", ShortCpu(cpus.Count > 0 ? S(cpus[0], "Name") : null)),
                new InfoTile("Cores / threads", cores),
                new InfoTile("Memory", Dash(Join(Bytes(InstalledMemory(modules, cs)), MemoryTypeSummary(modules, false)))),
                new InfoTile("Storage", disks.Count > 0 ? Bytes(storage) + " · " + disks.Count + (disks.Count == 1 ? " drive" : " drives") : "-"),
                new InfoTile("Graphics", gpus.Count > 0 ? ShortGpu(S(gpus[0], "Name")) : "-"),
                new InfoTile("Operating system", OsCaption(os))
            };
        }

        // ------- physical disks -------

        List<PhysicalDisk> ReadPhysicalDisks(List<string> problems)
        {
            // Returns the list from the first call, so the summary and disk sections share one
            // read of the storage namespace and its counters.
            if (_physical != null) return _physical;
            var list = new List<PhysicalDisk>();
            // The field points at the list before it is filled; every later caller gets this list
            // object itself.
            _physical = list;
            foreach (var mo in Query(Storage, "SELECT * FROM MSFT_PhysicalDisk", problems))
            {
                // Spindle speed is shown only for values above zero and below uint.MaxValue; 0 and
                // the maximum both give null.
                uint? spindle = U(mo, "SpindleSpeed");
                var disk = new PhysicalDisk
                {
                    FriendlyName = S(mo, "FriendlyName"),
                    Serial = S(mo, "SerialNumber"),
                    Size = UL(mo, "Size") ?? 0,
                    MediaCode = U(mo, "MediaType"),
                    BusCode = U(mo, "BusType"),
                    MediaType = MediaType(U(mo, "MediaType")),
                    BusType = BusType(U(mo, "BusType")),
                    Health = Health(U(mo, "HealthStatus")),
                    Spindle = spindle > 0 && spindle < uint.MaxValue
                        ? spindle.Value.ToString("#,0", System.Globalization.CultureInfo.CurrentCulture) + " rpm"
                        : null
                };
                // Reliability counters come through an association from each physical disk. A
                // failure here costs only that disk's counters; the disk itself is still added to
                // the list.
                try
                {
                    foreach (ManagementBaseObject item in mo.GetRelated("MSFT_StorageReliabilityCounter"))
                    {
                        // Related items that are not ManagementObject instances are skipped. If
                        // several counters are related, the last one's values remain.
                        if (!(item is ManagementObject counter)) continue;
                        uint? hours = U(counter, "PowerOnHours");
                        disk.PowerOnHours = hours != null ? hours.Value.ToString("#,0", System.Globalization.CultureInfo.CurrentCulture) + " h" : null;
                        disk.WearPercent = U(counter, "Wear");
                        uint? temperature = U(counter, "Temperature");
                        // A temperature of zero is treated as not reported.
                        disk.Temperature = temperature > 0 ? temperature.Value + " °C" : null;
                        // Error counts are formatted with group separators, or stay null when the
                        // counter value is missing.
                        disk.ReadErrors = UL(counter, "ReadErrorsCorrected")?.ToString("#,0", System.Globalization.CultureInfo.CurrentCulture);
                        disk.WriteErrors = UL(counter, "WriteErrorsCorrected")?.ToString("#,0", System.Globalization.CultureInfo.CurrentCulture);
                        counter.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    problems.Add("SMART counters for " + (disk.FriendlyName ?? "a disk") + ": " + Short(ex));
                }
                list.Add(disk);
            }
            return list;
        }

        /// <summary>Pairs a Win32_DiskDrive with its storage entry: serial first, then model, then a size within 8 MB.</summary>
        static PhysicalDisk MatchPhysical(List<PhysicalDisk> physical, ManagementObject disk)
        {
            // The serial is compared case-insensitively, and only when Win32_DiskDrive has a
            // non-placeholder serial.
            string serial = S(disk, "SerialNumber");
            if (!string.IsNullOrEmpty(serial))
            {
                var bySerial = physical.FirstOrDefault(p => string.Equals(p.Serial, serial, StringComparison.OrdinalIgnoreCase));
                if (bySerial != null) return bySerial;
            }
            string model = S(disk, "Model");
            if (!string.IsNullOrEmpty(model))
            {
                // The model is compared with the storage entry's FriendlyName, and the first equal
                // one wins.
                var byModel = physical.FirstOrDefault(p => string.Equals(p.FriendlyName, model, StringComparison.OrdinalIgnoreCase));
                if (byModel != null) return byModel;
            }
            // Size is the last resort: a disk of 512,110,190,592 bytes matches an entry whose size
            // differs by less than 8 MB. The subtraction runs in ulong and is cast to long, so a
            // smaller entry size becomes a negative long and Math.Abs still gives the distance. A
            // disk with no size matches nothing.
            ulong size = UL(disk, "Size") ?? 0;
            if (size != 0)
                return physical.FirstOrDefault(p => p.Size > 0 && Math.Abs((long)(p.Size - size)) < 8 * 1024 * 1024);
            return null;
        }

        /// <summary>
        /// Finds the Win32_DiskDrive that holds the boot volume. It tries MSFT_Disk's IsBoot first,
        /// then Win32_DiskPartition's BootPartition; each gives a disk number that is compared with
        /// Win32_DiskDrive.Index.
        /// </summary>
        ManagementObject SystemDisk(List<ManagementObject> disks)
        {
            uint? index = null;
            foreach (var d in Query(Storage, "SELECT * FROM MSFT_Disk", null))
            {
                if (B(d, "IsBoot") == true) { index = U(d, "Number"); break; }
            }
            if (index == null)
            {
                foreach (var p in Query(CimV2, "SELECT * FROM Win32_DiskPartition", null))
                {
                    if (B(p, "BootPartition") == true) { index = U(p, "DiskIndex"); break; }
                }
            }
            // With no boot marker, or when no drive has that index, the first disk is used; an
            // empty list gives null.
            if (index == null) return disks.FirstOrDefault();
            return disks.FirstOrDefault(d => U(d, "Index") == index) ?? disks.FirstOrDefault();
        }

        /// <summary>
        /// MSFT_Disk's PartitionStyle code is preferred; a disk missing from that class falls back
        /// to the partition types in Win32_DiskPartition.
        /// </summary>
        string PartitionStyle(uint? diskIndex)
        {
            if (diskIndex == null) return "not reported";
            foreach (var d in Query(Storage, "SELECT * FROM MSFT_Disk", null))
            {
                if (U(d, "Number") != diskIndex) continue;
                // Codes 1 to 3 map as listed. Any other code, including a missing one, returns
                // "not reported" without trying the fallback.
                switch (U(d, "PartitionStyle"))
                {
                    case 1: return "MBR";
                    case 2: return "GPT";
                    case 3: return "not initialized";
                    default: return "not reported";
                }
            }
            var parts = Partitions(diskIndex.Value);
            if (parts.Count == 0) return "not reported";
            // The fallback says GPT when any partition's Type starts with "GPT", otherwise MBR.
            return parts.Any(p => (S(p, "Type") ?? "").StartsWith("GPT", StringComparison.OrdinalIgnoreCase)) ? "GPT" : "MBR";
        }

        /// <summary>
        /// Filters the cached Win32_DiskPartition list, so calls for several disks cost no new
        /// query.
        /// </summary>
        List<ManagementObject> Partitions(uint diskIndex) =>
            Query(CimV2, "SELECT * FROM Win32_DiskPartition", null).Where(p => U(p, "DiskIndex") == diskIndex).ToList();

        void AddPartitionInfo(InfoSection detail, HardwareSnapshot snap, ManagementObject d, PhysicalDisk p)
        {
            uint? index = U(d, "Index");
            detail.Add("Partition style", PartitionStyle(index));
            if (index != null)
            {
                var parts = Partitions(index.Value);
                // A partition is misaligned when its starting offset is not a multiple of 4096:
                // 1,048,576 bytes is aligned, while 32,256 bytes leaves 3,584 over and is listed.
                // A partition without an offset does not count as misaligned.
                var misaligned = parts.Where(x => UL(x, "StartingOffset") is ulong offset && offset % 4096 != 0).ToList();
                // Media code 4 is the SSD code MediaType uses; only then does misalignment flag
                // the row and add the slowdown note.
                bool ssd = p != null && p.MediaCode == 4;
                if (parts.Count == 0)
                    detail.Add("Partition alignment", "no partitions");
                else if (misaligned.Count == 0)
                    detail.Add("Partition alignment", "every partition starts on a 4 KB boundary");
                else
                    detail.Add("Partition alignment", "misaligned - " + string.Join(", ", misaligned.Select(x =>
                        (S(x, "Name") ?? "a partition") + " starts at " +
                        (UL(x, "StartingOffset") ?? 0).ToString("#,0", System.Globalization.CultureInfo.CurrentCulture) + " bytes"))
                        + (ssd ? "; this slows the SSD down" : ""), ssd);
            }
            // TRIM is reported only for SSDs. A DisableDeleteNotification value of 1 means
            // disabled; a missing value counts as enabled.
            if (p != null && p.MediaCode == 4)
            {
                object raw = RegValue(@"SYSTEM\CurrentControlSet\Control\FileSystem", "DisableDeleteNotification");
                bool trimOff = raw != null && Convert.ToInt32(raw, System.Globalization.CultureInfo.InvariantCulture) == 1;
                detail.Add("TRIM (Windows setting)", trimOff ? "disabled - the SSD slows down as it fills" : "enabled", trimOff);
            }
        }

        // ------- battery and power -------

        void AddBatteryHealth(InfoSection s, List<ManagementObject> packs)
        {
            // The full-charge and cycle-count classes are keyed by InstanceName so each pack finds
            // its own values. A pack with no partner passes a null object to U, which returns
            // null.
            var full = ByInstance(Query(RootWmi, "SELECT * FROM BatteryFullChargedCapacity", null));
            var cycles = ByInstance(Query(RootWmi, "SELECT * FROM BatteryCycleCount", null));
            for (int i = 0; i < packs.Count; i++)
            {
                var pack = packs[i];
                string instance = S(pack, "InstanceName") ?? "";
                full.TryGetValue(instance, out var fullMo);
                cycles.TryGetValue(instance, out var cycleMo);
                uint? design = U(pack, "DesignedCapacity");
                uint? charged = U(fullMo, "FullChargedCapacity");
                uint? count = U(cycleMo, "CycleCount");

                // A single pack gets the plain "Battery health" title; several are numbered from
                // 1.
                s.Group(packs.Count == 1 ? "Battery health" : "Battery health " + (i + 1));
                s.Add("Manufacturer", S(pack, "ManufactureName"));
                s.Add("Model", S(pack, "DeviceName"));
                s.Add("Serial number", S(pack, "SerialNumber"));
                s.Add("Design capacity", Mwh(design));
                s.Add("Full charge capacity", Mwh(charged));
                if (design > 0 && charged > 0)
                {
                    // Health is full-charge over design capacity, capped at 100: 42,000 of 50,000
                    // mWh gives 84 % and 16 % worn. Below 60 % the row gets the replacement note
                    // and is flagged.
                    double health = Math.Min(100.0, charged.Value * 100.0 / design.Value);
                    s.Add("Health", health.ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " % of the design capacity · "
                        + (100.0 - health).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " % worn"
                        + (health < 60 ? " - the pack is due for replacement" : ""), health < 60);
                }
                else
                {
                    s.Add("Health", "not reported");
                }
                // Zero and missing cycle counts both show "not reported".
                s.Add("Charge cycles", count > 0 ? count.Value.ToString("#,0", System.Globalization.CultureInfo.CurrentCulture) : "not reported");
            }
        }

        /// <summary>
        /// Hibernation counts as on only when HibernateEnabled is exactly 1; a missing value reads
        /// as off.
        /// </summary>
        static bool HibernationOn()
        {
            object raw = RegValue(@"SYSTEM\CurrentControlSet\Control\Power", "HibernateEnabled");
            return raw != null && Convert.ToInt32(raw, System.Globalization.CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>
        /// Fast startup needs hibernation, so it reports off whenever hibernation is off, whatever
        /// HiberbootEnabled says.
        /// </summary>
        static bool FastStartupOn()
        {
            if (!HibernationOn()) return false;
            object raw = RegValue(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled");
            return raw != null && Convert.ToInt32(raw, System.Globalization.CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>
        /// Tells fast startup switched off apart from fast startup unavailable because hibernation
        /// is disabled.
        /// </summary>
        static string FastStartupText()
        {
            if (FastStartupOn())
                return "on - Shut down keeps the kernel, so uptime and driver state carry over; Restart gives a clean start";
            return HibernationOn() ? "off" : "off (hibernation is disabled)";
        }

        static string HibernationText() => HibernationOn() ? "enabled" : "disabled";

        /// <summary>
        /// Adds the fast startup note to a real uptime only; "not reported" is returned unchanged.
        /// </summary>
        static string UptimeNote(ManagementObject os)
        {
            string uptime = UptimeText(os);
            return FastStartupOn() && uptime != "not reported" ? uptime + " (fast startup is on - Shut down does not reset it)" : uptime;
        }

        // ------- network extras -------

        static void AddWifi(InfoSection detail)
        {
            // One group per link Wlan.Read yields; a disconnected adapter gets only its state row.
            foreach (var link in Wlan.Read())
            {
                detail.Group("Wi-Fi · " + (link.Adapter.Length > 0 ? link.Adapter : "wireless adapter"));
                if (!link.Connected)
                {
                    detail.Add("State", "not connected");
                    continue;
                }
                detail.Add("State", "connected");
                detail.Add("Network (SSID)", link.Ssid);
                // Signal is a percentage; below 40 the text adds " - weak".
                detail.Add("Signal", link.Signal + " %" + (link.Signal < 40 ? " - weak" : ""));
                detail.Add("Standard", link.Standard);
                detail.Add("Band", Wlan.Band(link));
                // Rates arrive in kbit/s and are multiplied by 1000 for Bits, so 866,700 kbit/s
                // becomes "867 Mbit/s". A zero rate is left out of the join.
                detail.Add("Link rate", Join(
                    link.RxKbps > 0 ? Bits(link.RxKbps * 1000ul) + " receive" : null,
                    link.TxKbps > 0 ? Bits(link.TxKbps * 1000ul) + " send" : null));
                // The security row is flagged when its text contains "obsolete" or starts with
                // "open"; a null text is read as empty.
                detail.Add("Security", link.Security, (link.Security ?? "").Contains("obsolete") || (link.Security ?? "").StartsWith("open"));
                detail.Add("Access point (BSSID)", link.Bssid);
            }
        }

        void AddBluetooth(InfoSection detail, HardwareSnapshot snap)
        {
            // Radios are the Bluetooth entities enumerated directly under USB or PCI; the paired
            // list below scans the whole class.
            var all = Query(CimV2, BluetoothQuery, snap.Problems);
            var radios = all.Where(d =>
            {
                string id = S(d, "DeviceID") ?? "";
                return id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) || id.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase);
            }).ToList();

            detail.Group("Bluetooth");
            if (radios.Count == 0)
            {
                detail.Add("Adapter", "no Bluetooth adapter found");
                return;
            }
            foreach (var r in radios)
                detail.Add("Adapter", Join(S(r, "Name"), S(r, "Manufacturer"), S(r, "Status")));

            // Paired devices carry their 12-digit address as DEV_xxxxxxxxxxxx; one name per address.
            var paired = all
                .Select(d => (id: S(d, "DeviceID") ?? "", name: S(d, "Name")))
                .Select(d => (match: Regex.Match(d.id, "DEV_([0-9A-F]{12})", RegexOptions.IgnoreCase), d.name))
                .Where(d => d.match.Success && d.name != null)
                .GroupBy(d => d.match.Groups[1].Value.ToUpperInvariant())
                .Select(g => g.First().name)
                .Distinct()
                .ToList();
            // Entities are grouped by their twelve-hex-digit address, keeping the first name in
            // each group, and then repeated names are removed, so two addresses sharing a name
            // count once.
            detail.Add("Paired devices", paired.Count == 0 ? "none" : paired.Count + " · " + string.Join(", ", paired));
        }

        void AddUsbDevices(InfoSection s, HardwareSnapshot snap)
        {
            // Entities whose device ID lacks a VID_xxxx&PID_xxxx pair are dropped. The rest are
            // grouped by upper-case "VID:PID", so a composite device's interfaces land in one
            // group.
            var groups = Query(CimV2, UsbQuery, snap.Problems)
                .Select(d => (device: d, match: Regex.Match(S(d, "DeviceID") ?? "", "VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase)))
                .Where(d => d.match.Success)
                .GroupBy(d => d.match.Groups[1].Value.ToUpperInvariant() + ":" + d.match.Groups[2].Value.ToUpperInvariant());

            var seen = new HashSet<string>();
            // Groups are handled in key order, which sorts the rows by vendor and then product ID.
            foreach (var group in groups.OrderBy(g => g.Key))
            {
                var nodes = group.Select(x => x.device).ToList();
                // Hubs (class 09) are not devices a user plugged in.
                if (nodes.Any(n => P(n, "CompatibleID") is string[] ids
                                   && ids.Any(id => id.IndexOf(@"USB\Class_09", StringComparison.OrdinalIgnoreCase) >= 0)))
                    continue;

                // The parent is the node without "&MI_" in its ID, which marks an interface node.
                // If every node has it, the first node stands in.
                var parent = nodes.FirstOrDefault(n => (S(n, "DeviceID") ?? "").IndexOf("&MI_", StringComparison.OrdinalIgnoreCase) < 0) ?? nodes[0];
                // Kinds are the friendly names of every node's class except the generic "USB",
                // deduplicated; a group with HIDClass and Media nodes gives "input, audio".
                var kinds = nodes.Select(n => S(n, "PNPClass"))
                                 .Where(c => c != null && c != "USB")
                                 .Select(c => UsbClass(c))
                                 .Distinct()
                                 .ToList();
                // The function node is the first with a class other than USB or HIDClass; when one
                // exists, its name is used for the row instead of the parent's.
                var function = nodes.FirstOrDefault(n => S(n, "PNPClass") is string c && c != "USB" && c != "HIDClass");
                string name = function == null ? S(parent, "Name") ?? "USB device" : S(function, "Name") ?? "USB device";
                string service = (S(parent, "Service") ?? "").ToLowerInvariant();
                // When only generic nodes exist and the parent's service is usbccgp or hidusb, the
                // name is replaced: groups with an input kind become "USB input device", others
                // "USB composite device".
                if (function == null && (service == "usbccgp" || service == "hidusb"))
                    name = kinds.Contains("input") ? "USB input device" : "USB composite device";

                string vendorId = group.Key.Substring(0, 4);
                // Known vendors read "Name (VID:PID)"; unknown ones show just the key.
                string vendor = UsbVendors.TryGetValue(vendorId, out var known) ? known + " (" + group.Key + ")" : group.Key;
                if (seen.Add(name + "|" + group.Key))
                    s.Row(new[] { "USB device", name, Join(vendor, string.Join(", ", kinds)), S(parent, "Status") });
            }
        }

        /// <summary>
        /// Turns a PnP class into the word shown in the Detail cell; unlisted classes are
        /// lower-cased, so "Sensor" becomes "sensor".
        /// </summary>
        static string UsbClass(string pnpClass)
        {
            switch (pnpClass)
            {
                case "HIDClass":
                case "Keyboard":
                case "Mouse": return "input";
                case "WPD": return "portable device";
                case "Image": return "scanner / camera";
                case "Camera": return "camera";
                case "MEDIA":
                case "Media":
                case "AudioEndpoint": return "audio";
                case "Bluetooth": return "Bluetooth";
                case "Net": return "network";
                case "DiskDrive": return "storage";
                case "Printer": return "printer";
                case "Ports": return "serial port";
                case "SmartCardReader": return "smart card reader";
                case "Biometric": return "fingerprint reader";
                default: return pnpClass.ToLowerInvariant();
            }
        }

        // ------- drivers -------

        InfoSection BuildDrivers(HardwareSnapshot snap, List<ManagementObject> gpus)
        {
            // Gathers graphics, network, audio, Bluetooth, storage controller and USB controller
            // devices, then reads each one's driver entry from the registry.
            var section = new InfoSection
            {
                Name = "Drivers",
                Title = "Drivers",
                KeyValue = false,
                Columns = new[] { "Device", "Kind", "Provider", "Version", "Date", "Age" },
                Empty = "No driver information found."
            };
            // Each entry holds the kind label, the display name and the PnP ID used as the
            // registry path under Enum; audio devices supply DeviceID in that slot.
            var devices = new List<(string kind, string name, string pnp)>();
            foreach (var g in gpus)
                devices.Add(("Graphics", S(g, "Name"), S(g, "PNPDeviceID")));
            // These queries repeat ones the earlier sections ran and are answered from the cache.
            foreach (var n in Query(CimV2, "SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter=TRUE", snap.Problems))
                devices.Add(("Network", S(n, "Name"), S(n, "PNPDeviceID")));
            foreach (var a in Query(CimV2, "SELECT * FROM Win32_SoundDevice", snap.Problems))
                devices.Add(("Audio", S(a, "Name"), S(a, "DeviceID")));
            foreach (var b in Query(CimV2, BluetoothQuery, snap.Problems))
            {
                // Keeps only Bluetooth entities under USB or PCI, the same radio filter
                // AddBluetooth uses.
                string id = S(b, "DeviceID") ?? "";
                if (id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) || id.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase))
                    devices.Add(("Bluetooth", S(b, "Name"), id));
            }
            foreach (var c in Query(CimV2, "SELECT * FROM Win32_SCSIController", snap.Problems))
                devices.Add(("Storage controller", S(c, "Name"), S(c, "PNPDeviceID")));
            foreach (var c in Query(CimV2, "SELECT * FROM Win32_IDEController", snap.Problems))
                devices.Add(("Storage controller", S(c, "Name"), S(c, "PNPDeviceID")));
            foreach (var c in Query(CimV2, "SELECT * FROM Win32_USBController", snap.Problems))
                devices.Add(("USB controller", S(c, "Name"), S(c, "PNPDeviceID")));

            // Skips entries with no PnP ID, IDs already seen (compared case-insensitively), and
            // IDs under SWD\REMOTEDISPLAYENUM or ROOT\. The first kind that listed a device keeps
            // it.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (kind, name, pnp) in devices)
            {
                if (pnp == null || !seen.Add(pnp)
                    || pnp.StartsWith(@"SWD\REMOTEDISPLAYENUM", StringComparison.OrdinalIgnoreCase)
                    || pnp.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase))
                    continue;

                var info = DriverInfo(pnp);
                // The basic display drivers are recognised by INF name; DriverInfo lower-cases the
                // INF path, so a plain comparison is enough.
                bool basic = info.inf == "display.inf" || info.inf == "basicdisplay.inf";
                // Drivers shipped inside Windows all carry this date.
                bool inbox = info.date == new DateTime(2006, 6, 21);
                // Cells follow Columns: device, kind, provider, version, date, age. A basic
                // driver's provider cell carries the advice, and an inbox driver shows a dash
                // instead of a date.
                var row = InfoRow.Cells(new[]
                {
                    name,
                    kind,
                    basic ? (info.provider ?? "Microsoft") + " - basic driver, install the vendor's" : info.provider,
                    info.version,
                    inbox ? "–" : info.date?.ToString("d", System.Globalization.CultureInfo.CurrentCulture),
                    inbox ? "built into Windows" : info.date != null ? DriverAge(info.date.Value) : null
                });
                // Only basic display drivers become alarm rows; an old driver gets its age shown
                // but is not flagged.
                if (basic) row.Kind = RowKind.Alarm;
                section.Rows.Add(row);
            }
            return section;
        }

        /// <summary>
        /// Under 60 days the age is in days, under 730 in months of 30.44 days, otherwise in years
        /// of 365.25 days: 45 days gives "45 days", 400 gives "13 months". A future date gives "not
        /// reported".
        /// </summary>
        static string DriverAge(DateTime date)
        {
            double days = (DateTime.Now - date).TotalDays;
            if (days < 0) return "not reported";
            if (days < 60) return (int)days + " days";
            if (days < 730) return (int)(days / 30.44) + " months";
            return (int)(days / 365.25) + " years";
        }

        /// <summary>
        /// Follows the device's Driver value from its Enum key to its Class key and reads provider,
        /// version, date and INF path; any missing key or exception yields four nulls.
        /// </summary>
        static (string provider, string version, DateTime? date, string inf) DriverInfo(string pnp)
        {
            try
            {
                using (var device = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + pnp))
                {
                    // No Enum key, or no string Driver value, means no driver entry.
                    if (!(device?.GetValue("Driver") is string driver)) return (null, null, null, null);
                    using (var cls = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\" + driver))
                    {
                        if (cls == null) return (null, null, null, null);
                        DateTime? date = null;
                        // DriverDateData holds a FILETIME in its first eight bytes; a positive
                        // value is converted as UTC and cut down to the date.
                        if (cls.GetValue("DriverDateData") is byte[] raw && raw.Length >= 8)
                        {
                            long fileTime = BitConverter.ToInt64(raw, 0);
                            if (fileTime > 0) date = DateTime.FromFileTimeUtc(fileTime).Date;
                        }
                        // The text DriverDate is the fallback, accepted as month-day-year with or
                        // without leading zeros.
                        if (date == null && cls.GetValue("DriverDate") is string text
                            && DateTime.TryParseExact(text, new[] { "M-d-yyyy", "MM-dd-yyyy" }, System.Globalization.CultureInfo.InvariantCulture,
                                                      System.Globalization.DateTimeStyles.None, out var parsed))
                            date = parsed;
                        // Values are trimmed, and the INF path is lower-cased for the comparison
                        // in BuildDrivers.
                        return ((cls.GetValue("ProviderName") as string)?.Trim(),
                                (cls.GetValue("DriverVersion") as string)?.Trim(),
                                date,
                                (cls.GetValue("InfPath") as string)?.Trim().ToLowerInvariant());
                    }
                }
            }
            catch
            {
                return (null, null, null, null);
            }
        }

        // ------- health check -------

        InfoSection BuildHealth(HardwareSnapshot snap, ManagementObject os, List<ManagementObject> cpus,
            List<ManagementObject> modules, List<ManagementObject> disks)
        {
            // The Windows 11 checks come first in the section; stability and security groups
            // follow.
            var section = new InfoSection { Name = "Health check", Title = "Health check" };
            AddWindows11(section, snap, os, cpus, modules, disks);
            AddStability(section, disks);
            AddSecurity(section, snap);
            return section;
        }

        void AddWindows11(InfoSection s, HardwareSnapshot snap, ManagementObject os, List<ManagementObject> cpus,
            List<ManagementObject> modules, List<ManagementObject> disks)
        {
            var fails = new List<string>();
            var rows = new List<(string key, string value, bool alarm)>();
            // Check records one row per requirement. A false result adds the short fail name to
            // the verdict list and flags the row; null gives an "unsure" row that does not count
            // as a failure.
            void Check(string key, bool? ok, string value, string failName)
            {
                if (ok == false) fails.Add(failName);
                rows.Add((key, (ok == null ? "unsure - " : ok.Value ? "yes - " : "no - ") + value, ok == false));
            }

            var cpu = cpus.FirstOrDefault();
            string cpuName = ShortCpu(S(cpu, "Name"));
            // CpuWin11 decides from the model name alone; a null answer makes the verdict
            // "probably" when nothing else fails.
            var (cpuOk, cpuNote) = CpuWin11(S(cpu, "Name") ?? "");
            bool unsure = cpuOk == null;
            Check("Processor", cpuOk, cpuName + " - " + cpuNote, "processor");

            // A missing processor object gives zeros, which fail this check; 4 cores at 2400 MHz
            // with a 64-bit address width pass.
            uint cores = U(cpu, "NumberOfCores") ?? 0, clock = U(cpu, "MaxClockSpeed") ?? 0, width = U(cpu, "AddressWidth") ?? 0;
            Check("Cores, clock, 64-bit", cores >= 2 && clock >= 1000 && width == 64,
                  cores + " cores · " + Mhz(clock) + " · " + width + " bit (needs 2 cores, 1 GHz, 64 bit)", "cores / clock");

            // SSE4.2 is checked only when the OS reports any of the newer flags, so an older build
            // that reports none does not produce a failure here.
            if (NewerCpuFlagsKnown())
            {
                Check("SSE4.2 / POPCNT", Native.CpuFeature(Native.PF_SSE4_2_INSTRUCTIONS_AVAILABLE),
                      Native.CpuFeature(Native.PF_SSE4_2_INSTRUCTIONS_AVAILABLE) ? "present (needed from 24H2)" : "missing - 24H2 will not start", "SSE4.2");
            }

            // Installed memory is the module sum with no Win32_ComputerSystem fallback, because
            // null is passed for cs; no module data gives 0 and fails the check.
            ulong memory = InstalledMemory(modules, null) ?? 0;
            Check("Memory", memory >= 3984588800, Bytes(memory) + " (needs 4 GB)", "memory");

            // SystemDisk picks the boot disk. A null disk gives size 0, which fails the disk
            // check, and its layout then reads "not reported".
            var systemDisk = SystemDisk(disks);
            ulong diskSize = UL(systemDisk, "Size") ?? 0;
            Check("System disk", diskSize >= 64000000000, Bytes(diskSize) + " (needs 64 GB)", "disk");

            string firmware = FirmwareMode();
            // Only the exact text "UEFI" from FirmwareMode passes.
            Check("Firmware", firmware == "UEFI", firmware + (firmware == "UEFI" ? "" : " (needs UEFI)"), "UEFI");

            // "Capable" means the UEFISecureBootEnabled value exists at all, so a machine with
            // Secure Boot switched off still passes and the text then says "off".
            bool secureBootCapable = RegValue(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled") != null;
            Check("Secure Boot capable", secureBootCapable, secureBootCapable ? SecureBootText() : "not available (needs UEFI)", "Secure Boot");

            // A null from Native.TpmVersion means no TPM, and an empty string a TPM of unknown
            // version; only "2.0" passes.
            string tpm = Native.TpmVersion();
            Check("TPM 2.0", tpm == "2.0", tpm == null ? "no TPM found" : tpm.Length == 0 ? "present, version unknown" : "version " + tpm, "TPM 2.0");

            // The layout row is advisory and never flagged. MBR on non-UEFI firmware gets the
            // conversion hint, and "not reported" adds no row.
            string layout = systemDisk == null ? "not reported" : PartitionStyle(U(systemDisk, "Index"));
            if (layout == "MBR" && firmware != "UEFI")
                rows.Add(("System disk layout", "MBR - convert with mbr2gpt before switching the firmware to UEFI", false));
            else if (layout != "not reported")
                rows.Add(("System disk layout", layout, false));

            // Whether the caption already says Windows 11 changes the verdict's wording, not its
            // outcome.
            bool onWindows11 = (S(os, "Caption") ?? "").IndexOf("Windows 11", StringComparison.OrdinalIgnoreCase) >= 0;
            _win11Fails = fails.Count > 0;
            // Failures take priority over uncertainty. With fails "memory" and "TPM 2.0" the
            // verdict is "no - memory, TPM 2.0"; with no fails but an unsure processor it is
            // "probably"; otherwise it is yes, worded by whether this is already Windows 11.
            _win11Verdict = fails.Count > 0
                ? "no - " + string.Join(", ", fails) + (onWindows11 ? " (Windows 11 runs here without meeting them)" : "")
                : unsure ? "probably - check the processor against Microsoft's list"
                : onWindows11 ? "yes - meets every requirement" : "yes - can be upgraded";

            s.Group("Windows 11 readiness");
            s.Add("Verdict", _win11Verdict, _win11Fails);
            foreach (var row in rows) s.Add(row.key, row.value, row.alarm);
        }

        /// <summary>Older Windows builds report none of the SSSE3, SSE4 and AVX flags.</summary>
        static bool NewerCpuFlagsKnown() =>
            Native.CpuFeature(Native.PF_SSSE3_INSTRUCTIONS_AVAILABLE) || Native.CpuFeature(Native.PF_SSE4_1_INSTRUCTIONS_AVAILABLE)
            || Native.CpuFeature(Native.PF_SSE4_2_INSTRUCTIONS_AVAILABLE) || Native.CpuFeature(Native.PF_AVX_INSTRUCTIONS_AVAILABLE);

        /// <summary>Rough Windows 11 processor check from the model name: Intel 8th generation and Ryzen 2000 onward.</summary>
        internal static (bool?, string) CpuWin11(string name)
        {
            // Trademark marks are removed first so the patterns see plain words.
            string s = name.Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "");
            if (Regex.IsMatch(s, @"\bCore\s+Ultra\b", RegexOptions.IgnoreCase))
                return (true, "Intel Core Ultra is supported");
            // Names with a single digit followed by a three-digit number are caught before the
            // older i-number pattern below.
            if (Regex.IsMatch(s, @"\bCore\s+[3579]\s+\d{3}", RegexOptions.IgnoreCase))
                return (true, "Intel Core series 1 or newer is supported");

            // Group 1 is the three-to-five-digit model number; group 2 is any letter suffix with
            // an optional digit.
            var intel = Regex.Match(s, @"\bi[3579]-(\d{3,5})([A-Z]*\d?)", RegexOptions.IgnoreCase);
            if (intel.Success)
            {
                string digits = intel.Groups[1].Value;
                // 10th to 14th generation mobile parts have four digits and a suffix: i7-1165G7.
                bool twoDigitGeneration = digits.Length == 4 && digits[0] == '1' && digits[1] <= '4' && intel.Groups[2].Value.Length > 0;
                // Generation is the first two digits for five-digit numbers, or for four-digit
                // numbers starting 10 to 14 with a suffix; it is the first digit for other
                // four-digit numbers and 1 for three-digit ones. So "10700" gives 10, "1165G7"
                // gives 11, "8700K" gives 8 and "920" gives 1.
                int generation = digits.Length == 5 || twoDigitGeneration
                    ? int.Parse(digits.Substring(0, 2), System.Globalization.CultureInfo.InvariantCulture)
                    : digits.Length == 4 ? digits[0] - '0' : 1;
                string what = Ordinal(generation) + " generation Intel Core";
                // Generation 8 and above passes; 7 fails with a note about listed exceptions;
                // anything older fails.
                return generation >= 8 ? (true, what + " is supported")
                     : generation == 7 ? (false, what + " - Windows 11 needs 8th or newer (a few 7th gen models are listed)")
                     : (false, what + " - Windows 11 needs 8th or newer");
            }

            if (Regex.IsMatch(s, @"\bRyzen\s+AI\b", RegexOptions.IgnoreCase))
                return (true, "AMD Ryzen AI is supported");

            // The optional groups skip a family word, a one-digit tier such as "7 " and a PRO
            // word, so group 1 is the first digit of the four-digit model number: "7 5800X" after
            // the brand word gives series 5.
            var ryzen = Regex.Match(s, @"\bRyzen\s+(?:Threadripper\s+)?(?:\d\s+)?(?:PRO\s+)?(\d)\d{3}", RegexOptions.IgnoreCase);
            if (ryzen.Success)
            {
                // Series 2 and above passes; anything lower fails.
                int series = ryzen.Groups[1].Value[0] - '0';
                return series >= 2 ? (true, "AMD Ryzen " + series + "000 series is supported")
                                   : (false, "AMD Ryzen 1000 series - Windows 11 needs the 2000 series or newer");
            }
            // Names matching no pattern count as unsure, not as failures.
            return (null, "not a Core or Ryzen model - check Microsoft's list of supported processors");
        }

        static string Ordinal(int n)
        {
            // Numbers ending in 11, 12 or 13 take "th" whatever their last digit: 11 gives "11th",
            // 21 "21st", 22 "22nd".
            int lastTwo = n % 100;
            if (lastTwo >= 11 && lastTwo <= 13) return n + "th";
            switch (n % 10)
            {
                case 1: return n + "st";
                case 2: return n + "nd";
                case 3: return n + "rd";
                default: return n + "th";
            }
        }

        void AddStability(InfoSection s, List<ManagementObject> disks)
        {
            // Counts System log events of four kinds over the last 30 days; each count is its own
            // event log query.
            s.Group("Stability - last 30 days");
            // When the oldest event still in the log is newer than 30 days ago, a note says the
            // counts cover only that shorter span.
            DateTime? oldest = OldestSystemEvent();
            if (oldest is DateTime first && first > DateTime.Now.AddDays(-30))
                s.Add("System log reaches back to", Local(first) + " - the counts below cover only that");

            // The timediff bound is 2,592,000,000 milliseconds, which is 30 days, matching the
            // group title.
            AddEventCount(s, "Unexpected shutdowns",
                "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41 and TimeCreated[timediff(@SystemTime) <= 2592000000]]]",
                "power cut, hard reset or a hang");
            AddEventCount(s, "Blue screens",
                "*[System[(Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] or Provider[@Name='BugCheck']) and EventID=1001 and TimeCreated[timediff(@SystemTime) <= 2592000000]]]",
                "the stop code is in the event detail");
            AddDiskErrors(s, disks,
                "*[System[Provider[@Name='disk'] and (EventID=7 or EventID=11 or EventID=51 or EventID=153) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]");
            AddEventCount(s, "Hardware errors (WHEA)",
                "*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]",
                "reported by the CPU, memory or PCIe bus");
        }

        static void AddEventCount(InfoSection s, string key, string xpath, string meaning)
        {
            try
            {
                // ReverseDirection reads newest first, so the first record read supplies the
                // "last" time.
                var query = new EventLogQuery("System", PathType.LogName, xpath) { ReverseDirection = true };
                using (var reader = new EventLogReader(query))
                {
                    int count = 0;
                    DateTime? last = null;
                    for (EventRecord record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
                    {
                        using (record)
                        {
                            if (count == 0) last = record.TimeCreated;
                            count++;
                        }
                    }
                    // A non-zero count flags the row; zero reads "none".
                    s.Add(key, count == 0 ? "none" : count + " · last " + Local(last) + " · " + meaning, count > 0);
                }
            }
            catch (Exception ex)
            {
                // An unreadable log gives one row with the exception message instead of a count.
                s.Add(key, "not readable - " + Short(ex));
            }
        }

        /// <summary>Disk events name the device as \Device\HarddiskN; errors on numbers no installed disk has
        /// belong to removable drives that are gone.</summary>
        static void AddDiskErrors(InfoSection s, List<ManagementObject> disks, string xpath)
        {
            // Maps each installed disk's index to its model, or "disk N" when there is none, so
            // events naming HarddiskN can be attributed.
            var present = new Dictionary<int, string>();
            foreach (var d in disks)
            {
                if (U(d, "Index") is uint index)
                    present[(int)index] = S(d, "Model") ?? "disk " + index;
            }

            var perDisk = new Dictionary<int, (int count, DateTime? last)>();
            int unmatched = 0;
            try
            {
                var query = new EventLogQuery("System", PathType.LogName, xpath) { ReverseDirection = true };
                using (var reader = new EventLogReader(query))
                {
                    for (EventRecord record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
                    {
                        using (record)
                        {
                            // The device name is taken from the event's first property; an event
                            // without properties gives an empty target.
                            string target = record.Properties.Count > 0 ? record.Properties[0].Value?.ToString() ?? "" : "";
                            // An event whose target has no "HarddiskN" cannot be attributed and is
                            // counted with the removed devices.
                            var m = Regex.Match(target, @"Harddisk(\d+)", RegexOptions.IgnoreCase);
                            if (!m.Success)
                            {
                                unmatched++;
                                continue;
                            }
                            int number = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                            // Counts per disk number; the time kept is from the first record seen,
                            // which with reverse reading is the newest.
                            perDisk[number] = perDisk.TryGetValue(number, out var seen)
                                ? (seen.count + 1, seen.last)
                                : (1, record.TimeCreated);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                s.Add("Disk errors", "not readable - " + Short(ex));
                return;
            }

            // Numbers matching an installed disk are listed by index. All other numbers plus the
            // unattributed events are summed as removable: 3 events on Harddisk5 with no disk 5,
            // plus 1 unattributed, gives 4.
            var installed = perDisk.Where(kv => present.ContainsKey(kv.Key)).OrderBy(kv => kv.Key).ToList();
            int removed = perDisk.Where(kv => !present.ContainsKey(kv.Key)).Sum(kv => kv.Value.count) + unmatched;
            string removedText = removed > 0
                ? removed + " on removable devices that are no longer connected (usually pulled out mid-transfer)"
                : "";

            // Without errors on installed disks there is a single "Disk errors" row, which
            // mentions removable-device errors if any.
            if (installed.Count == 0)
            {
                s.Add("Disk errors", removed > 0 ? "none on the installed disks · " + removedText : "none");
                return;
            }
            // Each installed disk with errors gets its own flagged row; the removable total
            // follows unflagged.
            foreach (var kv in installed)
                s.Add("Disk errors · " + present[kv.Key],
                      kv.Value.count + " · last " + Local(kv.Value.last) + " · bad blocks, retried reads or controller resets - back the data up", true);
            if (removed > 0)
                s.Add("Disk errors · removable", removedText);
        }

        static DateTime? OldestSystemEvent()
        {
            try
            {
                // Reads forward with no filter, so the first record is the oldest still in the
                // log; any failure returns null and the caller adds no note.
                using (var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, "*")))
                using (var first = reader.ReadEvent())
                    return first?.TimeCreated;
            }
            catch
            {
                return null;
            }
        }

        void AddSecurity(InfoSection s, HardwareSnapshot snap)
        {
            // Activation, firmware key, antivirus, updates, BitLocker, virtualization-based
            // security, Secure Boot and TPM are added in this order.
            s.Group("Security and updates");

            // Only the first licensing product with a partial key is considered.
            var license = Query(CimV2, LicenseQuery, snap.Problems).FirstOrDefault();
            if (license == null)
            {
                s.Add("Windows activation", "not reported");
            }
            else
            {
                // A missing status becomes 99, which falls to "not reported"; any status other
                // than 1 flags the row.
                uint status = U(license, "LicenseStatus") ?? 99;
                string state;
                switch (status)
                {
                    case 0: state = "not activated"; break;
                    case 1: state = "activated"; break;
                    case 2: state = "grace period (initial)"; break;
                    case 3: state = "grace period (hardware changed)"; break;
                    case 4: state = "not genuine"; break;
                    case 5: state = "notification mode - not activated"; break;
                    case 6: state = "extended grace period"; break;
                    default: state = "not reported"; break;
                }
                string partial = S(license, "PartialProductKey");
                // Joins state, licence channel and partial key; Join drops a null channel.
                s.Add("Windows activation", Join(state, Channel(S(license, "Description")), partial == null ? null : "key ending " + partial), status != 1);
            }

            // S on a null result gives null, so a failed query reads as "none".
            string firmwareKey = S(One(CimV2, FirmwareKeyQuery, snap.Problems), "OA3xOriginalProductKey");
            s.Add("Windows key in firmware", firmwareKey == null ? "none" : "yes - the machine came with a Windows licence (key not shown)");

            // Products are deduplicated by display name, keeping the first. A missing state counts
            // as 0, which reads as off.
            var products = Query(SecurityCenter, "SELECT * FROM AntiVirusProduct", null)
                .Select(a => (name: S(a, "displayName") ?? "antivirus", state: U(a, "productState") ?? 0u))
                .GroupBy(a => a.name)
                .Select(g => g.First())
                .ToList();
            if (products.Count == 0)
            {
                // An empty list is flagged either way. Failed tells a namespace that could not be
                // queried apart from one that answered with no products.
                s.Add("Antivirus", Failed(SecurityCenter, "SELECT * FROM AntiVirusProduct")
                    ? "not reported (no Security Center on this edition)"
                    : "none registered", true);
            }
            else
            {
                // productState: bits 12-15 say whether the scanner is on, bits 4-7 whether its signatures are current.
                bool anyOn = products.Any(a => ((a.state >> 8) & 0xF0) == 0x10);
                foreach (var product in products)
                {
                    // Worked values: state 0x61100 gives 0x611 masked to 0x10, so it is on, and
                    // its low byte masked to 0x00 means current; 0x60100 gives 0x00 and is off;
                    // 0x61110 is on with signatures out of date.
                    bool on = ((product.state >> 8) & 0xF0) == 0x10;
                    bool current = (product.state & 0xF0) == 0;
                    string text = on ? current ? "on · up to date" : "on · signatures out of date" : "off";
                    // A product switched off while another one is on gets a softer text.
                    if (!on && anyOn) text = "off (another antivirus is active)";
                    // A single product shows its name in the value; several get one row each,
                    // keyed by name. The flag is set for an active product whose signatures are
                    // outdated, or for every product when none is active.
                    s.Add(products.Count == 1 ? "Antivirus" : "Antivirus · " + product.name,
                          products.Count == 1 ? product.name + " · " + text : text,
                          on && !current || !anyOn);
                }
            }

            // InstalledOn strings that ParseQfeDate cannot read are dropped; the newest parsed
            // date counts as the last update.
            var updates = Query(CimV2, QfeQuery, snap.Problems)
                .Select(q => ParseQfeDate(S(q, "InstalledOn")))
                .Where(d => d.HasValue)
                .Select(d => d.Value)
                .ToList();
            if (updates.Count == 0)
            {
                s.Add("Last Windows update", "not reported");
            }
            else
            {
                DateTime last = updates.Max();
                // More than 60 whole days since the last update flags the row and adds the
                // warning.
                int days = (int)(DateTime.Now - last).TotalDays;
                s.Add("Last Windows update", last.ToString("d", System.Globalization.CultureInfo.CurrentCulture) + " · " + Ago(last)
                    + (days > 60 ? " - this machine is not getting updates" : ""), days > 60);
            }

            // BitLocker rows are listed only for local fixed disks (DriveType 3), in
            // Win32_LogicalDisk order.
            var fixedDrives = Query(CimV2, "SELECT * FROM Win32_LogicalDisk", snap.Problems)
                .Where(v => U(v, "DriveType") == 3)
                .Select(v => S(v, "DeviceID"))
                .Where(d => d != null)
                .ToList();
            foreach (string drive in fixedDrives)
                s.Add("BitLocker " + drive, BitLockerText(drive)
                    + (BitLockerOn(drive) ? " - keep the recovery key at hand before a disk swap or reset" : ""));

            // Device Guard is optional; with no result the two virtualization rows are left out.
            var guard = One(DeviceGuardNs, "SELECT * FROM Win32_DeviceGuard", null);
            if (guard != null)
            {
                string vbs;
                switch (U(guard, "VirtualizationBasedSecurityStatus"))
                {
                    case 0: vbs = "off"; break;
                    case 1: vbs = "enabled, not running"; break;
                    case 2: vbs = "running"; break;
                    default: vbs = "not reported"; break;
                }
                // Service 2 is hypervisor-enforced code integrity.
                bool memoryIntegrity = P(guard, "SecurityServicesRunning") is uint[] running && running.Contains(2u);
                s.Add("Virtualization-based security", vbs);
                s.Add("Memory integrity", memoryIntegrity ? "on" : "off");
            }

            s.Add("Secure Boot", SecureBootText());
            s.Add("TPM", TpmText());
        }

        /// <summary>The licence channel from a description like "Windows(R) Operating System, OEM_DM channel".</summary>
        static string Channel(string description)
        {
            // Takes the word before " channel", dropping an underscore suffix: "OEM_DM channel"
            // gives "OEM licence", and "TIMEBASED_EVAL channel" gives "timebased licence". No
            // match gives null.
            if (description == null) return null;
            var m = Regex.Match(description, @",\s*(\w+?)(?:_\w+)?\s+channel", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            string channel = m.Groups[1].Value.ToUpperInvariant();
            switch (channel)
            {
                case "OEM": return "OEM licence";
                case "RETAIL": return "retail licence";
                case "VOLUME": return "volume licence";
                default: return channel.ToLowerInvariant() + " licence";
            }
        }

        /// <summary>
        /// Accepts month/day/year with and without a time, and compact year-month-day digits, in
        /// the invariant culture; anything else gives null.
        /// </summary>
        static DateTime? ParseQfeDate(string raw)
        {
            if (raw == null) return null;
            string[] formats = { "M/d/yyyy", "MM/dd/yyyy", "yyyyMMdd", "M/d/yyyy H:mm:ss" };
            return DateTime.TryParseExact(raw.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture,
                                          System.Globalization.DateTimeStyles.None, out var date)
                ? date
                : (DateTime?)null;
        }

        /// <summary>
        /// Same thresholds as DriverAge with "ago" wording, plus "today" for under a day: 100 days
        /// gives "3 months ago", 800 days "2 years ago".
        /// </summary>
        internal static string Ago(DateTime when)
        {
            var span = DateTime.Now - when;
            if (span.TotalDays < 1) return "today";
            if (span.TotalDays < 60) return (int)span.TotalDays + " days ago";
            if (span.TotalDays < 730) return (int)(span.TotalDays / 30.44) + " months ago";
            return (int)(span.TotalDays / 365.25) + " years ago";
        }

        /// <summary>Drive letter to state: 1 on, 2 off, 3 encrypting, 4 decrypting, 5 suspended, 6 locked.</summary>
        Dictionary<string, int> BitLockerStates()
        {
            // Built once per reader; the map is stored before it is filled, so later calls return
            // the same object.
            if (_bitLocker != null) return _bitLocker;
            var states = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            _bitLocker = states;

            // When Win32_EncryptableVolume returns any volume, its answer is used and the shell
            // fallback below is skipped.
            var volumes = Query(BitLockerNs, "SELECT * FROM Win32_EncryptableVolume", null);
            if (volumes.Count > 0)
            {
                foreach (var v in volumes)
                {
                    // Volumes without a drive letter are skipped, since the map is keyed by
                    // letter.
                    string letter = S(v, "DriveLetter");
                    if (letter == null) continue;
                    uint? conversion = U(v, "ConversionStatus");
                    uint? protection = U(v, "ProtectionStatus");
                    int state;
                    // A conversion in progress takes priority over protection: conversion 2 gives
                    // encrypting and 3 decrypting. Then protection 1 gives on and protection 2
                    // locked. With neither, a conversion status of 1 or 4 counts as suspended and
                    // anything else as off.
                    if (conversion == 2) state = 3;
                    else if (conversion == 3) state = 4;
                    else if (protection == 1) state = 1;
                    else if (protection == 2) state = 6;
                    else state = conversion == 1 || conversion == 4 ? 5 : 2;
                    states[letter] = state;
                }
                return states;
            }

            // The WMI class needs elevation; the shell exposes the same state to a standard user.
            var drives = Query(CimV2, "SELECT * FROM Win32_LogicalDisk", null)
                .Where(v => U(v, "DriveType") == 3)
                .Select(v => S(v, "DeviceID"))
                .Where(d => d != null)
                .ToList();
            // Collected separately and copied in under a lock, because the worker thread may still
            // be writing when the wait below times out.
            var found = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The shell is driven through late-bound COM calls on its own thread; any exception
            // ends the attempt quietly, leaving the drives already read.
            var thread = new Thread(() =>
            {
                try
                {
                    Type shellType = Type.GetTypeFromProgID("Shell.Application");
                    if (shellType == null) return;
                    object shell = Activator.CreateInstance(shellType);
                    // 17 is the "This PC" folder.
                    object computer = shellType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { 17 });
                    if (computer == null) return;
                    foreach (string drive in drives)
                    {
                        // Drive items are looked up by appending a backslash to the device ID,
                        // giving paths like "C:\".
                        object item = computer.GetType().InvokeMember("ParseName", BindingFlags.InvokeMethod, null, computer, new object[] { drive + "\\" });
                        if (item == null) continue;
                        // The property value is converted to int and stored unchanged, so
                        // BitLockerText reads it with the same 1-to-6 table as the WMI-derived
                        // states.
                        object value = item.GetType().InvokeMember("ExtendedProperty", BindingFlags.InvokeMethod, null, item,
                                                                    new object[] { "System.Volume.BitLockerProtection" });
                        if (value == null) continue;
                        lock (found)
                            found[drive] = Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                catch { }
            }) { IsBackground = true };
            // The COM shell objects are created on a single-threaded apartment thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits at most five seconds. As a background thread, a worker that is still running
            // does not keep the process alive.
            thread.Join(5000);
            // Copies whatever was found by then into the shared map; drives not read stay absent
            // and show "not reported".
            lock (found)
            {
                foreach (var kv in found) states[kv.Key] = kv.Value;
            }
            return states;
        }

        string BitLockerText(string drive)
        {
            // A null letter, a drive missing from the map, or a code outside 1 to 6 all give "not
            // reported".
            if (drive == null) return "not reported";
            if (!BitLockerStates().TryGetValue(drive, out int state)) return "not reported";
            switch (state)
            {
                case 1: return "on";
                case 2: return "off";
                case 3: return "encrypting";
                case 4: return "decrypting";
                case 5: return "suspended";
                case 6: return "on (locked)";
                default: return "not reported";
            }
        }

        bool BitLockerOn(string drive)
        {
            // On, encrypting, suspended and locked count as enabled for the recovery-key reminder;
            // off, decrypting and unknown do not.
            if (!BitLockerStates().TryGetValue(drive, out int state)) return false;
            return state == 1 || state == 3 || state == 5 || state == 6;
        }

        // ------- querying -------

        /// <summary>Runs the classes below for real in one pass, in parallel, before the sections are laid out.
        /// The sections themselves are read in a fixed order - Windows 11 readiness has to see the processor and
        /// memory that came before it - so they cannot be parallelised, but every call after this is a cache hit.
        /// The optional namespaces report no problem when they fail.</summary>
        void Prefetch(List<string> problems)
        {
            // Each entry has to match, character for character, the namespace and text used later,
            // or that later call misses the cache and queries again; every key here appears once.
            var work = new (string ns, string query)[]
            {
                (CimV2, "SELECT * FROM Win32_ComputerSystem"),
                (CimV2, "SELECT * FROM Win32_BIOS"),
                (CimV2, "SELECT * FROM Win32_BaseBoard"),
                (CimV2, "SELECT * FROM Win32_SystemEnclosure"),
                (CimV2, "SELECT * FROM Win32_OperatingSystem"),
                (CimV2, "SELECT * FROM Win32_Processor"),
                (CimV2, "SELECT * FROM Win32_PhysicalMemory"),
                (CimV2, "SELECT * FROM Win32_PhysicalMemoryArray"),
                (CimV2, "SELECT * FROM Win32_DiskDrive"),
                (CimV2, "SELECT * FROM Win32_LogicalDisk"),
                (CimV2, "SELECT * FROM Win32_VideoController"),
                (CimV2, "SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter=TRUE"),
                (CimV2, "SELECT * FROM Win32_NetworkAdapterConfiguration"),
                (CimV2, "SELECT * FROM Win32_SoundDevice"),
                (CimV2, "SELECT * FROM Win32_Keyboard"),
                (CimV2, "SELECT * FROM Win32_PointingDevice"),
                (CimV2, "SELECT * FROM Win32_CDROMDrive"),
                (CimV2, "SELECT * FROM Win32_USBController"),
                (CimV2, "SELECT * FROM Win32_Printer"),
                (CimV2, "SELECT * FROM Win32_Battery"),
                (CimV2, "SELECT * FROM Win32_PortableBattery"),
                (CimV2, "SELECT * FROM Win32_PageFileUsage"),
                (CimV2, "SELECT Name, PNPClass, DeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"),
                (PowerNs, "SELECT * FROM Win32_PowerPlan WHERE IsActive=TRUE"),
                (Storage, "SELECT * FROM MSFT_PhysicalDisk"),
                (RootWmi, "SELECT * FROM WmiMonitorID"),
                (RootWmi, "SELECT * FROM WmiMonitorBasicDisplayParams"),
                (RootWmi, "SELECT * FROM WmiMonitorConnectionParams"),
                (TpmNs, "SELECT * FROM Win32_Tpm"),
                (CimV2, "SELECT * FROM Win32_DiskPartition"),
                (CimV2, "SELECT * FROM Win32_SCSIController"),
                (CimV2, "SELECT * FROM Win32_IDEController"),
                (CimV2, UsbQuery),
                (CimV2, BluetoothQuery),
                (CimV2, QfeQuery),
                (CimV2, LicenseQuery),
                (CimV2, FirmwareKeyQuery),
                (Storage, "SELECT * FROM MSFT_Disk"),
                (RootWmi, "SELECT * FROM BatteryStaticData"),
                (RootWmi, "SELECT * FROM BatteryFullChargedCapacity"),
                (RootWmi, "SELECT * FROM BatteryCycleCount"),
                (SecurityCenter, "SELECT * FROM AntiVirusProduct"),
                (DeviceGuardNs, "SELECT * FROM Win32_DeviceGuard"),
                (BitLockerNs, "SELECT * FROM Win32_EncryptableVolume")
            };

            // Failures in these namespaces are still stored in _failed but get no problem list.
            var tolerated = new HashSet<string> { RootWmi, TpmNs, PowerNs, SecurityCenter, DeviceGuardNs, BitLockerNs };

            // Up to eight queries run at once; Query's locking around the cache, the failure map
            // and the problem list lets these threads share them.
            Parallel.ForEach(work, new ParallelOptions { MaxDegreeOfParallelism = 8 }, w =>
                Query(w.ns, w.query, tolerated.Contains(w.ns) ? null : problems));
        }

        /// <summary>Runs a query once and keeps the answer.
        /// Only a failure of the query itself is recorded as a problem - an empty result is an answer, not an error.</summary>
        List<ManagementObject> Query(string ns, string query, List<string> problems)
        {
            // The cache key is namespace and query joined by "|", the same form Failed builds.
            string key = ns + "|" + query;
            // Only the lookup holds the lock; the query runs unlocked, so two callers with the
            // same key can both run it and the later store replaces the earlier one.
            lock (_gate)
                if (_cache.TryGetValue(key, out var hit)) return hit;

            var items = RunQuery(ns, query, out string error);
            // Storage namespace failures are retried once after 400 ms; the second result and
            // error replace the first.
            if (error != null && ns == Storage) { Thread.Sleep(400); items = RunQuery(ns, query, out error); }

            // Failed results are cached too, so a failure is not retried later in the scan.
            lock (_gate) { _cache[key] = items; if (error != null) _failed[key] = error; }

            // Problems skip "Invalid namespace" errors even when a list was passed; a reported
            // line reads like "Win32_Battery (root\CIMV2): message".
            if (error != null && problems != null && !error.Contains("Invalid namespace"))
            {
                lock (problems) problems.Add(ClassOf(query) + " (" + ns + "): " + error);
            }
            return items;
        }

        /// <summary>
        /// Enumerates the searcher into a list, keeping only ManagementObject items. On an
        /// exception, the items gathered so far are returned along with the shortened message.
        /// </summary>
        static List<ManagementObject> RunQuery(string ns, string query, out string error)
        {
            var list = new List<ManagementObject>();
            error = null;
            try
            {
                using (var searcher = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery(query)))
                    foreach (ManagementBaseObject item in searcher.Get())
                        if (item is ManagementObject mo) list.Add(mo);
            }
            catch (Exception ex)
            {
                error = Short(ex);
            }
            return list;
        }

        /// <summary>
        /// True when the query with exactly this namespace and text threw during this scan.
        /// </summary>
        bool Failed(string ns, string query)
        {
            lock (_gate) return _failed.ContainsKey(ns + "|" + query);
        }

        /// <summary>
        /// First instance or null; any further instances are ignored.
        /// </summary>
        ManagementObject One(string ns, string query, List<string> problems)
            => Query(ns, query, problems).FirstOrDefault();

        /// <summary>The card that actually drives the screen comes first - on a machine with an iGPU and a discrete card
        /// Win32_VideoController lists both, and only software adapters are usually left out.</summary>
        static List<ManagementObject> RealFirst(List<ManagementObject> gpus) =>
            gpus.OrderBy(g => (S(g, "PNPDeviceID") ?? "").StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToList();

        /// <summary>Two monitors can share every identifier a user sees, so the pairing has to hang off the
        /// driver's own instance name.</summary>
        static Dictionary<string, ManagementObject> ByInstance(List<ManagementObject> items)
        {
            var map = new Dictionary<string, ManagementObject>();
            foreach (var mo in items)
            {
                // An object without InstanceName gets a random key, so it is kept in the map but
                // no real instance name ever finds it.
                string key = S(mo, "InstanceName") ?? Guid.NewGuid().ToString();
                map[key] = mo;
            }
            return map;
        }

        /// <summary>
        /// Takes the word after FROM: "SELECT * FROM Win32_Printer" gives "Win32_Printer", and a
        /// WHERE clause is cut off at the next space. A query without FROM is returned whole.
        /// </summary>
        static string ClassOf(string query)
        {
            int from = query.IndexOf("FROM ", StringComparison.OrdinalIgnoreCase);
            if (from < 0) return query;
            string rest = query.Substring(from + 5).Trim();
            int end = rest.IndexOf(' ');
            return end < 0 ? rest : rest.Substring(0, end);
        }

        /// <summary>
        /// The exception message without surrounding whitespace or a trailing full stop, for use
        /// inside sentences.
        /// </summary>
        static string Short(Exception ex) => ex.Message.Trim().TrimEnd('.');

        // ------- reading ManagementObject values defensively -------

        static object P(ManagementObject mo, string name)
        {
            // A null object and a missing property both give null, because the indexer's exception
            // is swallowed.
            if (mo == null) return null;
            try { return mo[name]; } catch { return null; }
        }

        static string S(ManagementObject mo, string name)
        {
            // Trimmed text. Empty strings and Placeholder entries become null, so callers can
            // chain fallbacks with ??.
            string s = P(mo, name)?.ToString()?.Trim();
            return string.IsNullOrEmpty(s) || Placeholder.Contains(s) ? null : s;
        }

        static uint? U(ManagementObject mo, string name)
        {
            // Converts any numeric WMI type; null or an unconvertible value, such as one out of
            // range, gives null.
            object v = P(mo, name);
            try { return v == null ? (uint?)null : Convert.ToUInt32(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        static ulong? UL(ManagementObject mo, string name)
        {
            object v = P(mo, name);
            try { return v == null ? (ulong?)null : Convert.ToUInt64(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        static bool? B(ManagementObject mo, string name)
        {
            object v = P(mo, name);
            // Same pattern for booleans; a null result is what YesNo shows as "not reported".
            try { return v == null ? (bool?)null : Convert.ToBoolean(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        static DateTime? Dmtf(ManagementObject mo, string name)
        {
            // Converts a DMTF datetime string with ManagementDateTimeConverter; an empty,
            // placeholder or malformed value gives null.
            string v = S(mo, name);
            if (v == null) return null;
            try { return ManagementDateTimeConverter.ToDateTime(v); }
            catch { return null; }
        }

        /// <summary>CHAR16 arrays come back as ushort[], zero-padded.</summary>
        static string Chars(ManagementObject mo, string name)
        {
            // Stops at the first zero, so the padding and anything after it are dropped; an
            // all-zero or blank array gives null.
            if (!(P(mo, name) is ushort[] chars)) return null;
            var sb = new StringBuilder();
            foreach (ushort c in chars)
            {
                if (c == 0) break;
                sb.Append((char)c);
            }
            string s = sb.ToString().Trim();
            return s.Length == 0 ? null : s;
        }

        static string Strings(ManagementObject mo, string name)
        {
            // Comma-joined string array; a missing or empty array gives null.
            if (!(P(mo, name) is string[] arr) || arr.Length == 0) return null;
            return string.Join(", ", arr);
        }

        static string Ips(ManagementObject cfg) => Strings(cfg, "IPAddress");
        static string Subnets(ManagementObject cfg)
        {
            if (!(P(cfg, "IPSubnet") is string[] arr) || arr.Length == 0) return null;
            // Entries made only of digits get a leading slash, so "64" becomes "/64"; dotted masks
            // pass through unchanged.
            return string.Join(", ", arr.Select(m => m.All(char.IsDigit) ? "/" + m : m));
        }

        // ------- formatting helpers -------

        static string KeyboardLayout(string layout)
        {
            if (layout == null) return null;
            try
            {
                // The layout is a hex string whose low 16 bits are taken as a culture ID:
                // "00000409" gives 0x409 and "en-US · English (United States)". Unparsable or
                // unknown values return the raw text.
                int id = Convert.ToInt32(layout, 16) & 0xFFFF;
                var ci = System.Globalization.CultureInfo.GetCultureInfo(id);
                return ci.Name + " · " + ci.EnglishName;
            }
            catch { return layout; }
        }

        /// <summary>
        /// Joins with " · ", dropping null, blank and "not reported" parts, so a join where
        /// everything is missing is an empty string.
        /// </summary>
        static string Join(params string[] parts) => string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p) && p != "not reported"));
        static string Dash(string s) => s.Length == 0 ? "-" : s;
        /// <summary>
        /// Group separators in the current culture; null becomes "not reported".
        /// </summary>
        static string Num(uint? v) => v?.ToString("#,0", System.Globalization.CultureInfo.CurrentCulture) ?? "not reported";
        static string YesNo(bool? v) => v == null ? "not reported" : v.Value ? "yes" : "no";
        /// <summary>
        /// Bit, Hz and Mhz treat 0 as not reported, while Num and Percent show 0 as a value.
        /// </summary>
        static string Bit(uint? v) => v == null || v == 0 ? "not reported" : v.Value + " bit";

        static string Percent(uint? v) => v == null ? "not reported" : v.Value + " %";
        static string Hz(uint? v) => v == null || v == 0 ? "not reported" : v.Value + " Hz";
        /// <summary>
        /// Prints the plain number with no separators, e.g. "3600 MHz".
        /// </summary>
        static string Mhz(uint? v) => v == null || v == 0 ? "not reported" : v.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MHz";
        /// <summary>
        /// Millivolts to volts with three decimals: 11550 gives "11.550 V" in a culture that uses a
        /// decimal point.
        /// </summary>
        static string Mv(ulong? v) => v == null || v == 0 ? "not reported" : (v.Value / 1000.0).ToString("0.000", System.Globalization.CultureInfo.CurrentCulture) + " V";
        /// <summary>
        /// Milliwatt-hours to watt-hours: 50000 gives "50.00 Wh".
        /// </summary>
        static string Mwh(uint? v) => v == null || v == 0 ? "not reported" : (v.Value / 1000.0).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " Wh";

        /// <summary>Anything beyond 30 days is the "unknown" marker, not a runtime.</summary>
        static string Minutes(uint? v) => v == null || v > 43200 ? "not reported" : v.Value + " min";

        /// <summary>
        /// Kilobytes are widened to ulong before multiplying, so large values cannot overflow:
        /// 16,777,216 KB gives "16 GB".
        /// </summary>
        static string Kb(uint? kilobytes, bool longForm = false)
        {
            if (kilobytes == null || kilobytes == 0) return "not reported";
            ulong bytes = (ulong)kilobytes.Value * 1024;
            return longForm ? BytesLong(bytes) : Bytes(bytes);
        }

        /// <summary>
        /// Binary units, with precision by size: no decimals at 100 or more, one below 100, two
        /// below 10. So 500,107,862,016 bytes gives "466 GB" and 1,536 bytes "1.5 KB". Zero is "not
        /// reported" unless zeroIsValue is set.
        /// </summary>
        static string Bytes(ulong? bytes, bool zeroIsValue = false)
        {
            if (bytes == null) return "not reported";
            if (bytes == 0) return zeroIsValue ? "0 B" : "not reported";
            double v = bytes.Value;
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            string fmt = v >= 100 ? "0" : v >= 10 ? "0.#" : "0.##";
            return v.ToString(fmt, System.Globalization.CultureInfo.CurrentCulture) + " " + units[i];
        }

        /// <summary>Installed RAM is the sum of the modules - TotalPhysicalMemory is what the OS sees after the
        /// hardware and firmware reservation.</summary>
        static ulong? InstalledMemory(List<ManagementObject> modules, ManagementObject cs)
        {
            // A module without a capacity adds zero. If the sum is zero, the OS total is used, and
            // passing null for cs then yields null.
            ulong sum = 0;
            foreach (var m in modules) sum += UL(m, "Capacity") ?? 0;
            return sum > 0 ? sum : UL(cs, "TotalPhysicalMemory");
        }

        /// <summary>Bytes with the "(x bytes)" habit used for memory, not the plain Bytes() the others use.</summary>
        static string BytesLong(ulong? bytes)
            => bytes == null || bytes == 0 ? "not reported" : Bytes(bytes) + "  (" + bytes.Value.ToString("#,0", System.Globalization.CultureInfo.CurrentCulture) + " bytes)";

        /// <summary>Network link speed - bits per second, decimal units like every network tool uses.</summary>
        static string Bits(ulong? bitsPerSecond)
        {
            // Zero, null and values at or above long.MaxValue are not reported. Others scale by
            // 1000: 1,000,000,000 gives "1 Gbit/s" and 54,000,000 gives "54 Mbit/s".
            if (bitsPerSecond == null || bitsPerSecond == 0 || bitsPerSecond >= (ulong)long.MaxValue) return "not reported";
            double v = bitsPerSecond.Value;
            string[] units = { "bit/s", "Kbit/s", "Mbit/s", "Gbit/s" };
            int i = 0;
            while (v >= 1000 && i < units.Length - 1) { v /= 1000; i++; }
            return v.ToString(v >= 10 ? "0" : "0.#", System.Globalization.CultureInfo.CurrentCulture) + " " + units[i];
        }

        /// <summary>
        /// Short date and short time by default; false gives the short date only.
        /// </summary>
        static string Local(DateTime? t, bool withTime = true)
            => t == null ? "not reported" : t.Value.ToString(withTime ? "g" : "d", System.Globalization.CultureInfo.CurrentCulture);

        static string ChassisText(ManagementObject encl)
        {
            // A chassis can list several type codes; they are named and comma-joined, and an
            // absent array gives an empty string.
            if (!(P(encl, "ChassisTypes") is ushort[] types) || types.Length == 0) return "";
            return string.Join(", ", types.Select(ChassisName));
        }

        static string ChassisName(ushort t)
        {
            // Unlisted codes show as "Type N", for example "Type 25".
            switch (t)
            {
                case 1: return "Other";
                case 2: return "Unknown";
                case 3: return "Desktop";
                case 4: return "Low profile desktop";
                case 5: return "Pizza box";
                case 6: return "Mini tower";
                case 7: return "Tower";
                case 8: return "Portable";
                case 9: return "Laptop";
                case 10: return "Notebook";
                case 11: return "Hand held";
                case 12: return "Docking station";
                case 13: return "All in one";
                case 14: return "Sub notebook";
                case 15: return "Space saving";
                case 16: return "Lunch box";
                case 17: return "Main system chassis";
                case 18: return "Expansion chassis";
                case 19: return "Sub chassis";
                case 20: return "Bus expansion chassis";
                case 21: return "Peripheral chassis";
                case 22: return "Storage chassis";
                case 23: return "Rack mount chassis";
                case 24: return "Sealed case PC";
                case 30: return "Tablet";
                case 31: return "Convertible";
                case 32: return "Detachable";
                case 33: return "IoT gateway";
                case 34: return "Embedded PC";
                case 35: return "Mini PC";
                case 36: return "Stick PC";
                default: return "Type " + t.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The SMBIOS memory type - the legacy code is 0 on every machine that reports 34/35, which is why a
        /// DDR5 row used to read "not reported".</summary>
        string MemoryType(ManagementObject m) => SmbiosMemory(U(m, "SMBIOSMemoryType")) is var s && s.Length > 0 ? s
            : SmbiosMemory(U(m, "MemoryType")) is var t && t.Length > 0 ? t : "not reported";

        /// <summary>
        /// Unknown codes give an empty string rather than "not reported", so MemoryType can test
        /// the length and fall through to the legacy property.
        /// </summary>
        static string SmbiosMemory(uint? code)
        {
            switch (code)
            {
                case 2: return "DRAM"; case 3: return "Synchronous DRAM"; case 4: return "Cache DRAM";
                case 5: return "EDO"; case 6: return "EDRAM"; case 7: return "VRAM"; case 8: return "SRAM";
                case 9: return "RAM"; case 10: return "ROM"; case 11: return "Flash"; case 12: return "EEPROM";
                case 13: return "FEPROM"; case 14: return "EPROM"; case 15: return "CDRAM"; case 16: return "3DRAM";
                case 17: return "SDRAM"; case 18: return "SGRAM"; case 19: return "RDRAM"; case 20: return "DDR";
                case 21: return "DDR2"; case 22: return "DDR2 FB-DIMM"; case 24: return "DDR3"; case 25: return "FBD2";
                case 26: return "DDR4"; case 27: return "LPDDR"; case 28: return "LPDDR2"; case 29: return "LPDDR3";
                case 30: return "LPDDR4"; case 31: return "Non-volatile"; case 32: return "HBM"; case 33: return "HBM2";
                case 34: return "DDR5"; case 35: return "LPDDR5";
                default: return "";
            }
        }

        /// <summary>
        /// SMBIOS form factor codes; unlisted codes are "not reported".
        /// </summary>
        static string FormFactor(uint? code)
        {
            switch (code)
            {
                case 1: return "Other";
                case 2: return "SIP";
                case 3: return "DIP";
                case 4: return "ZIP";
                case 5: return "SOJ";
                case 6: return "Proprietary";
                case 7: return "SIMM";
                case 8: return "DIMM";
                case 9: return "TSOP";
                case 10: return "PGA";
                case 11: return "RIMM";
                case 12: return "SODIMM";
                case 13: return "SRIMM";
                case 14: return "SMD";
                case 15: return "SSMP";
                case 16: return "QFP";
                case 17: return "TQFP";
                case 18: return "SOIC";
                case 19: return "LCC";
                case 20: return "PLCC";
                case 21: return "BGA";
                case 22: return "FPBGA";
                case 23: return "LGA";
                default: return "not reported";
            }
        }

        string MemoryTypeSummary(List<ManagementObject> modules, bool withSpeed = true)
        {
            // Distinct type names across the modules, joined with " / ". The speed prefers
            // ConfiguredClockSpeed and is appended only when withSpeed is set and all modules
            // reporting a speed agree: two DDR4 modules at 3200 give "DDR4 3200 MHz", while mixed
            // speeds give just "DDR4".
            var types = modules.Select(MemoryType).Where(t => t != "not reported").Distinct().ToList();
            if (types.Count == 0) return "";
            var speeds = modules.Select(m => U(m, "ConfiguredClockSpeed") ?? U(m, "Speed"))
                                .Where(v => v != null && v != 0).Distinct().ToList();
            string speed = withSpeed && speeds.Count == 1 ? " " + speeds[0] + " MHz" : "";
            return string.Join(" / ", types) + speed;
        }

        string MemorySlotText(List<ManagementObject> modules, List<string> problems)
        {
            // The slot count sums MemoryDevices over every memory array, giving "2 of 4 slots
            // used"; with no array data it falls back to "2 modules".
            uint totalSlots = 0;
            foreach (var array in Query(CimV2, "SELECT * FROM Win32_PhysicalMemoryArray", problems))
                totalSlots += U(array, "MemoryDevices") ?? 0;
            return totalSlots > 0
                ? modules.Count + " of " + totalSlots + " slots used"
                : modules.Count + " module" + (modules.Count == 1 ? "" : "s");
        }

        /// <summary>
        /// Shortens Win32_DiskDrive's MediaType text by keyword; any other text is returned
        /// unchanged.
        /// </summary>
        string MediaShort(ManagementObject disk)
        {
            string media = S(disk, "MediaType");
            if (media == null) return "not reported";
            if (media.IndexOf("Fixed", StringComparison.OrdinalIgnoreCase) >= 0) return "Fixed disk";
            if (media.IndexOf("Removable", StringComparison.OrdinalIgnoreCase) >= 0) return "Removable";
            return media;
        }

        /// <summary>
        /// Storage-namespace media codes; PhysicalDisk and AddPartitionInfo compare MediaCode with
        /// the same numbers.
        /// </summary>
        static string MediaType(uint? code) => code == 3 ? "HDD" : code == 4 ? "SSD" : code == 5 ? "SCM" : "unspecified";
        static string BusType(uint? code)
        {
            switch (code)
            {
                case 1: return "SCSI"; case 2: return "ATAPI"; case 3: return "ATA"; case 4: return "IEEE 1394";
                case 5: return "SSA"; case 6: return "Fibre Channel"; case 7: return "USB"; case 8: return "RAID";
                case 9: return "iSCSI"; case 10: return "SAS"; case 11: return "SATA"; case 12: return "SD";
                case 13: return "MMC"; case 15: return "Virtual disk"; case 16: return "Storage Spaces";
                case 17: return "NVMe";
                default: return "not reported";
            }
        }
        /// <summary>
        /// BuildDisks raises its alarm on the exact strings "Warning" and "Unhealthy" returned
        /// here.
        /// </summary>
        static string Health(uint? code) => code == 0 ? "Healthy" : code == 1 ? "Warning" : code == 2 ? "Unhealthy" : "not reported";

        /// <summary>
        /// Only the parts that are present are joined; Join drops the null entries.
        /// </summary>
        string Geometry(ManagementObject d)
        {
            var parts = new[]
            {
                (UL(d, "TotalCylinders")    is var c && c != null ? c.Value.ToString("#,0", System.Globalization.CultureInfo.CurrentCulture) + " cylinders" : null),
                (U(d, "TracksPerCylinder")  is var t && t != null ? t.Value + " tracks/cylinder" : null),
                (U(d, "SectorsPerTrack")    is var s && s != null ? s.Value + " sectors/track" : null),
            };
            return Join(parts);
        }

        /// <summary>
        /// BuildVolumes and AddSecurity compare the raw codes 2, 3 and 5 directly rather than these
        /// texts.
        /// </summary>
        static string DriveType(uint? code)
        {
            switch (code)
            {
                case 0: return "Unknown";
                case 1: return "No root directory";
                case 2: return "Removable";
                case 3: return "Local disk";
                case 4: return "Network drive";
                case 5: return "Optical disc";
                case 6: return "RAM disk";
                default: return "not reported";
            }
        }

        /// <summary>
        /// NetConnectionStatus code to text; an unlisted or missing code is "not reported".
        /// </summary>
        static string ConnStatus(uint? code)
        {
            switch (code)
            {
                case 0: return "Disconnected";
                case 1: return "Connecting";
                case 2: return "Connected";
                case 3: return "Disconnecting";
                case 4: return "Hardware not present";
                case 5: return "Hardware disabled";
                case 6: return "Hardware malfunction";
                case 7: return "Media disconnected";
                case 8: return "Authenticating";
                case 9: return "Authentication succeeded";
                case 10: return "Authentication failed";
                case 11: return "Invalid address";
                case 12: return "Credentials required";
                default: return "not reported";
            }
        }

        /// <summary>
        /// Combines the status word with offline and default-printer markers; status 2 and unlisted
        /// codes add no status word.
        /// </summary>
        string PrinterState(ManagementObject p)
        {
            string state;
            switch (U(p, "PrinterStatus"))
            {
                case 1: state = "Other"; break;
                case 3: state = "Idle"; break;
                case 4: state = "Printing"; break;
                case 5: state = "Warming up"; break;
                case 6: state = "Stopped printing"; break;
                case 7: state = "Offline"; break;
                default: state = null; break;
            }
            return Join(state,
                        B(p, "WorkOffline") == true ? "offline" : null,
                        B(p, "Default") == true ? "default printer" : null);
        }

        static string Chemistry(uint? code)
        {
            switch (code)
            {
                case 1: return "Other";
                case 2: return "Unknown";
                case 3: return "Lead acid";
                case 4: return "Nickel cadmium";
                case 5: return "Nickel metal hydride";
                case 6: return "Lithium-ion";
                case 7: return "Zinc air";
                case 8: return "Lithium polymer";
                default: return "not reported";
            }
        }

        /// <summary>
        /// Codes 10 and above 11 are not listed and show as "not reported".
        /// </summary>
        static string BatteryStatus(uint? code)
        {
            switch (code)
            {
                case 1: return "Discharging";
                case 2: return "On AC power";
                case 3: return "Fully charged";
                case 4: return "Low";
                case 5: return "Critical";
                case 6: return "Charging";
                case 7: return "Charging and high";
                case 8: return "Charging and low";
                case 9: return "Charging and critical";
                case 11: return "Partially charged";
                default: return "not reported";
            }
        }

        /// <summary>
        /// Unlisted codes keep their number in the text; a missing code shows "?".
        /// </summary>
        static string CmError(uint? code)
        {
            switch (code)
            {
                case 1: return "Not configured correctly (code 1)";
                case 3: return "Driver may be corrupted (code 3)";
                case 10: return "Cannot start (code 10)";
                case 12: return "Not enough resources (code 12)";
                case 14: return "Needs a restart (code 14)";
                case 16: return "Resources not fully identified (code 16)";
                case 18: return "Reinstall the drivers (code 18)";
                case 19: return "Registry may be corrupted (code 19)";
                case 21: return "Windows is removing the device (code 21)";
                case 22: return "Disabled (code 22)";
                case 24: return "Not present or not working (code 24)";
                case 28: return "Drivers not installed (code 28)";
                case 31: return "Windows cannot load the driver (code 31)";
                case 32: return "Start type is disabled (code 32)";
                case 37: return "Driver returned a failure (code 37)";
                case 39: return "Driver corrupted or missing (code 39)";
                case 43: return "Stopped by the device itself (code 43)";
                case 45: return "Not currently connected (code 45)";
                default: return "Configuration manager code " + (code?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?");
            }
        }

        /// <summary>
        /// Only ThermalState codes 3 to 6 are named.
        /// </summary>
        static string ThermalText(ManagementObject cs)
        {
            switch (U(cs, "ThermalState"))
            {
                case 3: return "Safe";
                case 4: return "Warning";
                case 5: return "Critical";
                case 6: return "Non-recoverable";
                default: return "not reported";
            }
        }

        /// <summary>
        /// Name, core and thread counts and base clock on one line; missing counts are left out.
        /// </summary>
        string CpuLine(ManagementObject cpu)
        {
            return Join(S(cpu, "Name"),
                        U(cpu, "NumberOfCores") is var c && c != null ? c.Value + " cores" : null,
                        U(cpu, "NumberOfLogicalProcessors") is var t && t != null ? t.Value + " threads" : null,
                        Mhz(U(cpu, "MaxClockSpeed")));
        }

        /// <summary>Converts the WMI model name to the short marketing name - "Intel(R) Core(TM) i9-14900KF" becomes "Intel Core i9-14900KF".</summary>
        static string ShortCpu(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "-";
            // Removes trademark marks and " CPU", cuts a trailing " @ speed" and collapses
            // repeated spaces: "Brand(R) Model(TM) X-100 CPU @ 3.20GHz" gives "Brand Model X-100".
            string s = name.Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "").Replace(" CPU", "");
            // WMI sometimes appends the nominal speed after " @ ".
            int at = s.IndexOf(" @ ", StringComparison.Ordinal);
            if (at > 0) s = s.Substring(0, at);
            return string.Join(" ", s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Only trademark marks are removed and the ends trimmed.
        /// </summary>
        static string ShortGpu(string name)
            => string.IsNullOrWhiteSpace(name) ? "-" : name.Replace("(R)", "").Replace("(TM)", "").Trim();

        /// <summary>
        /// A missing caption falls back to "Windows"; the word "Microsoft " is removed.
        /// </summary>
        static string OsCaption(ManagementObject os) => (S(os, "Caption") ?? "Windows").Replace("Microsoft ", "").Trim();

        /// <summary>The WMI version number plus the marketing version (23H2, 24H2...) from the registry.</summary>
        static string OsVersionText(ManagementObject os)
        {
            // DisplayVersion is preferred and ReleaseId is the fallback; with neither, only the
            // version number is shown. A missing WMI version is replaced by the runtime's OS
            // version.
            string display = RegString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion")
                          ?? RegString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId") ?? "";
            string version = S(os, "Version") ?? Environment.OSVersion.Version.ToString();
            return display.Length > 0 ? version + " (" + display + ")" : version;
        }

        /// <summary>Build number plus the revision - 19045.2364 rather than just 19045.</summary>
        static string BuildText(ManagementObject os)
        {
            // A missing or non-integer UBR leaves just the build number.
            string build = S(os, "BuildNumber") ?? Environment.OSVersion.Version.Build.ToString(System.Globalization.CultureInfo.InvariantCulture);
            object ubr = RegValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
            if (ubr == null) return build;
            try { return build + "." + Convert.ToInt32(ubr, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture); }
            catch { return build; }
        }

        /// <summary>
        /// A boot time in the future gives "not reported".
        /// </summary>
        static string UptimeText(ManagementObject os)
        {
            var boot = Dmtf(os, "LastBootUpTime");
            if (boot == null) return "not reported";
            var up = DateTime.Now - boot.Value;
            if (up < TimeSpan.Zero) return "not reported";
            // Days appear only after the first full day: "1 d 3 h 20 min", and under a day "3 h 20
            // min".
            return up.Days > 0 ? up.Days + " d " + up.Hours + " h " + up.Minutes + " min"
                               : up.Hours + " h " + up.Minutes + " min";
        }

        /// <summary>
        /// Vendor, version and release date; Join removes a "not reported" date.
        /// </summary>
        string BiosText(ManagementObject bios)
            => Join(S(bios, "Manufacturer"), S(bios, "SMBIOSBIOSVersion"), Local(Dmtf(bios, "ReleaseDate"), false));

        /// <summary>
        /// A missing minor version prints as 0, so major 3 alone gives "3.0".
        /// </summary>
        static string SmbiosVersion(ManagementObject bios)
        {
            uint? major = U(bios, "SMBIOSMajorVersion"), minor = U(bios, "SMBIOSMinorVersion");
            return major == null ? "not reported" : major + "." + minor.GetValueOrDefault();
        }

        /// <summary>
        /// 0xFF as the major version counts as absent, like null.
        /// </summary>
        static string EcVersion(ManagementObject bios)
        {
            uint? major = U(bios, "EmbeddedControllerMajorVersion"), minor = U(bios, "EmbeddedControllerMinorVersion");
            return major == null || major == 0xFF ? "not reported" : major + "." + minor.GetValueOrDefault();
        }

        /// <summary>
        /// Both dimensions must be non-zero: 2560 and 1440 give "2560 x 1440".
        /// </summary>
        string Resolution(ManagementObject g)
        {
            uint? w = U(g, "CurrentHorizontalResolution"), h = U(g, "CurrentVerticalResolution");
            return w == null || w == 0 || h == null || h == 0 ? "not reported" : w + " x " + h;
        }

        /// <summary>
        /// The registry size wins when it is above zero; otherwise the 32-bit AdapterRAM is used,
        /// and zero there is "not reported".
        /// </summary>
        string GpuMemory(ManagementObject g)
        {
            // AdapterRAM is a uint and caps at 4 GB.
            ulong? fromRegistry = GpuMemoryFromRegistry(S(g, "Name"));
            if (fromRegistry > 0) return Bytes(fromRegistry);
            uint? ram = U(g, "AdapterRAM");
            return ram == null || ram == 0 ? "not reported" : Bytes(ram);
        }

        /// <summary>The display class registry key keeps the real 64-bit size as qwMemorySize.
        /// Matched on the adapter name the class entry carries.</summary>
        static ulong? GpuMemoryFromRegistry(string adapterName)
        {
            // Scans the class subkeys for one whose DriverDesc equals the adapter name, ignoring
            // case and surrounding spaces, and returns the first size found there. Two adapters
            // with the same name therefore share the first match.
            if (adapterName == null) return null;
            try
            {
                using (var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (root == null) return null;
                    foreach (string key in root.GetSubKeyNames())
                    {
                        // Only four-character subkey names are considered; others are skipped.
                        if (key.Length != 4) continue;
                        using (var item = root.OpenSubKey(key))
                        {
                            string desc = item?.GetValue("DriverDesc") as string;
                            if (desc == null || !string.Equals(desc.Trim(), adapterName.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                            // The 64-bit qwMemorySize value is preferred; otherwise the MemorySize
                            // binary value is read as a 32-bit number from its first four bytes.
                            object q = item.GetValue("HardwareInformation.qwMemorySize");
                            if (q != null) return Convert.ToUInt64(q, System.Globalization.CultureInfo.InvariantCulture);
                            if (item.GetValue("HardwareInformation.MemorySize") is byte[] b && b.Length >= 4)
                                return BitConverter.ToUInt32(b, 0);
                        }
                    }
                }
            }
            catch { }
            // Any registry error is swallowed, and the null sends GpuMemory to AdapterRAM.
            return null;
        }

        /// <summary>
        /// A week of 0 or above 53 is ignored and only the year shown; a missing or zero year gives
        /// "not reported".
        /// </summary>
        string Made(ManagementObject m)
        {
            uint? week = U(m, "WeekOfManufacture"), year = U(m, "YearOfManufacture");
            if (year == null || year == 0) return "not reported";
            return week == null || week == 0 || week > 53 ? year.ToString() : "week " + week + " / " + year;
        }

        /// <summary>
        /// EDID sizes are in centimetres and the diagonal is divided by 2.54: 60 by 34 cm gives
        /// about 68.96 cm, shown as 27.2".
        /// </summary>
        string ScreenSize(ManagementObject par)
        {
            uint? h = U(par, "MaxHorizontalImageSize"), v = U(par, "MaxVerticalImageSize");
            if (h == null || h == 0 || v == null || v == 0) return "not reported";
            double inches = Math.Sqrt((double)h.Value * h.Value + (double)v.Value * v.Value) / 2.54;
            return inches.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + "\"  (" + h + " x " + v + " cm)";
        }

        /// <summary>
        /// VideoOutputTechnology code to a connector name; unlisted codes are "not reported".
        /// </summary>
        static string VideoInput(ManagementObject conn)
        {
            switch (U(conn, "VideoOutputTechnology"))
            {
                case 0: return "VGA (D-Sub)";
                case 1: return "S-Video";
                case 2: return "Composite";
                case 3: return "Component";
                case 4: return "DVI";
                case 5: return "HDMI";
                case 6: return "LVDS";
                case 8: return "D-Jpn";
                case 9: return "SDI";
                case 10: return "DisplayPort";
                case 11: return "DisplayPort embedded";
                case 12: return "UDI";
                case 13: return "UDI embedded";
                case 14: return "SDTV dongle";
                case 15: return "Miracast";
                // The value with only the top bit set is matched as the internal panel.
                case 0x80000000: return "Internal panel";
                default: return "not reported";
            }
        }

        /// <summary>Three-letter EDID vendor codes - the ones met on a desktop.</summary>
        static string EdidVendor(string code)
        {
            // Listed codes get a name with the code in brackets; others show the raw code, and a
            // null from Chars shows "not reported".
            switch (code)
            {
                case "AUO": return "AU Optronics (AUO)";
                case "AUS": return "Asus (AUS)";
                case "LGD": return "LG Display (LGD)";
                case "SDC": return "Samsung Display (SDC)";
                case "BOE": return "BOE (BOE)";
                case "AOC": return "AOC (AOC)";
                case "CMN": return "Chi Mei Innolux (CMN)";
                case "SHP": return "Sharp (SHP)";
                case "PHL": return "Philips (PHL)";
                case "SAM": return "Samsung (SAM)";
                case "DEL": return "Dell (DEL)";
                case "LEN": return "Lenovo (LEN)";
                case "GSM": return "LG (GSM)";
                case "ACR": return "Acer (ACR)";
                case "ACI": return "Asus (ACI)";
                case "BNQ": return "BenQ (BNQ)";
                case "HWP": return "HP (HWP)";
                case "HPN": return "HP (HPN)";
                case "NEC": return "NEC (NEC)";
                case "IVM": return "Iiyama (IVM)";
                case "EIZ": return "Eizo (EIZ)";
                case "VSC": return "ViewSonic (VSC)";
                case "MSI": return "MSI (MSI)";
                case "GBT": return "Gigabyte (GBT)";
                case "APP": return "Apple (APP)";
                default: return code ?? "not reported";
            }
        }

        /// <summary>
        /// The registry fallback returns "UEFI" or "Legacy BIOS", and AddWindows11 compares the
        /// result with "UEFI" exactly.
        /// </summary>
        static string FirmwareMode()
        {
            // GetFirmwareType knows UEFI or legacy; the Secure Boot state key only exists on a UEFI boot,
            // so it is the fallback when the native call gives no answer.
            string native = Native.FirmwareType();
            if (native != null) return native;
            return Microsoft.Win32.Registry.LocalMachine
                       .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State") != null ? "UEFI" : "Legacy BIOS";
        }

        /// <summary>
        /// A missing value is shown as a legacy BIOS boot. 1 is on, any other number off, and a
        /// non-numeric value "not reported".
        /// </summary>
        static string SecureBootText()
        {
            object raw = RegValue(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
            if (raw == null) return "not available (legacy BIOS boot)";
            try { return Convert.ToInt32(raw, System.Globalization.CultureInfo.InvariantCulture) == 1 ? "on" : "off"; }
            catch { return "not reported"; }
        }

        /// <summary>
        /// Without a WMI TPM object the TBS answer is used: null means not present, and an empty
        /// string gives just "present". If the WMI query itself failed, a note about administrator
        /// rights is added.
        /// </summary>
        string TpmText()
        {
            var tpm = One(TpmNs, "SELECT * FROM Win32_Tpm", null);
            if (tpm == null)
            {
                // No WMI information - read the TBS directly, which works without elevation.
                string tbsVersion = Native.TpmVersion();
                if (tbsVersion == null) return "not present";
                string info = tbsVersion.Length > 0 ? "version " + tbsVersion : "present";
                return Failed(TpmNs, "SELECT * FROM Win32_Tpm") ? info + " · details need administrator rights" : info;
            }
            // SpecVersion can list several versions separated by commas; only the first is shown.
            string spec = (S(tpm, "SpecVersion") ?? "").Split(',')[0].Trim();
            var enabled = B(tpm, "IsEnabled_InitialValue");
            // When every part is missing, the join is empty and the text falls back to "present",
            // since a Win32_Tpm object exists.
            return Join(
                spec.Length > 0 ? "version " + spec : null,
                S(tpm, "ManufacturerIdTxt"),
                enabled == true ? "enabled" : enabled == false ? "disabled" : null,
                B(tpm, "IsActivated_InitialValue") == true ? "activated" : null) is var s && s.Length > 0 ? s : "present";
        }

        /// <summary>
        /// Native.ActivePowerPlan is asked first, with the WMI plan's ElementName as the fallback.
        /// </summary>
        string ActivePowerPlan() =>
            Native.ActivePowerPlan() ?? S(One(PowerNs, "SELECT * FROM Win32_PowerPlan WHERE IsActive=TRUE", null), "ElementName")
            ?? "not reported";

        /// <summary>
        /// Only the first battery's status decides: 1 means on battery, any other value AC line.
        /// </summary>
        string PowerSource()
        {
            var battery = Query(CimV2, "SELECT * FROM Win32_Battery", null).FirstOrDefault();
            if (battery == null) return "AC line (no battery present)";
            return U(battery, "BatteryStatus") == 1 ? "battery" : "AC line";
        }

        /// <summary>
        /// Reads under HKEY_LOCAL_MACHINE; a missing key, a missing value or an access error gives
        /// null.
        /// </summary>
        static object RegValue(string path, string name)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
                    return k?.GetValue(name);
            }
            catch { return null; }
        }

        static string RegString(string path, string name) => RegValue(path, name)?.ToString();

        /// <summary>
        /// True when the current token is in the Administrators role; any error counts as not
        /// elevated.
        /// </summary>
        internal static bool IsElevated()
        {
            try
            {
                using (var id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// Lists the instruction sets whose processor feature flag the OS reports as present.
        /// </summary>
        static string InstructionSets()
        {
            var found = new List<string>();
            void Has(uint flag, string name) { if (Native.CpuFeature(flag)) found.Add(name); }
            Has(Native.PF_SSE2_INSTRUCTIONS_AVAILABLE, "SSE2"); Has(Native.PF_SSE3_INSTRUCTIONS_AVAILABLE, "SSE3");
            Has(Native.PF_SSSE3_INSTRUCTIONS_AVAILABLE, "SSSE3"); Has(Native.PF_SSE4_1_INSTRUCTIONS_AVAILABLE, "SSE4.1");
            Has(Native.PF_SSE4_2_INSTRUCTIONS_AVAILABLE, "SSE4.2"); Has(Native.PF_AVX_INSTRUCTIONS_AVAILABLE, "AVX");
            Has(Native.PF_AVX2_INSTRUCTIONS_AVAILABLE, "AVX2"); Has(Native.PF_AVX512F_INSTRUCTIONS_AVAILABLE, "AVX-512");
            Has(Native.PF_RDRAND_INSTRUCTIONS_AVAILABLE, "RDRAND");
            string list = found.Count == 0 ? "not reported" : string.Join(" · ", found);
            // Windows only publishes SSE4 and AVX on builds that are new enough to use them, so their absence is
            // "the OS will not say", not "the CPU lacks them".
            return NewerCpuFlagsKnown() ? list : list + " (this Windows build does not report SSE4 and AVX)";
        }

        /// <summary>
        /// Reads the first processor's registry entry and needs at least eight bytes.
        /// </summary>
        static string Microcode()
        {
            // The revision is in the upper half of "Update Revision", on some processors in the lower half.
            if (!(RegValue(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Update Revision") is byte[] raw) || raw.Length < 8) return "not reported";
            // The upper four bytes are tried first, and the lower four are used only when those
            // are zero. A zero result is "not reported"; others print in upper-case hex, such as
            // "0xF4".
            uint high = BitConverter.ToUInt32(raw, 4), low = BitConverter.ToUInt32(raw, 0);
            uint rev = high != 0 ? high : low;
            return rev == 0 ? "not reported" : "0x" + rev.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Works out the channel layout from the SMBIOS slot names ("DIMM_A1", "ChannelB-DIMM0"...),
        /// summing the capacity per channel letter.</summary>
        string ChannelMode(List<ManagementObject> modules)
        {
            // Without modules there is nothing to infer a channel from.
            if (modules.Count == 0) return "not reported";

            var byChannel = new Dictionary<char, ulong>();
            foreach (var m in modules)
            {
                // Slot and bank labels are searched together; a null label concatenates as empty.
                Match g = ChannelName.Match(S(m, "DeviceLocator") + " " + S(m, "BankLabel"));
                if (!g.Success)
                {
                    // A lone module is single channel by count alone. With several, one
                    // unrecognised label stops the whole analysis.
                    return modules.Count == 1
                        ? "single channel - one module; a second one would double the memory bandwidth"
                        : "cannot tell from the slot names";
                }

                char channel = char.ToUpperInvariant(g.Groups[1].Value[0]);
                // Capacity is summed per channel letter: A1 8 GB, A2 8 GB and B1 16 GB give A 16
                // GB and B 16 GB.
                byChannel[channel] = (byChannel.TryGetValue(channel, out var kept) ? kept : 0) + (UL(m, "Capacity") ?? 0);
            }

            // When all modules sit in one channel, the advice names that channel's letter.
            if (byChannel.Count == 1)
            {
                return "single channel - every module sits in channel " + byChannel.Keys.First() +
                       "; using the other channel would double the memory bandwidth";
            }

            // Two to four channels have names; five or more read "N channels".
            string depth = byChannel.Count switch { 2 => "dual channel", 3 => "triple channel", 4 => "quad channel", _ => byChannel.Count + " channels" };
            var capacities = byChannel.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
            // Channel sums are compared in letter order: A 16 GB and B 8 GB give "dual channel,
            // uneven (16 GB + 8 GB)" plus the note, while equal sums give just "dual channel".
            bool even = capacities.Distinct().Count() == 1;
            return even ? depth : depth + ", uneven (" + string.Join(" + ", capacities.Select(v => Bytes(v))) + ") - only the matching part runs in " + depth;
        }

        /// <summary>A disk as the storage namespace describes it, with its reliability counters.</summary>
        sealed class PhysicalDisk
        {
            /// <summary>
            /// Display strings filled by ReadPhysicalDisks; each stays null when the storage
            /// namespace or the reliability counters gave no value.
            /// </summary>
            public string Serial;
            public string FriendlyName;
            public string MediaType;
            public string BusType;
            public string Health;
            public string Spindle;
            public string PowerOnHours;
            public string Temperature;
            public string ReadErrors;
            public string WriteErrors;
            /// <summary>
            /// Size 0 means unknown, and MatchPhysical skips such entries when comparing sizes.
            /// </summary>
            public ulong Size;
            /// <summary>
            /// Raw codes kept beside the texts for tests elsewhere: media 3 is HDD, media 4 SSD,
            /// bus 17 NVMe.
            /// </summary>
            public uint? MediaCode;
            public uint? BusCode;
            /// <summary>
            /// The raw Wear value from the reliability counter, null when the counters could not be
            /// read.
            /// </summary>
            public uint? WearPercent;

            /// <summary>Percent of the endurance left. A SATA SSD that reports 0 % wear cannot be told from
            /// a new one, so 0 only counts on NVMe.</summary>
            public double? LifeLeft
            {
                get
                {
                    // Worked values: wear 7 gives 93, and wear 0 on bus 17 gives 100. Wear 0 on
                    // any other bus gives null, and wear 130 is capped at 100 and gives 0. An HDD
                    // or missing wear gives null.
                    if (MediaCode == 3 || WearPercent == null) return null;
                    if (WearPercent > 0 || BusCode == 17)
                        return Math.Max(0, 100 - (int)Math.Min(WearPercent.Value, 100u));
                    return null;
                }
            }

            /// <summary>
            /// Table cell text: "n/a (HDD)" for hard disks, otherwise the percentage or "not
            /// reported".
            /// </summary>
            public string LifeText
            {
                get
                {
                    if (MediaCode == 3) return "n/a (HDD)";
                    double? life = LifeLeft;
                    return life == null ? "not reported" : life.Value.ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " %";
                }
            }

            /// <summary>
            /// Detail text that also explains a missing value. A drive reporting zero wear gets the
            /// cannot-tell note; a drive without counters gets the administrator note.
            /// </summary>
            public string LifeDetail
            {
                get
                {
                    if (MediaCode == 3) return "n/a - a hard disk does not wear out by writing";
                    double? life = LifeLeft;
                    if (life != null)
                        return life.Value.ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " % (" + WearPercent + " % of the rated endurance used)";
                    return WearPercent != null
                        ? "not reported - this drive returns 0 % wear, which cannot be told from a new drive (common on SATA SSDs)"
                        : "not reported - needs administrator rights";
                }
            }
        }
    }
}
