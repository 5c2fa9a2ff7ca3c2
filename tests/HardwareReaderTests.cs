/*
 * Checks HardwareReader.Read and its Windows 11 processor rule against small machine descriptions
 * that the tests build themselves. Machine holds the WMI classes the rules read, Event builds
 * System log entries, and TestMachine.Write and TestMachine.Use put a description in place before
 * each Read. Each instance in Machine is there to trigger one rule, so changing an instance
 * changes what the assertions must expect. The stability test writes the log next to the
 * description and then deletes it, to check that Read carries on without it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace MimeRex.Tests
{
    /// <summary>HardwareReader.Read() over small machine descriptions of the tests' own.</summary>
    public class HardwareReaderTests
    {
        /// <summary>
        /// The SSD's storage entry has its serial padded with two spaces, and the second storage
        /// entry has no serial, so it can only pair with the backup drive through the matching
        /// Size. The three PnP entries that share one VID and PID become a single USB row, while
        /// the hub and the root hub stay out. The two licensing instances share an ApplicationID,
        /// and only the second one has a status of 1 and a key. Win32_BIOS is left out on purpose.
        /// </summary>
        const string Machine = @"
<namespace name='root\CIMV2'>
  <class name='Win32_ComputerSystem'><instance><p name='Manufacturer'>Fabrikam</p><p name='Model'>Tower 5</p></instance></class>
  <class name='Win32_Processor'><instance>
    <p name='Name'>Intel(R) Core(TM) i5-7200U CPU @ 2.50GHz</p><p name='NumberOfCores' type='uint32'>2</p>
    <p name='MaxClockSpeed' type='uint32'>2500</p><p name='AddressWidth' type='uint16'>64</p></instance></class>
  <class name='Win32_PhysicalMemory'>
    <instance><p name='DeviceLocator'>DIMM_A1</p><p name='Capacity' type='uint64'>8589934592</p></instance>
    <instance><p name='DeviceLocator'>DIMM_B1</p><p name='Capacity' type='uint64'>4294967296</p></instance></class>
  <class name='Win32_DiskDrive'>
    <instance><p name='Index' type='uint32'>0</p><p name='Model'>Fabrikam SSD</p><p name='SerialNumber'>S1</p><p name='Size' type='uint64'>256060514304</p></instance>
    <instance><p name='Index' type='uint32'>1</p><p name='Model'>Backup HDD</p><p name='Size' type='uint64'>2000398934016</p></instance></class>
  <class name='Win32_NetworkAdapter'>
    <instance><p name='Index' type='uint32'>1</p><p name='PhysicalAdapter' type='boolean'>true</p><p name='Name'>Wired</p></instance>
    <instance><p name='Index' type='uint32'>2</p><p name='PhysicalAdapter' type='boolean'>false</p><p name='Name'>Virtual</p></instance></class>
  <class name='Win32_PnPEntity'>
    <instance><p name='Name'>Composite</p><p name='DeviceID'>USB\VID_1234&amp;PID_ABCD\1</p><p name='PNPClass'>USB</p><p name='Service'>usbccgp</p><p name='ConfigManagerErrorCode' type='uint32'>0</p></instance>
    <instance><p name='Name'>Keys</p><p name='DeviceID'>USB\VID_1234&amp;PID_ABCD&amp;MI_00\2</p><p name='PNPClass'>HIDClass</p><p name='ConfigManagerErrorCode' type='uint32'>0</p></instance>
    <instance><p name='Name'>Headset</p><p name='DeviceID'>USB\VID_1234&amp;PID_ABCD&amp;MI_01\3</p><p name='PNPClass'>MEDIA</p><p name='ConfigManagerErrorCode' type='uint32'>0</p></instance>
    <instance><p name='Name'>Hub</p><p name='DeviceID'>USB\VID_AAAA&amp;PID_0001\4</p><p name='PNPClass'>USB</p>
      <p name='CompatibleID' type='string[]'><v>USB\Class_09&amp;SubClass_00</v></p><p name='ConfigManagerErrorCode' type='uint32'>0</p></instance>
    <instance><p name='Name'>Root hub</p><p name='DeviceID'>USB\ROOT_HUB30\5</p><p name='PNPClass'>USB</p><p name='ConfigManagerErrorCode' type='uint32'>0</p></instance>
    <instance><p name='Name'>Broken sensor</p><p name='DeviceID'>ACPI\SEN0001\0</p><p name='ConfigManagerErrorCode' type='uint32'>43</p></instance></class>
  <class name='SoftwareLicensingProduct'>
    <instance><p name='ApplicationID'>55c92734-d682-4d71-983e-d6ec3f16059f</p><p name='LicenseStatus' type='uint32'>0</p></instance>
    <instance><p name='ApplicationID'>55c92734-d682-4d71-983e-d6ec3f16059f</p><p name='LicenseStatus' type='uint32'>1</p>
      <p name='PartialProductKey'>ABCDE</p><p name='Description'>Windows(R) Operating System, RETAIL channel</p></instance></class>
</namespace>
<namespace name='root\Microsoft\Windows\Storage'>
  <class name='MSFT_PhysicalDisk'>
    <instance><p name='SerialNumber'>  S1</p><p name='MediaType' type='uint16'>4</p><p name='BusType' type='uint16'>11</p>
      <instance class='MSFT_StorageReliabilityCounter'><p name='Wear' type='uint8'>95</p><p name='PowerOnHours' type='uint32'>1500</p></instance></instance>
    <instance><p name='FriendlyName'>WDC 2TB</p><p name='Size' type='uint64'>2000398934016</p><p name='MediaType' type='uint16'>3</p></instance></class>
</namespace>";

        /// <summary>
        /// Single throws when the section or key is absent or appears twice, so a duplicate row
        /// fails the test as well.
        /// </summary>
        static InfoSection Section(HardwareSnapshot snap, string name) => snap.Sections.Single(s => s.Name == name);

        /// <summary>
        /// Cell 0 holds a row's key and cell 1 its value.
        /// </summary>
        static string Value(InfoSection s, string key) => s.Rows.Single(r => r.Cell(0) == key).Cell(1);

        [Fact]
        public void CategoriesFollowTheirRulesOnTheDescribedMachine()
        {
            TestMachine.Use(TestMachine.Write(Machine));
            HardwareSnapshot snap = HardwareReader.Read();

            Assert.Equal(HardwareReader.CategoryNames, snap.Sections.Select(s => s.Name));
            Assert.Equal("Fabrikam Tower 5", snap.MachineTitle);

            // The SSD pairs with its storage entry by serial, the HDD by size; 95 % wear is an alarm.
            var disks = Section(snap, "Disk drives").Rows;
            // Wear 95 is shown as 5 % life left, because 100 - 95 = 5; Metric carries the same 5,
            // and the row is an alarm.
            Assert.Equal(new[] { "SSD", "5 %", "1,500 h" }, new[] { disks[0].Cell(2), disks[0].Cell(8), disks[0].Cell(7) });
            Assert.Equal(RowKind.Alarm, disks[0].Kind);
            Assert.Equal(5, disks[0].Metric.Value);
            // The backup drive's entry has no reliability counter, so its life cell reads as not
            // applicable.
            Assert.Equal(new[] { "HDD", "n/a (HDD)" }, new[] { disks[1].Cell(2), disks[1].Cell(8) });

            // One USB row per VID:PID, named by its function; hubs and root hubs stay out.
            var usb = Section(snap, "Peripherals").Rows.Where(r => r.Cell(0) == "USB device").ToList();
            Assert.Equal("Headset", Assert.Single(usb).Cell(1));
            // The vendor and product IDs come from the DeviceID, and the functions listed are
            // those of the MI_00 and MI_01 interfaces.
            Assert.Equal("1234:ABCD · input, audio", usb[0].Cell(2));

            // Only the sensor has a nonzero ConfigManagerErrorCode, so it is the only problem row.
            var problem = Assert.Single(Section(snap, "Problem devices").Rows);
            Assert.Equal(new[] { "Broken sensor", "Stopped by the device itself (code 43)" }, new[] { problem.Cell(0), problem.Cell(2) });
            Assert.Equal(RowKind.Alarm, problem.Kind);

            // The virtual adapter has PhysicalAdapter false and is left out.
            Assert.Equal("Wired", Assert.Single(Section(snap, "Network").Rows).Cell(1));
            // The capacities 8589934592 and 4294967296 bytes read as 8 GB and 4 GB, so the two
            // modules are uneven.
            Assert.Equal("dual channel, uneven (8 GB + 4 GB) - only the matching part runs in dual channel",
                Value(Section(snap, "Memory").Extra, "Channel mode"));

            var health = Section(snap, "Health check");
            // Native calls fail here, so there is no TPM; the 7th generation processor fails too.
            Assert.Equal("no - processor, TPM 2.0", Value(health, "Verdict"));
            // The activated instance is the one with LicenseStatus 1; "retail" comes from its
            // Description, and the last part is its PartialProductKey.
            Assert.Equal("activated · retail licence · key ending ABCDE", Value(health, "Windows activation"));

            // A class the machine lacks is a problem; a namespace it lacks means the feature is absent.
            Assert.Contains("Win32_BIOS (root\\CIMV2): Invalid class", snap.Problems);
            // Any namespace the description lacks makes the WMI query throw "Invalid namespace",
            // and none of those errors may show up in Problems.
            Assert.DoesNotContain(snap.Problems, p => p.Contains("Invalid namespace"));
        }

        [Fact]
        public void Windows11ProcessorRuleReadsTheGenerationFromTheName()
        {
            // Each result is a pair of a verdict and a reason, and the generation is read from the
            // model number: 8700 is 8th, 14900 takes two digits and is 14th, and a three-digit
            // model such as 530 is 1st.
            Assert.Equal((true, "11th generation Intel Core is supported"), HardwareReader.CpuWin11("11th Gen Intel(R) Core(TM) i7-1165G7 @ 2.80GHz"));
            Assert.Equal((true, "14th generation Intel Core is supported"), HardwareReader.CpuWin11("Intel(R) Core(TM) i9-14900KF"));
            Assert.Equal((true, "8th generation Intel Core is supported"), HardwareReader.CpuWin11("Intel(R) Core(TM) i7-8700K CPU @ 3.70GHz"));
            Assert.False(HardwareReader.CpuWin11("Intel(R) Core(TM) i7-7700HQ").Item1);
            Assert.Equal((false, "1st generation Intel Core - Windows 11 needs 8th or newer"), HardwareReader.CpuWin11("Intel(R) Core(TM) i3-530 CPU"));
            // The names with "Ultra" or a bare tier number, which carry no generation digits, are
            // still accepted.
            Assert.True(HardwareReader.CpuWin11("Intel(R) Core(TM) Ultra 7 155H").Item1);
            Assert.True(HardwareReader.CpuWin11("Intel(R) Core(TM) 5 120U").Item1);
            // For the other vendor, the thousands digit gives the series: 2600 is the 2000 series
            // and passes, 1700 fails, and the workstation model is accepted.
            Assert.Equal((true, "AMD Ryzen 2000 series is supported"), HardwareReader.CpuWin11("AMD Ryzen 5 2600 Six-Core Processor"));
            Assert.False(HardwareReader.CpuWin11("AMD Ryzen 7 1700X Eight-Core Processor").Item1);
            Assert.True(HardwareReader.CpuWin11("AMD Ryzen Threadripper PRO 3995WX").Item1);
            // A family the rule does not know gives a null verdict rather than false.
            Assert.Null(HardwareReader.CpuWin11("Intel(R) Celeron(R) N4020").Item1);
        }

        /// <summary>
        /// Builds one event in the event schema namespace with a round-trip UTC SystemTime and at
        /// most one Data value. The reader drops the namespace, so the bare names in the query
        /// still match. Events are separated by newlines with no root element, and the reader
        /// accepts this form.
        /// </summary>
        static string Event(string provider, int id, int level, DateTime utc, string data = null)
            => "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='" + provider + "'/><EventID>" + id
               + "</EventID><Level>" + level + "</Level><TimeCreated SystemTime='" + utc.ToString("o", CultureInfo.InvariantCulture)
               + "'/></System><EventData>" + (data == null ? "" : "<Data>" + data + "</Data>") + "</EventData></Event>\n";

        [Fact]
        public void StabilityCountsTheLast30DaysOfTheSystemLog()
        {
            DateTime now = DateTime.UtcNow;
            // The shutdown 40 days back lies outside the 30 days. Harddisk0 is drive index 0,
            // which is the SSD. Harddisk5 matches no drive, and the third disk event names no
            // device at all, so both count as removable. Of the two hardware-error events, only
            // the one five days back is counted.
            string log = Event("Microsoft-Windows-Kernel-Power", 41, 1, now.AddDays(-40))
                + Event("Microsoft-Windows-Kernel-Power", 41, 1, now.AddDays(-12))
                + Event("disk", 7, 2, now.AddDays(-9), @"\Device\Harddisk0\DR0")
                + Event("disk", 51, 3, now.AddDays(-8), @"\Device\Harddisk5\DR9")
                + Event("disk", 153, 3, now.AddDays(-7), "no device named")
                + Event("Microsoft-Windows-WHEA-Logger", 19, 4, now.AddDays(-6))
                + Event("Microsoft-Windows-WHEA-Logger", 17, 3, now.AddDays(-5))
                + Event("disk", 7, 2, now.AddDays(-3), @"\Device\Harddisk0\DR0")
                + Event("Microsoft-Windows-Kernel-Power", 41, 1, now.AddDays(-2));
            string folder = TestMachine.Write(Machine, log);
            TestMachine.Use(folder);
            var health = Section(HardwareReader.Read(), "Health check");

            // Creation times are shown in local time, in the current culture's short date and time
            // format, so the expected text is built the same way.
            string Last(double days) => now.AddDays(-days).ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            Assert.Equal("2 · last " + Last(2) + " · power cut, hard reset or a hang", Value(health, "Unexpected shutdowns"));
            Assert.Equal("none", Value(health, "Blue screens"));
            Assert.Equal("2 · last " + Last(3) + " · bad blocks, retried reads or controller resets - back the data up", Value(health, "Disk errors · Fabrikam SSD"));
            Assert.Equal("2 on removable devices that are no longer connected (usually pulled out mid-transfer)", Value(health, "Disk errors · removable"));
            Assert.Equal("1 · last " + Last(5) + " · reported by the CPU, memory or PCIe bus", Value(health, "Hardware errors (WHEA)"));
            Assert.Equal(RowKind.Alarm, health.Rows.Single(r => r.Cell(0) == "Unexpected shutdowns").Kind);
            // The oldest event is 40 days old, older than the window, so no row about how far back
            // the log reaches is added.
            Assert.DoesNotContain(health.Rows, r => r.Cell(0) == "System log reaches back to");

            // Without the log every row says why, and the scan goes on.
            File.Delete(Path.Combine(folder, "System.xml"));
            // With System.xml gone, opening the System log throws for the missing channel.
            health = Section(HardwareReader.Read(), "Health check");
            Assert.StartsWith("not readable - ", Value(health, "Unexpected shutdowns"));
            // Without the log there is no per-drive split, so a single plain "Disk errors" row
            // explains the failure, and the verdict is still worked out.
            Assert.StartsWith("not readable - ", Value(health, "Disk errors"));
            Assert.Equal("no - processor, TPM 2.0", Value(health, "Verdict"));
        }
    }
}
