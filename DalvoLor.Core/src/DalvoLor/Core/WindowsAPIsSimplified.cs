/*
 * Thin wrappers over .NET and Win32 calls for Windows. DataConvert turns numbers into byte arrays
 * and back through BitConverter. PlatformAPIs.NativeMethods is internal and holds the P/Invoke
 * declarations and token structures. The public SafeNativeMethods and UnsafeNativeMethods classes
 * forward calls to it, so code outside the assembly reaches the native functions only through
 * them. Only the hot key wrappers turn a failed call into an exception; the others hand back the
 * native result as is.
 */
using System;
using System.Management;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;

namespace DalvoLor.Core
{
    //Windows 语境下的特性
    #region Windows Platform

    #region Data Helpers

    #region Type DataConvert

    // ReSharper disable once InconsistentNaming
    public static class DataConvert
    {
        #region Convert Bytes

        /// <summary>
        /// Byte order follows the machine's endianness (BitConverter.IsLittleEndian), so on a
        /// little-endian machine Int16ToBytes(258) gives {2, 1}. Each method returns as many bytes
        /// as its type is wide: 2 for the 16-bit types, 4 for Int32, UInt32 and Single, and 8 for
        /// the 64-bit types and Double.
        /// </summary>
        public static byte[] Int16ToBytes(short number)
        {
            return BitConverter.GetBytes(number);
        }

        public static byte[] UInt16ToBytes(ushort number)
        {
            return BitConverter.GetBytes(number);
        }

        public static byte[] Int32ToBytes(int number)
        {
            return BitConverter.GetBytes(number);
        }

        public static byte[] UInt32ToBytes(uint number)
        {
            return BitConverter.GetBytes(number);
        }

        public static byte[] Int64ToBytes(long number)
        {
            return BitConverter.GetBytes(number);
        }

        public static byte[] UInt64ToBytes(ulong number)
        {
            return BitConverter.GetBytes(number);
        }

        public static byte[] SingleToBytes(float number)
        {
            return BitConverter.GetBytes(number);
        }

        public static byte[] DoubleToBytes(double number)
        {
            return BitConverter.GetBytes(number);
        }

        #endregion Convert Bytes

        #region Convert From Bytes

        /// <summary>
        /// Reads the type's width in bytes starting at index, in the same machine byte order, so
        /// {2, 1} gives 258 on a little-endian machine. BitConverter throws when arr is null, when
        /// index is outside the array, or when fewer bytes than the width remain after index.
        /// </summary>
        public static short BytesToInt16(byte[] arr, int index = 0)
        {
            return BitConverter.ToInt16(arr, index);
        }

        public static ushort BytesToUInt16(byte[] arr, int index = 0)
        {
            return BitConverter.ToUInt16(arr, index);
        }

        public static int BytesToInt32(byte[] arr, int index = 0)
        {
            return BitConverter.ToInt32(arr, index);
        }

        public static uint BytesToUInt32(byte[] arr, int index = 0)
        {
            return BitConverter.ToUInt32(arr, index);
        }

        public static long BytesToInt64(byte[] arr, int index = 0)
        {
            return BitConverter.ToInt64(arr, index);
        }

        public static ulong BytesToUInt64(byte[] arr, int index = 0)
        {
            return BitConverter.ToUInt64(arr, index);
        }

        public static float BytesToSingle(byte[] arr, int index = 0)
        {
            return BitConverter.ToSingle(arr, index);
        }

        public static double BytesToDouble(byte[] arr, int index = 0)
        {
            return BitConverter.ToDouble(arr, index);
        }
        #endregion Convert From Bytes
    }

    #endregion Type DataConvert

    #endregion Data Helpers

    /// <summary>
    /// Windows 平台(Win32) 特性
    /// </summary>
    public static class PlatformAPIs
    {
        #region Win32 API
        internal static class NativeMethods
        {
            #region windows shell value
            /// <summary>
            /// The caller supplies lpszPath as the buffer that receives the path, so it must
            /// already be large enough to hold a full path. nFolder selects the folder, and fCreate
            /// asks for the folder to be created when it is missing.
            /// </summary>
            [DllImport("shell32.dll")]
            public static extern long SHGetSpecialFolderPath(
                IntPtr hwndOwner,
                [Out] StringBuilder lpszPath,
                int nFolder,
                bool fCreate);
            #endregion
            #region advapi32.dll

            #endregion // advapi32.dll
            #region kernel32.dll
            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool TerminateProcess(IntPtr hProcess, IntPtr dwExitCode);

            /// <summary>
            /// Use this with QueryPerformanceFrequency to get elapsed time. For example, a
            /// difference of 5,000,000 ticks at a frequency of 10,000,000 per second is 0.5 s.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool QueryPerformanceFrequency(out long lpFrequency);
          
            /// <summary>
            /// Milliseconds since the system started, as a 64-bit count, so it does not wrap after
            /// about 49.7 days the way the 32-bit GetTickCount does.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern long GetTickCount64();

            #endregion // kernel32.dll
            #region user32.dll

            //注册抓键功能
            [DllImport("user32.dll", EntryPoint = "RegisterHotKey", SetLastError = true)]
            private static extern bool _RegisterHotKey(
                IntPtr hWnd,                // handle to window
                int id,                        // hot key identifier
                uint fsModifiers,            // key-modifier options
                Keys vk                        // virtual-key code
            );
            /// <summary>
            /// Turns a false return into a Win32Exception that carries the error code. This works
            /// because the import sets SetLastError = true; without it, GetLastWin32Error would not
            /// reliably hold this call's error.
            /// </summary>
            public static void RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, Keys vk)
            {
                if (!_RegisterHotKey(hWnd, id, fsModifiers, vk))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            //注销抓键函数
            [DllImport("user32.dll", EntryPoint = "UnregisterHotKey", SetLastError = true)]
            private static extern bool _UnregisterHotKey(
                IntPtr hWnd,                // handle to window
                int id                        // hot key identifier
            );
            /// <summary>
            /// Needs the same hWnd and id that were passed to RegisterHotKey. A pair that is not
            /// registered makes the call fail and throw.
            /// </summary>
            public static void UnregisterHotKey(IntPtr hWnd, int id)
            {
                if (!_UnregisterHotKey(hWnd, id))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
            }

            //键盘模拟函数
            [DllImport("user32.dll", EntryPoint = "keybd_event")]
            public static extern void keybd_event(
                byte bVk,    //虚拟键值 ESC键对应的是27
                byte bScan,// 0
                uint dwFlags,//0为按下，2为释放
                int dwExtraInfo//0
            );
            #endregion // user32.dll
            #region Network

            #region Token API
            /// <summary>
            /// Sequential layout keeps Sid before Attributes, matching the native structure when it
            /// is marshalled.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct SID_AND_ATTRIBUTES
            {
                public IntPtr Sid;
                public int Attributes;
            }

            /// <summary>
            /// Groups holds only the first entry. The native structure carries GroupCount entries
            /// placed one after another, so any further entries lie past the end of this struct in
            /// the same buffer.
            /// </summary>
            public struct TOKEN_GROUPS
            {
                public int GroupCount;
                // Required to maintain alignment of the following block
                public int Filler0;
                public SID_AND_ATTRIBUTES Groups;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct TOKEN_USER
            {
                public SID_AND_ATTRIBUTES User;
            }
            #endregion

            #endregion // Network
            #region Component Object Model

            #endregion // Component Object Model
        }

        #endregion Win32 API

        #region Managed Win32 API

        /// <summary>
        /// SuppressUnmanagedCodeSecurity skips the runtime's per-call check for the unmanaged-code
        /// permission on .NET Framework.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        public static class SafeNativeMethods
        {
            #region advapi32.dll

            #endregion // advapi32.dll
            #region kernel32.dll

            
            public static long GetTickCount64()
            {
                return NativeMethods.GetTickCount64();
            }

            #endregion // kernel32.dll
            #region user32.dll

            #endregion // user32.dll
            #region Network

            #endregion // Network
            #region Component Object Model

            #endregion // Component Object Model
        }

        /// <summary>
        /// Each method passes its arguments straight to NativeMethods and returns the native result
        /// without checking it.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        public static class UnsafeNativeMethods
        {
            #region shell32.dll
            public static long SHGetSpecialFolderPath(
                IntPtr hwndOwner,
                [Out] StringBuilder lpszPath,
                int nFolder,
                bool fCreate)
            {
                return NativeMethods.SHGetSpecialFolderPath(
                    hwndOwner,
                    lpszPath,
                    nFolder,
                    fCreate);
            }
            #endregion // shell32.dll
            #region advapi32.dll
                #region Token API

            #endregion
            #endregion // advapi32.dll
            #region kernel32.dll
            public static bool TerminateProcess(IntPtr hProcess, IntPtr dwExitCode)
            {
                return NativeMethods.TerminateProcess(hProcess, dwExitCode);
            }
            /// <summary>
            /// These return false on failure instead of throwing. The out value is only meaningful
            /// when they return true.
            /// </summary>
            public static bool QueryPerformanceCounter(out long lpPerformanceCount)
            {
                return NativeMethods.QueryPerformanceCounter(out lpPerformanceCount);
            }

            public static bool QueryPerformanceFrequency(out long lpFrequency)
            {
                return NativeMethods.QueryPerformanceFrequency(out lpFrequency);
            }
            #endregion // kernel32.dll
            #region User32.dll
            /// <summary>
            /// Unlike the other forwards, these two can throw Win32Exception, which the
            /// NativeMethods wrappers raise.
            /// </summary>
            public static void RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, Keys vk)
            {
                NativeMethods.RegisterHotKey(hWnd, id, fsModifiers, vk);
            }
            public static void UnregisterHotKey(IntPtr hWnd, int id)
            {
                NativeMethods.UnregisterHotKey(hWnd, id);
            }

            /// <summary>
            /// Sends one key transition. A key sent as pressed stays down for the system until a
            /// release is sent for the same bVk, so calls come in press-then-release pairs.
            /// </summary>
            public static void keybd_event(
                byte bVk,        //虚拟键值 ESC键对应的是27
                byte bScan,        // 0
                uint dwFlags,    //0为按下，2为释放
                int dwExtraInfo    //0
            )
            {
                NativeMethods.keybd_event(bVk, bScan, dwFlags, dwExtraInfo);
            }

            #endregion // User32.dll
            #region Network

            #endregion // Network
            #region Component Object Model

            #endregion // Component Object Model

        }

        #endregion Managed Win32 API
    }


    #endregion Windows Platform
}
