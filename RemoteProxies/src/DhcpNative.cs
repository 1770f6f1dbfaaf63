/*
 * P/Invoke declarations for the Windows DHCP client API in dhcpcsvc.dll and for
 * WaitForSingleObject. Also holds the structs and enums those calls marshal, plus small helpers
 * that move structs and bytes between managed and unmanaged memory. Memory from ToPtr comes from
 * AllocHGlobal and is released by FreeIfNotNull, so callers pair the two.
 */
using System;
using System.Runtime.InteropServices;

namespace RemoteProxies
{
    public static class DhcpNative
    {
        //always equals to this value
        public const int Success = 0;
        /// <summary>
        /// Dhcp compares the result of its size-only request with this value; it means pSize now
        /// holds the required buffer size.
        /// </summary>
        public const int MoreData = 234;

        /// <summary>
        /// All bits set; passed as the timeout, it makes WaitForSingleObject wait without limit.
        /// </summary>
        public const uint Infinite = 0xFFFFFFFF;
        /// <summary>
        /// The value WaitForSingleObject returns when the handle is signalled.
        /// </summary>
        public const uint EventRaised = 0;


        //converting from:
        //DWORD  DhcpCApiInitialize(
        //__out  DWORD *Version
        //);
        [DllImport("dhcpcsvc.dll")]
        public static extern uint DhcpCApiInitialize(out uint Version);

        //converting from:
        //VOID  DhcpCApiCleanup(VOID);
        [DllImport("dhcpcsvc.dll")]
        public static extern void DhcpCApiCleanup();

        //converting from
        //DWORD
        //DhcpRequestParams(
        //IN DHCPCAPI_REQUEST_FLAGS Flags,
        //IN LPVOID Reserved,
        //IN LPWSTR AdapterName,
        //IN DHCPCAPI_CLASSID *ClassId OPTIONAL,
        //IN DHCPCAPI_PARAMS_ARRAY SendParams,
        //OUT DHCPCAPI_PARAMS_ARRAY RecdParams,
        //IN LPVOID Buffer OPTIONAL,
        //IN OUT DWORD *pSize,
        //IN LPWSTR RequestIdStr OPTIONAL
        //);
        [DllImport("dhcpcsvc.dll", CharSet = CharSet.Unicode)]
        public static extern uint DhcpRequestParams(
            RequestMode Flags,
            IntPtr Reserved,
            string AdapterName,
            IntPtr ClassId,
            ParametersArray SendParams,
            ParametersArray RecdParams,
            IntPtr Buffer,
            ref uint pSize,
            IntPtr RequestIdStr);

        //converting from
        //DWORD
        //DhcpRegisterParamChange(
        //  _In_      DWORD Flags,
        //  _In_      LPVOID Reserved,
        //  _In_opt_  LPWSTR AdapterName,
        //  _In_opt_  LPVOID ClassId,
        //  _In_      DHCPCAPI_PARAMS Params,
        //  _Out_     LPDWORD pEvent
        //);
        [DllImport("dhcpcsvc.dll", CharSet = CharSet.Unicode)]
        public static extern uint DhcpRegisterParamChange(
            uint Flags,
            IntPtr Reserved,
            string AdapterName,
            IntPtr ClassId,
            ParametersArray Params,
            ref IntPtr handle);

        //converting from
        //DWORD
        //DhcpDeRegisterParamChange(
        //  _In_       DWORD Flags,
        //  _Reserved_ LPVOID Reserved,
        //  _In_opt_   LPVOID Event
        //);
        [DllImport("dhcpcsvc.dll", CharSet = CharSet.Unicode)]
        public static extern uint DhcpDeRegisterParamChange(
            uint Flags,
            IntPtr Reserved,
            IntPtr handle);

        /// <summary>
        /// Dhcp reads only the returned code and treats any value other than EventRaised as the end
        /// of watching.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(
            IntPtr handle,
            uint dwMilliseconds);

        /// <summary>
        /// Allocates unmanaged memory sized to the struct and copies the struct into it; fDeleteOld
        /// is false because the block is new. The caller owns the pointer and must release it with
        /// FreeIfNotNull.
        /// </summary>
        public static IntPtr ToPtr<TStruct>(this TStruct structure) where TStruct : struct
        {
            var pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TStruct)));
            Marshal.StructureToPtr(structure, pointer, false);
            return pointer;
        }

        public static TStruct ToStructure<TStruct>(this IntPtr pointer) where TStruct : struct
        {
            // Copies a struct out of unmanaged memory; the pointer must be non-zero and point at a
            // block with that struct's layout.
            return (TStruct) Marshal.PtrToStructure(pointer, typeof(TStruct));
        }

        public static void FreeIfNotNull(IntPtr pointer)
        {
            // Accepts IntPtr.Zero, so cleanup code can pass blocks that were never allocated.
            if (pointer != IntPtr.Zero)
                Marshal.FreeHGlobal(pointer);
        }

        public static byte[] ToByteArray(this IntPtr pointer, int length)
        {
            // Copies exactly length bytes starting at pointer; the caller must know the block
            // holds at least that many.
            var bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return bytes;
        }

        /// <summary>
        /// Values are DHCP option codes; Dhcp requests only LprServers (9).
        /// </summary>
        public enum Option : uint
        {
            Name = 102,
            Pad = 0,
            SubnetMask = 1,
            TimeOffset = 2,
            RouterAddress = 3,
            TimeServers = 4,
            Ien116NameServers = 5,
            DomainNameServers = 6,
            LogServers = 7,
            CookieServers = 8,
            LprServers = 9,
            ImpressServers = 10,
            RlpServers = 11,
            HostName = 12,
            BootFileSize = 13,
            MeritDumpFile = 14,
            DomainName = 15,
            SwapServer = 16,
            RootDisk = 17,
            ExtensionsPath = 18
        }

        /// <summary>
        /// Mirrors the native DHCPCAPI_PARAMS layout field for field, so field order and types must
        /// not change; IsVendor is marshalled as a 4-byte Win32 BOOL.
        /// </summary>
        public struct Parameters
        {
            public uint Flags;
            public Option OptionId;
            [MarshalAs(UnmanagedType.Bool)] public bool IsVendor;
            public IntPtr Data;
            public uint nBytesData;
        }

        /// <summary>
        /// Mask covers all four defined bits: 0x1 | 0x2 | 0x4 | 0x8 = 0xf.
        /// </summary>
        [Flags]
        public enum RequestMode : uint
        {
            Persistent = 0x00000001,
            Synchronous = 0x00000002,
            Asynchronous = 0x00000004,
            Cancel = 0x00000008,
            Mask = 0x0000000f
        }

        /// <summary>
        /// Mirrors DHCPCAPI_PARAMS_ARRAY, a count plus a pointer to that many Parameters entries.
        /// It is passed by value, so native code can write into the entries at Params but cannot
        /// change the caller's nParams or Params.
        /// </summary>
        public struct ParametersArray
        {
            public uint nParams;
            public IntPtr Params;
        }
    }
}
