using System;
using System.IO;
using Windows.Devices.Bluetooth;
using Xunit;

namespace BleScanHelper.Tests
{
    public class ProgramTests
    {
        // Runs the program for a two-second scan on a stand-in file of these records.
        static (string[] Log, string Console) Run(string enumerate, params string[] records)
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllLines(Path.Combine(folder, "radio.txt"), records);
            Environment.SetEnvironmentVariable("BLE_STANDIN", Path.Combine(folder, "radio.txt"));
            var console = new StringWriter();
            Console.SetOut(console);
            // The entry point is found through a stub type's assembly, so it lives with the stubs.
            // It is static, hence the null target, and its string array is the single element of
            // the object array.
            typeof(BluetoothAdapter).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "2", enumerate, Path.Combine(folder, "scan.log") } });
            // Reading right after the call relies on the stub watcher's Stop joining its thread,
            // so every handler has finished before the log is read.
            return (File.ReadAllLines(Path.Combine(folder, "scan.log")), console.ToString());
        }

        [Fact]
        public void ScanLogsAdapterAndEachAdvertisement()
        {
            // First payload: 05-09 is a name section whose four bytes decode to Tag1. 03-03
            // carries 0F-18, which is reversed to 180F and padded into the base UUID. 05-FF reads
            // 4C-00 little-endian as company 004C, with data 01-02. Second payload: 05-05 reverses
            // to 12345678. The zero after the 16-byte UUID list ends parsing, so 03-FF-01-02 adds
            // nothing.
            var (log, console) = Run("0",
                "# skipped, as is the blank line",
                "",
                "Adapter;0A0B0C0D0E0F;hci0",
                "Advertisement;C1A2B3C4D5E6;ConnectableUndirected;-58;05-09-54-61-67-31-03-03-0F-18-05-FF-4C-00-01-02",
                // A 32-bit and a 128-bit UUID list, then a zero length that ends the payload.
                "Advertisement;D0E1F2030405;ScanResponse;-90;05-05-78-56-34-12-11-07-9E-CA-DC-24-0E-E5-A9-E0-93-F3-A3-B5-01-00-40-6E-00-03-FF-01-02");
            Assert.Equal(new[]
            {
                "Adapter.LocalAddress;0A0B0C0D0E0F", "Adapter.DeviceId;hci0",
                "Device.Address;C1A2B3C4D5E6", "Device.Rssi;-58",
                "Device.ServiceUuid;0000180f-0000-1000-8000-00805f9b34fb",
                "Device.DataSection;09;54-61-67-31", "Device.DataSection;03;0F-18", "Device.DataSection;FF;4C-00-01-02",
                "Device.Address;D0E1F2030405", "Device.Rssi;-90",
                "Device.ServiceUuid;12345678-0000-1000-8000-00805f9b34fb",
                "Device.ServiceUuid;6e400001-b5a3-f393-e0a9-e50e24dcca9e",
                "Device.DataSection;05;78-56-34-12",
                "Device.DataSection;07;9E-CA-DC-24-0E-E5-A9-E0-93-F3-A3-B5-01-00-40-6E",
            }, log);
            Assert.Contains("LocalName: Tag1", console);
            Assert.Contains("ManufacturerData: 004C/01-02", console);
        }

        [Fact]
        public void ScanWithoutAdapterStillLogsAdvertisements()
        {
            // The empty payload field parses to no sections. With no Adapter record,
            // GetDefaultAsync yields null and no Adapter lines appear.
            var (log, _) = Run("0", "Advertisement;C1A2B3C4D5E6;ConnectableDirected;-40;");
            Assert.Equal(new[] { "Device.Address;C1A2B3C4D5E6", "Device.Rssi;-40" }, log);
        }

        [Fact]
        public void EnumerationLogsEachReachableDevice()
        {
            // D0E1F2030405 has no Device record, so its lookup yields null. E1E2E3E4E5E6 is
            // Unreachable, so its Service record is never logged. Only the characteristic with
            // property 02 has the Read flag and logs a value. The descriptor attaches to the
            // characteristic just above it.
            var (log, _) = Run("1",
                "Advertisement;C1A2B3C4D5E6;ConnectableUndirected;-58;",
                "Advertisement;D0E1F2030405;ConnectableUndirected;-60;",
                "Advertisement;E1E2E3E4E5E6;ConnectableUndirected;-70;",
                "Device;C1A2B3C4D5E6",
                "Service;0C;0000180f-0000-1000-8000-00805f9b34fb",
                "Characteristic;0E;00002a19-0000-1000-8000-00805f9b34fb;02;01-02",
                "Characteristic;10;00002a1a-0000-1000-8000-00805f9b34fb;10;FF",
                "Descriptor;11;00002902-0000-1000-8000-00805f9b34fb",
                "Device;E1E2E3E4E5E6;Unreachable",
                "Service;20;0000180a-0000-1000-8000-00805f9b34fb");
            Assert.Equal(new[]
            {
                "Device.Address;C1A2B3C4D5E6", "Device.Rssi;-58",
                "Service.Uuid;0000180f-0000-1000-8000-00805f9b34fb", "Service.AttributeHandle;0C",
                "Characteristic.Uuid;00002a19-0000-1000-8000-00805f9b34fb", "Characteristic.AttributeHandle;0E",
                "Characteristic.Properties;00000002", "Characteristic.Value;01-02",
                "Characteristic.Uuid;00002a1a-0000-1000-8000-00805f9b34fb", "Characteristic.AttributeHandle;10",
                "Characteristic.Properties;00000010",
                "Descriptor.Uuid;00002902-0000-1000-8000-00805f9b34fb", "Descriptor.AttributeHandle;11",
                "Device.Address;D0E1F2030405", "Device.Rssi;-60",
                "Device.Address;E1E2E3E4E5E6", "Device.Rssi;-70",
            }, log);
        }
    }
}
