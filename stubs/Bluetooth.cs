// Stand-in for Windows.Devices.Bluetooth: the adapter and devices of the BLE_STANDIN file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        Uncached
    }

    public class BluetoothAdapter
    {
        public ulong BluetoothAddress { get; set; }
        public string DeviceId { get; set; }

        public static Task<BluetoothAdapter> GetDefaultAsync()
        {
            var fields = StandIn.Records().FirstOrDefault(f => f[0] == "Adapter");
            return Task.FromResult(fields == null ? null : new BluetoothAdapter { BluetoothAddress = Convert.ToUInt64(fields[1], 16), DeviceId = fields[2] });
        }
    }

    public class BluetoothLEDevice : IDisposable
    {
        GattCommunicationStatus status;
        List<GattDeviceService> services = new List<GattDeviceService>();

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            // The records below a Device record belong to it, up to the next Device record.
            BluetoothLEDevice device = null;
            foreach (var fields in StandIn.Records())
            {
                if (fields[0] == "Device" && device != null)
                {
                    break;
                }
                if (fields[0] == "Device" && Convert.ToUInt64(fields[1], 16) == bluetoothAddress)
                {
                    device = new BluetoothLEDevice { status = fields.Length > 2 ? Enum.Parse<GattCommunicationStatus>(fields[2]) : GattCommunicationStatus.Success };
                }
                else if (device != null && fields[0] == "Service")
                {
                    device.services.Add(new GattDeviceService { AttributeHandle = Convert.ToUInt16(fields[1], 16), Uuid = Guid.Parse(fields[2]) });
                }
                else if (device != null && fields[0] == "Characteristic")
                {
                    device.services[^1].characteristics.Add(new GattCharacteristic { AttributeHandle = Convert.ToUInt16(fields[1], 16), Uuid = Guid.Parse(fields[2]), CharacteristicProperties = (GattCharacteristicProperties)Convert.ToUInt32(fields[3], 16), value = StandIn.Bytes(fields[4]) });
                }
                else if (device != null && fields[0] == "Descriptor")
                {
                    device.services[^1].characteristics[^1].descriptors.Add(new GattDescriptor { AttributeHandle = Convert.ToUInt16(fields[1], 16), Uuid = Guid.Parse(fields[2]) });
                }
            }
            return Task.FromResult(device);
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync()
        {
            return Task.FromResult(new GattDeviceServicesResult { Status = status, Services = services });
        }

        /// <summary>
        /// Does nothing here, whereas the Windows object's Dispose releases the device object's
        /// resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    // Not part of Windows: reads the file each time, so that a test can point BLE_STANDIN at its own.
    static class StandIn
    {
        internal static List<string[]> Records()
        {
            var path = Environment.GetEnvironmentVariable("BLE_STANDIN");
            var lines = path == null ? new string[0] : File.ReadAllLines(path);
            return lines.Where(line => line.Trim() != "" && !line.StartsWith("#")).Select(line => line.Split(';')).ToList();
        }

        internal static byte[] Bytes(string text)
        {
            return Convert.FromHexString(text.Replace("-", ""));
        }
    }
}
