/*
 * Declares the libusb 1.0 entry points, structures and numeric constants the program calls through
 * P/Invoke, and decides where the native library is loaded from. The static constructor registers
 * ResolveLibUsb for this assembly, so the first extern call goes through it. On macOS and Linux
 * the resolver tries the app directory, then the runtimes/<rid>/native folder, then the system
 * loader by file name. It records which path worked, or why none did. Other platforms, and other
 * library names, fall back to the runtime's default search.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Runtime.InteropServices.ComTypes;

namespace cydetra.Helpers
{
    public static class NativeLibUsb
    {
        /// <summary>
        /// Every DllImport here uses this name, and ResolveLibUsb acts only when asked for exactly
        /// it.
        /// </summary>
        private const string LIBUSB_LIBRARY = "libusb-1.0";

        public const byte LIBUSB_ENDPOINT_IN = 0x80; // Endpoint direction: IN (device-to-host)
        public const byte LIBUSB_ENDPOINT_OUT = 0x00; // Endpoint direction: OUT (host-to-device)
        /// <summary>
        /// 0x40. A bmRequestType byte is built by OR-ing direction, type and recipient:
        /// LIBUSB_ENDPOINT_IN | VENDOR | DEVICE gives 0xC0, and OUT | VENDOR | DEVICE gives 0x40.
        /// </summary>
        public const byte LIBUSB_REQUEST_TYPE_VENDOR = (0x02 << 5);
        public const byte LIBUSB_RECIPIENT_DEVICE = 0x00;
        /// <summary>
        /// In a standard request an endpoint recipient takes the endpoint address in wIndex, the
        /// index argument of libusb_control_transfer.
        /// </summary>
        public const byte LIBUSB_RECIPIENT_ENDPOINT = 0x02;
        public const byte LIBUSB_REQUEST_CLEAR_FEATURE = 0x01; // Standard USB request type 1 (CLEAR_FEATURE)


        // --- Structs ---
        [StructLayout(LayoutKind.Sequential)]
        public struct libusb_config_descriptor
        {
            /// <summary>
            /// Fields follow the native configuration descriptor in order; default sequential
            /// packing pads before the interfaces pointer as the C compiler does, so the pointer
            /// fields line up with memory returned by libusb_get_active_config_descriptor.
            /// </summary>
            public byte bLength;
            public byte bDescriptorType;
            public ushort wTotalLength;
            public byte bNumInterfaces;
            public byte bConfigurationValue;
            public byte iConfiguration;
            public byte bmAttributes;
            public byte MaxPower;
            /// <summary>
            /// Points into libusb-owned memory, valid only until libusb_free_config_descriptor is
            /// called on the whole descriptor.
            /// </summary>
            public IntPtr interfaces;
            public IntPtr extra;
            public int extra_length;
        }

        /// <summary>
        /// Exactly 18 bytes, the USB device descriptor size; with these field sizes no padding
        /// arises, and Pack = 1 keeps it that way.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct libusb_device_descriptor
        {
            public byte bLength;
            public byte bDescriptorType;
            public ushort bcdUSB;
            public byte bDeviceClass;
            public byte bDeviceSubClass;
            public byte bDeviceProtocol;
            public byte bMaxPacketSize0;
            public ushort idVendor;
            public ushort idProduct;
            public ushort bcdDevice;
            public byte iManufacturer;
            public byte iProduct;
            public byte iSerialNumber;
            public byte bNumConfigurations;
        }
        // --- End Structs ---

        // --- P/Invoke Methods ---
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_init(ref IntPtr ctx);
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_exit(IntPtr ctx);
        /// <summary>
        /// Returns the device count or a negative error; the list must be released with
        /// libusb_free_device_list, where 1 for unref_devices drops the references the list holds.
        /// </summary>
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_get_device_list(IntPtr ctx, ref IntPtr list);
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_free_device_list(IntPtr list, int unref_devices);
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_get_device_descriptor(IntPtr dev, ref libusb_device_descriptor desc);
        /// <summary>
        /// On success handle receives an open device handle that must later be closed with
        /// libusb_close.
        /// </summary>
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_open(IntPtr dev, ref IntPtr handle);
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_close(IntPtr handle);
        /// <summary>
        /// The interface must be claimed before transfers on its endpoints and released before
        /// libusb_close.
        /// </summary>
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_claim_interface(IntPtr handle, int interface_number);
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_release_interface(IntPtr handle, int interface_number);
        /// <summary>
        /// data is a raw pointer, so the caller supplies pinned or unmanaged memory of at least
        /// length bytes; the result is the byte count or a negative error.
        /// </summary>
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_control_transfer(IntPtr handle, byte request_type, byte request, ushort value, ushort index, IntPtr data, ushort length, uint timeout);
        /// <summary>
        /// actual_length is written even when the call fails, for example with LIBUSB_ERROR_TIMEOUT
        /// after part of the data moved.
        /// </summary>
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, IntPtr data, int length, ref int actual_length, uint timeout);
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_get_active_config_descriptor(IntPtr dev, ref IntPtr config);
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_free_config_descriptor(IntPtr config);
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libusb_get_device(IntPtr handle);
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_set_debug(IntPtr ctx, int level);
        /// <summary>
        /// Unlike the transfer calls, data is a managed array marshalled by the runtime; the result
        /// is the string length or a negative error.
        /// </summary>
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte index, byte[] data, int length);
        /// <summary>
        /// Returns a pointer to a native string, not a .NET string; it must be converted, for
        /// example with Marshal.PtrToStringAnsi, and not freed.
        /// </summary>
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libusb_error_name(int error_code);
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_reset_device(IntPtr handle);
        /// <summary>
        /// Keeps a device pointer valid after its list is freed; each call needs a matching
        /// libusb_unref_device.
        /// </summary>
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libusb_ref_device(IntPtr dev);
        [DllImport(LIBUSB_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_unref_device(IntPtr dev);
        // --- End P/Invoke ---


        // --- Error Constants (from libusb.h) ---
        public const int LIBUSB_SUCCESS = 0;
        /// <summary>
        /// Failures come back as these negative values, while success is 0 or, for counting calls,
        /// a positive number.
        /// </summary>
        public const int LIBUSB_ERROR_TIMEOUT = -7;
        public const int LIBUSB_ERROR_PIPE = -9;
        public const int LIBUSB_ERROR_NO_DEVICE = -4;
        public const int LIBUSB_ERROR_IO = -1;        // I/O error (often device disconnected/stalled/comm error)
        public const int LIBUSB_ERROR_ACCESS = -3;    // Access denied
        public const int LIBUSB_ERROR_BUSY = -6;      // Resource busy
        public const int LIBUSB_ERROR_NOT_FOUND = -5; // Entity not found
        // --- End Error Constants ---


        // --- Static Constructor ---
        public static string? ResolvedLibraryPath { get; private set; }
        /// <summary>
        /// ResolvedLibraryPath holds the full path that loaded, or the bare file name when the
        /// system loader found it; this property is set only when every attempt failed.
        /// </summary>
        public static string? ResolverDiagnostics { get; private set; }
        /// <summary>
        /// Runs once before the first extern call on the class, so the resolver is in place before
        /// the runtime first looks up libusb-1.0; registering a second resolver for the same
        /// assembly would throw.
        /// </summary>
        static NativeLibUsb()
        {
            // Tell .NET how to find the native library for our DllImports
            NativeLibrary.SetDllImportResolver(typeof(NativeLibUsb).Assembly, ResolveLibUsb);
        }

        private static IntPtr ResolveLibUsb(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
        {
            // IntPtr.Zero tells the runtime to use its normal lookup for any other library this
            // assembly imports.
            if (libraryName != LIBUSB_LIBRARY)
                return IntPtr.Zero; // Let the default resolution handle other libraries

            // On 64-bit Linux the candidates are BaseDirectory/libusb-1.0.so.0, then
            // BaseDirectory/runtimes/linux-x64/native/libusb-1.0.so.0, since the architecture name
            // X64 is lower-cased.
            string fileName;
            // Any platform other than macOS and Linux, Windows included, skips this resolver and
            // gets the default search.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                fileName = "libusb-1.0.dylib";
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                fileName = "libusb-1.0.so.0";
            else
                return IntPtr.Zero;

            // Log what was tried so a failed load can be diagnosed instead of surfacing
            // only an opaque DLLNotFound.
            var candidates = new System.Collections.Generic.List<string>
            {
                // side-by-side in the app directory
                Path.Combine(AppContext.BaseDirectory, fileName),
                // .NET RID-specific layout
                Path.Combine(AppContext.BaseDirectory, "runtimes",
                    $"{(RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "osx" : "linux")}-{RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}",
                    "native", fileName),
            };

            // Each failed candidate appends a note after the base directory, so the tried paths
            // can be read against it.
            var diag = new StringBuilder($"BaseDirectory='{AppContext.BaseDirectory}'");
            foreach (var candidate in candidates)
            {
                if (!File.Exists(candidate))
                {
                    diag.Append($" | '{candidate}': not found");
                    continue;
                }

                try
                {
                    // Load throws for a file that exists but cannot be loaded, such as a build for
                    // another architecture; the catch lets the next candidate be tried.
                    var handle = NativeLibrary.Load(candidate);
                    ResolvedLibraryPath = candidate;
                    return handle;
                }
                catch (Exception e)
                {
                    diag.Append($" | '{candidate}': load failed: {e.Message}");
                }
            }

            // Not beside the program: the system's library, by the same file name.
            if (NativeLibrary.TryLoad(fileName, out var systemHandle))
            {
                // Only the bare name is known here, because the operating system's search picked
                // the actual file.
                ResolvedLibraryPath = fileName;
                return systemHandle;
            }

            // Diagnostics are kept only on this path; if the default search also fails, the extern
            // call throws DllNotFoundException and this text shows what was tried.
            ResolverDiagnostics = diag.ToString();
            // Returning IntPtr.Zero falls back to the default search
            return IntPtr.Zero;
        }
    }
}
