// Stand-in for Windows.Devices.Bluetooth.GenericAttributeProfile, filled by
// BluetoothLEDevice.FromBluetoothAddressAsync from the BLE_STANDIN file.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
        ProtocolError
    }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        /// <summary>
        /// Only Read is named here, while Windows names more flags. Other bits from a record still
        /// pass through the cast, just unnamed.
        /// </summary>
        Read = 0x02
    }

    public class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; set; }
        public IReadOnlyList<GattDeviceService> Services { get; set; }
    }

    public class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; set; }
    }

    public class GattDescriptorsResult
    {
        public GattCommunicationStatus Status { get; set; }
        public IReadOnlyList<GattDescriptor> Descriptors { get; set; }
    }

    public class GattReadResult
    {
        public GattCommunicationStatus Status { get; set; }
        public IBuffer Value { get; set; }
    }

    public class GattDeviceService : IDisposable
    {
        internal List<GattCharacteristic> characteristics = new List<GattCharacteristic>();

        public ushort AttributeHandle { get; set; }
        public Guid Uuid { get; set; }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return Task.FromResult(new GattCharacteristicsResult { Status = GattCommunicationStatus.Success, Characteristics = characteristics });
        }

        /// <summary>
        /// Does nothing here, whereas in Windows disposing the service releases its resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class GattCharacteristic
    {
        internal byte[] value;
        internal List<GattDescriptor> descriptors = new List<GattDescriptor>();

        public ushort AttributeHandle { get; set; }
        public Guid Uuid { get; set; }
        public GattCharacteristicProperties CharacteristicProperties { get; set; }

        // No cache here: either mode reads the device's value.
        public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            var readable = CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read);
            return Task.FromResult(readable ? new GattReadResult { Status = GattCommunicationStatus.Success, Value = new ByteBuffer { Bytes = value } } : new GattReadResult { Status = GattCommunicationStatus.ProtocolError });
        }

        public Task<GattDescriptorsResult> GetDescriptorsAsync()
        {
            return Task.FromResult(new GattDescriptorsResult { Status = GattCommunicationStatus.Success, Descriptors = descriptors });
        }
    }

    public class GattDescriptor
    {
        public ushort AttributeHandle { get; set; }
        public Guid Uuid { get; set; }
    }
}
