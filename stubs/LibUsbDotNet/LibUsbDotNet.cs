// Stand-in for the LibUsbDotNet library (not served by any registry): placeholder declarations.
using System;
using System.Collections;
using System.Collections.Generic;

namespace LibUsbDotNet
{
    public enum Error { Success = 0, Io = -1, InvalidParam = -2, Access = -3, NoDevice = -4, NotFound = -5, Busy = -6, Timeout = -7, Overflow = -8, Pipe = -9, Interrupted = -10, NoMem = -11, NotSupported = -12, Other = -99 }

    public class UsbException : Exception
    {
        public UsbException(Error errorCode) : base(errorCode.ToString()) { ErrorCode = errorCode; }
        public Error ErrorCode { get; }
    }
}

namespace LibUsbDotNet.Info
{
}

namespace LibUsbDotNet.Main
{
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
    using LibUsbDotNet.Main;

    public class UsbContext : IDisposable
    {
        public UsbDeviceCollection List() => throw new NotImplementedException();
        public void Dispose() { }
    }

    public class UsbDeviceCollection : IEnumerable<UsbDevice>, IDisposable
    {
        public int Count => throw new NotImplementedException();
        public IEnumerator<UsbDevice> GetEnumerator() => throw new NotImplementedException();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class UsbDeviceInfo
    {
        public int VendorId { get; init; }
        public int ProductId { get; init; }
        public string? SerialNumber { get; init; }
    }

    public class UsbConfigInfo
    {
        public IList<object> Interfaces { get; } = new List<object>();
    }

    public class UsbDevice : IDisposable
    {
        public UsbDeviceInfo Info => throw new NotImplementedException();
        public IList<UsbConfigInfo> Configs => throw new NotImplementedException();
        public void Open() => throw new NotImplementedException();
        public bool ClaimInterface(int interfaceNumber) => throw new NotImplementedException();
        public bool ReleaseInterface(int interfaceNumber) => throw new NotImplementedException();
        public void Close() { }
        public UsbDevice Clone() => throw new NotImplementedException();
        public int ControlTransfer(UsbSetupPacket setupPacket) => throw new NotImplementedException();
        public int ControlTransfer(UsbSetupPacket setupPacket, byte[] buffer, int offset, int length) => throw new NotImplementedException();
        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpoint) => throw new NotImplementedException();
        public UsbEndpointReader OpenEndpointReader(ReadEndpointID endpoint) => throw new NotImplementedException();
        public void Dispose() { }
    }

    public class UsbEndpointWriter
    {
        public Error Write(byte[] buffer, int timeout, out int transferLength) => throw new NotImplementedException();
    }

    public class UsbEndpointReader
    {
        public Error Read(byte[] buffer, int timeout, out int transferLength) => throw new NotImplementedException();
    }
}
