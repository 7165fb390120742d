/*
 * Scans for Bluetooth LE advertisements for the number of seconds in args[0], prints each one to
 * the console, and writes semicolon-separated "Key;Value" lines to the file named by args[2]. When
 * args[1] is "1", it also connects to each advertising device and dumps its GATT services,
 * characteristics, readable values and descriptors. WorkAsync opens the log, records the default
 * adapter, then runs the watcher, whose Received handler writes into the shared logWriter. The
 * writer must exist before the watcher starts, and it is disposed only after the watcher stops and
 * the delay ends.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BleScanHelper
{
    class Program
    {
        /// <summary>
        /// Assigned in WorkAsync before GetAdapterInfoAsync and the watcher run; every logging
        /// method assumes it is already set.
        /// </summary>
        StreamWriter logWriter;
        /// <summary>
        /// Read by OnAdvertisementReceived on every advertisement to decide whether to run
        /// EnumAsync.
        /// </summary>
        bool enumServices = false;

        static void Main(string[] args)
        {
            // Main stays synchronous and blocks until the whole scan ends; exceptions surface
            // wrapped in an AggregateException.
            Task.Run(() => WorkAsync(args)).Wait();
        }

        async static Task WorkAsync(string[] args)
        {
            var program = new Program();
            // Expects at least three arguments: seconds, flag, output path. Any flag other than
            // exactly "1" disables enumeration.
            if (args[1] == "1")
            {
                program.enumServices = true;
            }
            else
            {
                program.enumServices = false;
            }
            // File.Create overwrites an existing file, so each run starts a fresh log.
            var fileStream = File.Create(args[2]);
            program.logWriter = new StreamWriter(fileStream);

            // Awaited before scanning, so the adapter lines always come first in the log.
            await GetAdapterInfoAsync(program);

            var watcher = new BluetoothLEAdvertisementWatcher();
            // Active scanning asks devices for scan responses, which can add LocalName and extra
            // data sections.
            watcher.ScanningMode = BluetoothLEScanningMode.Active;
            watcher.Received += program.OnAdvertisementReceived;
            watcher.Start();
            // Seconds become milliseconds, so "10" gives 10000 ms; a non-numeric value makes
            // Int32.Parse throw before any waiting.
            Task.Delay(Int32.Parse(args[0])*1000).Wait();
            watcher.Stop();
            // Disposing flushes the buffered lines to the file; until then, written lines may not
            // be on disk.
            program.logWriter.Dispose();
        }

        async static Task GetAdapterInfoAsync(Program program)
        {
            // Null when there is no adapter; then nothing is printed or logged for it, and
            // scanning still goes ahead.
            var adapter = await BluetoothAdapter.GetDefaultAsync();
            if (adapter != null)
            {
                // X12 pads the 48-bit address to 12 uppercase hex digits, so 0x1A2B3C4D5E6F
                // becomes "1A2B3C4D5E6F".
                Console.WriteLine(string.Format("LocalAddress: {0}", adapter.BluetoothAddress.ToString("X12")));
                Console.WriteLine(string.Format("DeviceId: {0}", adapter.DeviceId));

                program.logWriter.WriteLine(string.Format("Adapter.LocalAddress;{0}", adapter.BluetoothAddress.ToString("X12")));
                program.logWriter.WriteLine(string.Format("Adapter.DeviceId;{0}", adapter.DeviceId));
            }
        }

        /// <summary>
        /// Runs for every advertisement received, so the same device can appear in the log many
        /// times.
        /// </summary>
        void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {
            Console.WriteLine("Advertisement:");
            Console.WriteLine(string.Format("  Address: {0}", eventArgs.BluetoothAddress.ToString("X12")));
            Console.WriteLine(string.Format("  Type: {0}", eventArgs.AdvertisementType));
            Console.WriteLine(string.Format("  LocalName: {0}", eventArgs.Advertisement.LocalName));
            Console.WriteLine(string.Format("  Rssi: {0}", eventArgs.RawSignalStrengthInDBm));

            logWriter.WriteLine(string.Format("Device.Address;{0}", eventArgs.BluetoothAddress.ToString("X12")));
            logWriter.WriteLine(string.Format("Device.Rssi;{0}", eventArgs.RawSignalStrengthInDBm));

            foreach (var uuid in eventArgs.Advertisement.ServiceUuids)
            {
                Console.WriteLine(string.Format("  Service UUID: {0}", uuid.ToString()));
                logWriter.WriteLine(string.Format("Device.ServiceUuid;{0}", uuid));
            }

            // Manufacturer data goes only to the console; the company id uses X4, so 0x1234 prints
            // as "1234".
            foreach (var data in eventArgs.Advertisement.ManufacturerData)
            {
                // Copies the IBuffer into an array so BitConverter.ToString can format it as
                // dash-separated pairs, such as "01-A2-FF".
                var bytes = new byte[data.Data.Length];
                using (var reader = DataReader.FromBuffer(data.Data))
                {
                    reader.ReadBytes(bytes);
                }
                Console.WriteLine(string.Format("  ManufacturerData: {0}/{1}", data.CompanyId.ToString("X4"), BitConverter.ToString(bytes)));
            }

            foreach (var section in eventArgs.Advertisement.DataSections)
            {
                var bytes = new byte[section.Data.Length];
                using (var reader = DataReader.FromBuffer(section.Data))
                {
                    reader.ReadBytes(bytes);
                }
                // The section type byte is padded to two hex digits, so 9 becomes "09".
                Console.WriteLine(string.Format("  DataSection: {0}/{1}", section.DataType.ToString("X2"), BitConverter.ToString(bytes)));
                logWriter.WriteLine(string.Format("Device.DataSection;{0};{1}", section.DataType.ToString("X2"), BitConverter.ToString(bytes)));
            }

            if (enumServices) {
                // The handler does not return until enumeration finishes, and every advertisement,
                // including repeats from one address, starts a new enumeration.
                Task.Run(() => EnumAsync(eventArgs.BluetoothAddress)).Wait();
            }
        }

        async Task EnumAsync(UInt64 bluetoothAddress)
        {
            // On null, EnumAsync returns before the try, so no blank console line is written for
            // this device.
            var device = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress);
            if (device == null) {
                return;
            }

            try
            {
                var services = await device.GetGattServicesAsync();
                if (services.Status != GattCommunicationStatus.Success) {
                    return;
                }
                // The log is flat: each Service block is followed by its Characteristic and
                // Descriptor lines, and only this order shows the nesting.
                foreach (var service in services.Services) {
                    Console.WriteLine(string.Format("    Service: {0} - {1}", service.AttributeHandle.ToString("X2"), service.Uuid.ToString()));
                    logWriter.WriteLine(string.Format("Service.Uuid;{0}", service.Uuid.ToString()));
                    logWriter.WriteLine(string.Format("Service.AttributeHandle;{0}", service.AttributeHandle.ToString("X2")));

                    // A failed characteristic query skips just this service; the loop goes on to
                    // the next one.
                    var chars = await service.GetCharacteristicsAsync();
                    if(chars.Status != GattCommunicationStatus.Success) {
                        service.Dispose();
                        continue;
                    }

                    foreach (var ch in chars.Characteristics) {
                        Console.WriteLine(string.Format("      Characteristic: {0} - {1}", ch.AttributeHandle.ToString("X2"), ch.Uuid.ToString()));
                        logWriter.WriteLine(string.Format("Characteristic.Uuid;{0}", ch.Uuid.ToString()));
                        logWriter.WriteLine(string.Format("Characteristic.AttributeHandle;{0}", ch.AttributeHandle.ToString("X2")));

                        var props = ch.CharacteristicProperties;
                        // Enum "X" pads to the uint width, so Read (2) plus Notify (16) prints as
                        // "00000012".
                        Console.WriteLine(string.Format("        Properties: {0}", props.ToString("X")));
                        logWriter.WriteLine(string.Format("Characteristic.Properties;{0}", props.ToString("X")));

                        // Uncached forces a read from the device; unreadable characteristics
                        // return a non-success status, and their Value line is left out.
                        var value = await ch.ReadValueAsync(BluetoothCacheMode.Uncached);
                        if (value.Status == GattCommunicationStatus.Success)
                        {
                            var reader = DataReader.FromBuffer(value.Value);
                            // A fresh reader has consumed nothing yet, so this length equals the
                            // whole value buffer.
                            var bytes = new byte[reader.UnconsumedBufferLength];
                            reader.ReadBytes(bytes);
                            reader.Dispose();
                            Console.WriteLine(string.Format("        Value: {0}", BitConverter.ToString(bytes)));
                            logWriter.WriteLine(string.Format("Characteristic.Value;{0}", BitConverter.ToString(bytes)));
                        }

                        var desc = await ch.GetDescriptorsAsync();
                        if (desc.Status == GattCommunicationStatus.Success)
                        {
                            foreach (var d in desc.Descriptors)
                            {
                                Console.WriteLine(string.Format("          Descriptor: {0} - {1}", d.AttributeHandle.ToString("X2"), d.Uuid.ToString()));
                                logWriter.WriteLine(string.Format("Descriptor.Uuid;{0}", d.Uuid.ToString()));
                                logWriter.WriteLine(string.Format("Descriptor.AttributeHandle;{0}", d.AttributeHandle.ToString("X2")));
                            }
                        }
                    }
                    // Disposed only after all of its characteristics and descriptors have been
                    // processed.
                    service.Dispose();
                }
            }
            catch { }
            finally {
                // Runs even after an early return on a failed service query or a swallowed
                // exception, so each device is closed and its console block ends with a blank line.
                device.Dispose();
                Console.WriteLine();
            }
        }
    }
}
