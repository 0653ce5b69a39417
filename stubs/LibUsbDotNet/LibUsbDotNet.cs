// Stand-in for the LibUsbDotNet library (not served by any registry): only the members that
// RpiBootLibUsbDotNetService calls, doing the real work through the system's libusb-1.0 by P/Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace LibUsbDotNet
{
    /// <summary>libusb's error codes.</summary>
    public enum Error { Success = 0, Io = -1, InvalidParam = -2, Access = -3, NoDevice = -4, NotFound = -5, Busy = -6, Timeout = -7, Overflow = -8, Pipe = -9, Interrupted = -10, NoMem = -11, NotSupported = -12, Other = -99 }

    public class UsbException : Exception
    {
        public UsbException(Error errorCode) : base(errorCode.ToString()) { ErrorCode = errorCode; }
        public Error ErrorCode { get; }
    }
}

namespace LibUsbDotNet.Info
{
    public class UsbInterfaceInfo
    {
        public UsbInterfaceInfo(int number) { Number = number; }
        public int Number { get; }
    }
}

namespace LibUsbDotNet.Main
{
    /// <summary>
    /// These enums have no named members, unlike LibUsbDotNet's, which define Ep01 to Ep15 (0x81 to
    /// 0x8F for reading, 0x01 to 0x0F for writing), so here an endpoint can only be given as a cast
    /// value.
    /// </summary>
    public enum ReadEndpointID : byte { }
    public enum WriteEndpointID : byte { }

    public readonly struct UsbSetupPacket
    {
        public UsbSetupPacket(byte requestType, byte request, int value, int index, int length)
        {
            RequestType = requestType; Request = request; Value = (ushort)value; Index = (ushort)index; Length = (ushort)length;
        }
        public byte RequestType { get; }
        public byte Request { get; }
        public ushort Value { get; }
        public ushort Index { get; }
        public ushort Length { get; }
    }
}

namespace LibUsbDotNet.LibUsb
{
    using LibUsbDotNet.Info;
    using LibUsbDotNet.Main;

    /// <summary>The libusb-1.0 calls used here. On Linux the library file is libusb-1.0.so.0.</summary>
    internal static class Native
    {
        private const string Library = "libusb-1.0.so.0";

        [DllImport(Library)] public static extern int libusb_init(out IntPtr context);
        [DllImport(Library)] public static extern void libusb_exit(IntPtr context);
        [DllImport(Library)] public static extern nint libusb_get_device_list(IntPtr context, out IntPtr list);
        [DllImport(Library)] public static extern void libusb_free_device_list(IntPtr list, int unrefDevices);
        [DllImport(Library)] public static extern IntPtr libusb_ref_device(IntPtr device);
        [DllImport(Library)] public static extern void libusb_unref_device(IntPtr device);
        [DllImport(Library)] public static extern int libusb_get_device_descriptor(IntPtr device, byte[] descriptor);
        [DllImport(Library)] public static extern int libusb_get_config_descriptor(IntPtr device, byte index, out IntPtr config);
        [DllImport(Library)] public static extern void libusb_free_config_descriptor(IntPtr config);
        [DllImport(Library)] public static extern int libusb_open(IntPtr device, out IntPtr handle);
        [DllImport(Library)] public static extern void libusb_close(IntPtr handle);
        [DllImport(Library)] public static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte index, byte[] data, int length);
        [DllImport(Library)] public static extern int libusb_claim_interface(IntPtr handle, int interfaceNumber);
        [DllImport(Library)] public static extern int libusb_release_interface(IntPtr handle, int interfaceNumber);
        [DllImport(Library)] public static extern int libusb_control_transfer(IntPtr handle, byte requestType, byte request, ushort value, ushort index, IntPtr data, ushort length, uint timeout);
        [DllImport(Library)] public static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);
    }

    /// <summary>A libusb context, initialised on first use so that a missing libusb fails the scan, not the constructor.</summary>
    public class UsbContext : IDisposable
    {
        private IntPtr _context;

        public UsbDeviceCollection List()
        {
            if (_context == IntPtr.Zero)
            {
                int error = Native.libusb_init(out _context);
                if (error < 0) throw new UsbException((Error)error);
            }
            long count = Native.libusb_get_device_list(_context, out IntPtr list);
            if (count < 0) throw new UsbException((Error)count);
            var devices = new List<UsbDevice>();
            for (int i = 0; i < count; i++)
                devices.Add(new UsbDevice(Native.libusb_ref_device(Marshal.ReadIntPtr(list, i * IntPtr.Size)), null));
            Native.libusb_free_device_list(list, 1);
            return new UsbDeviceCollection(devices);
        }

        public void Dispose()
        {
            if (_context != IntPtr.Zero) Native.libusb_exit(_context);
            _context = IntPtr.Zero;
        }
    }

    /// <summary>The devices of one scan. Disposing it releases every device that was not cloned.</summary>
    public class UsbDeviceCollection : IEnumerable<UsbDevice>, IDisposable
    {
        private readonly List<UsbDevice> _devices;
        internal UsbDeviceCollection(List<UsbDevice> devices) { _devices = devices; }
        public int Count => _devices.Count;
        public IEnumerator<UsbDevice> GetEnumerator() => _devices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() => _devices.ForEach(d => d.Dispose());
    }

    public class UsbDeviceInfo
    {
        private readonly Lazy<string?> _serialNumber;
        internal UsbDeviceInfo(int vendorId, int productId, byte serialNumberIndex, Lazy<string?> serialNumber)
        {
            VendorId = vendorId; ProductId = productId; SerialNumberIndex = serialNumberIndex; _serialNumber = serialNumber;
        }
        public int VendorId { get; }
        public int ProductId { get; }
        /// <summary>The device descriptor's iSerialNumber: the index of its serial number string, 0 when it has none.</summary>
        public byte SerialNumberIndex { get; }
        /// <summary>Read from the device on first use (it is opened briefly); null when it has none or cannot be opened.</summary>
        public string? SerialNumber => _serialNumber.Value;
    }

    public class UsbConfigInfo
    {
        public IList<UsbInterfaceInfo> Interfaces { get; } = new List<UsbInterfaceInfo>();
    }

    /// <summary>One device. It holds a libusb reference until disposed; Open gives it a handle until Close.</summary>
    public class UsbDevice : IDisposable
    {
        private const uint ControlTimeout = 1000; // ms
        private IntPtr _device;
        private IntPtr _handle;
        private UsbDeviceInfo? _info;

        internal UsbDevice(IntPtr device, UsbDeviceInfo? info) { _device = device; _info = info; }

        public UsbDeviceInfo Info => _info ??= ReadInfo();

        private UsbDeviceInfo ReadInfo()
        {
            var descriptor = ReadDeviceDescriptor();
            IntPtr device = _device;
            byte serialIndex = descriptor[16];
            return new UsbDeviceInfo(BitConverter.ToUInt16(descriptor, 8), BitConverter.ToUInt16(descriptor, 10), serialIndex,
                new Lazy<string?>(() => serialIndex == 0 ? null : ReadString(device, serialIndex)));
        }

        private byte[] ReadDeviceDescriptor()
        {
            var descriptor = new byte[18];
            int error = Native.libusb_get_device_descriptor(_device, descriptor);
            if (error < 0) throw new UsbException((Error)error);
            return descriptor;
        }

        private static string? ReadString(IntPtr device, byte index)
        {
            if (Native.libusb_open(device, out IntPtr handle) < 0) return null;
            try
            {
                var data = new byte[256];
                int length = Native.libusb_get_string_descriptor_ascii(handle, index, data, data.Length);
                return length < 0 ? null : Encoding.ASCII.GetString(data, 0, length);
            }
            finally
            {
                Native.libusb_close(handle);
            }
        }

        /// <summary>All configurations, from the device's configuration descriptors.</summary>
        public IList<UsbConfigInfo> Configs
        {
            get
            {
                var configs = new List<UsbConfigInfo>();
                byte count = ReadDeviceDescriptor()[17];
                for (byte i = 0; i < count; i++)
                {
                    int error = Native.libusb_get_config_descriptor(_device, i, out IntPtr config);
                    if (error < 0) throw new UsbException((Error)error);
                    var info = new UsbConfigInfo();
                    // bNumInterfaces is the fifth byte of libusb_config_descriptor.
                    for (int n = 0; n < Marshal.ReadByte(config, 4); n++) info.Interfaces.Add(new UsbInterfaceInfo(n));
                    Native.libusb_free_config_descriptor(config);
                    configs.Add(info);
                }
                return configs;
            }
        }

        public void Open()
        {
            if (_handle != IntPtr.Zero) return;
            int error = Native.libusb_open(_device, out _handle);
            if (error < 0) throw new UsbException((Error)error);
        }

        public bool ClaimInterface(int interfaceNumber) => Native.libusb_claim_interface(_handle, interfaceNumber) == 0;
        public bool ReleaseInterface(int interfaceNumber) => Native.libusb_release_interface(_handle, interfaceNumber) == 0;

        public void Close()
        {
            if (_handle != IntPtr.Zero) Native.libusb_close(_handle);
            _handle = IntPtr.Zero;
        }

        /// <summary>Another reference to the same device, with the same info, that outlives this one's collection.</summary>
        public UsbDevice Clone() => new UsbDevice(Native.libusb_ref_device(_device), Info);

        /// <summary>A control transfer without data. Returns the libusb result (negative on error).</summary>
        public int ControlTransfer(UsbSetupPacket setupPacket) =>
            Native.libusb_control_transfer(_handle, setupPacket.RequestType, setupPacket.Request, setupPacket.Value, setupPacket.Index, IntPtr.Zero, 0, ControlTimeout);

        /// <summary>A control transfer into or out of buffer[offset..offset+length]. Returns the bytes moved, or a negative libusb error.</summary>
        public int ControlTransfer(UsbSetupPacket setupPacket, byte[] buffer, int offset, int length)
        {
            var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return Native.libusb_control_transfer(_handle, setupPacket.RequestType, setupPacket.Request, setupPacket.Value, setupPacket.Index,
                    pin.AddrOfPinnedObject() + offset, (ushort)length, ControlTimeout);
            }
            finally
            {
                pin.Free();
            }
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpoint) => new(() => _handle, (byte)endpoint);
        public UsbEndpointReader OpenEndpointReader(ReadEndpointID endpoint) => new(() => _handle, (byte)endpoint);

        public void Dispose()
        {
            Close();
            if (_device != IntPtr.Zero) Native.libusb_unref_device(_device);
            _device = IntPtr.Zero;
        }
    }

    public class UsbEndpointWriter
    {
        private readonly Func<IntPtr> _handle;
        private readonly byte _endpoint;
        internal UsbEndpointWriter(Func<IntPtr> handle, byte endpoint) { _handle = handle; _endpoint = endpoint; }

        /// <summary>A bulk write of the whole buffer.</summary>
        public Error Write(byte[] buffer, int timeout, out int transferLength) =>
            (Error)Native.libusb_bulk_transfer(_handle(), _endpoint, buffer, buffer.Length, out transferLength, (uint)timeout);
    }

    public class UsbEndpointReader
    {
        private readonly Func<IntPtr> _handle;
        private readonly byte _endpoint;
        internal UsbEndpointReader(Func<IntPtr> handle, byte endpoint) { _handle = handle; _endpoint = endpoint; }

        /// <summary>A bulk read of up to buffer.Length bytes.</summary>
        public Error Read(byte[] buffer, int timeout, out int transferLength) =>
            (Error)Native.libusb_bulk_transfer(_handle(), _endpoint, buffer, buffer.Length, out transferLength, (uint)timeout);
    }
}
