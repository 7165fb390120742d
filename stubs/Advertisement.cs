// Stand-in for Windows.Devices.Bluetooth.Advertisement: the watcher delivers the Advertisement
// records of the BLE_STANDIN file, their payloads split as the Windows stack splits them.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Active
    }

    public enum BluetoothLEAdvertisementType
    {
        ConnectableUndirected,
        ConnectableDirected,
        NonConnectableUndirected,
        ScanResponse
    }

    public class BluetoothLEAdvertisementDataSection
    {
        public byte DataType { get; set; }
        public IBuffer Data { get; set; }
    }

    public class BluetoothLEManufacturerData
    {
        public ushort CompanyId { get; set; }
        public IBuffer Data { get; set; }
    }

    public class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; } = "";
        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; } = new List<BluetoothLEAdvertisementDataSection>();
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; set; }
        public BluetoothLEAdvertisementType AdvertisementType { get; set; }
        public short RawSignalStrengthInDBm { get; set; }
        public BluetoothLEAdvertisement Advertisement { get; set; }
    }

    public class BluetoothLEAdvertisementWatcher
    {
        volatile bool stopped;
        Thread thread;

        /// <summary>
        /// Stored but never read, so the records alone decide whether ScanResponse events appear.
        /// In Windows only active scanning requests scan responses, and the default mode is
        /// passive.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            var heard = StandIn.Records().Where(fields => fields[0] == "Advertisement").Select(Receive).ToList();
            // The radio reports on a thread of its own while the program waits.
            thread = new Thread(() =>
            {
                foreach (var eventArgs in heard)
                {
                    if (stopped)
                    {
                        return;
                    }
                    Received?.Invoke(this, eventArgs);
                }
            });
            thread.Start();
        }

        public void Stop()
        {
            // Waits for the handler in progress, since the program closes its log right after.
            stopped = true;
            thread.Join();
        }

        static BluetoothLEAdvertisementReceivedEventArgs Receive(string[] fields)
        {
            var advertisement = new BluetoothLEAdvertisement();
            var payload = StandIn.Bytes(fields[4]);
            // An AD structure is a length byte, a type byte and its data; a zero length ends them.
            for (var i = 0; i < payload.Length && payload[i] != 0; i += payload[i] + 1)
            {
                var type = payload[i + 1];
                var data = payload[(i + 2)..(i + 1 + payload[i])];
                advertisement.DataSections.Add(new BluetoothLEAdvertisementDataSection { DataType = type, Data = new ByteBuffer { Bytes = data } });
                if (type == 0x08 || type == 0x09)
                {
                    advertisement.LocalName = Encoding.UTF8.GetString(data);
                }
                else if (type >= 0x02 && type <= 0x07)
                {
                    // Types 02-03 list 16-bit UUIDs, 04-05 32-bit and 06-07 128-bit.
                    var size = type <= 0x03 ? 2 : type <= 0x05 ? 4 : 16;
                    for (var j = 0; j + size <= data.Length; j += size)
                    {
                        advertisement.ServiceUuids.Add(Uuid(data[j..(j + size)]));
                    }
                }
                else if (type == 0xFF)
                {
                    advertisement.ManufacturerData.Add(new BluetoothLEManufacturerData { CompanyId = BinaryPrimitives.ReadUInt16LittleEndian(data), Data = new ByteBuffer { Bytes = data[2..] } });
                }
            }
            return new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = Convert.ToUInt64(fields[1], 16), AdvertisementType = Enum.Parse<BluetoothLEAdvertisementType>(fields[2]), RawSignalStrengthInDBm = short.Parse(fields[3]), Advertisement = advertisement };
        }

        // Little-endian on air; a 16- or 32-bit UUID stands in the Bluetooth base UUID.
        static Guid Uuid(byte[] bytes)
        {
            Array.Reverse(bytes);
            var hex = Convert.ToHexString(bytes);
            return Guid.Parse(bytes.Length == 16 ? hex : hex.PadLeft(8, '0') + "-0000-1000-8000-00805F9B34FB");
        }
    }
}
