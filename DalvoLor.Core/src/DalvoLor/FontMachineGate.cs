/*
 * Acquires a machine-wide named semaphore with a single count, so holding a FontMachineGate means
 * no other session holds the same gate. AcquireName creates or opens the object with a descriptor
 * built for the current user. It then checks that the object is a semaphore with the expected
 * kernel name, the same security descriptor and a maximum of one, and only then takes the count
 * without waiting. From then on the gate owns the handle, and Dispose releases the count and
 * closes it. AcquireTest allows only names with the test prefix, which keeps tests off the real
 * gate name.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DalvoLor
{
    /// <summary>
    /// Machine-wide semaphore serialising font maintenance and exclusive resource use.
    /// </summary>
    internal sealed class FontMachineGate : IDisposable
    {
        private const string Name = "Global\\DalvoLor.FontManager.MachineGate.v1";
        /// <summary>
        /// Zero after Dispose; while it is nonzero, this instance holds the semaphore's single
        /// count.
        /// </summary>
        private IntPtr handle;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
            string value,
            uint revision,
            out IntPtr descriptor,
            IntPtr size);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertSecurityDescriptorToStringSecurityDescriptor(
            IntPtr descriptor,
            uint revision,
            uint information,
            out IntPtr text,
            IntPtr length);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint GetSecurityInfo(
            IntPtr handle,
            uint type,
            uint information,
            IntPtr owner,
            IntPtr group,
            IntPtr dacl,
            IntPtr sacl,
            out IntPtr descriptor);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateSemaphoreEx(
            ref SecurityAttributes attributes,
            int initial,
            int maximum,
            string name,
            uint flags,
            uint access);
        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(IntPtr handle, uint timeout);
        [DllImport("kernel32.dll")]
        private static extern bool ReleaseSemaphore(IntPtr handle, int count, IntPtr previous);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);
        [DllImport("ntdll.dll")]
        private static extern int NtQueryObject(
            IntPtr handle,
            int kind,
            IntPtr buffer,
            int size,
            out int returned);
        [DllImport("ntdll.dll")]
        private static extern int NtQuerySemaphore(
            IntPtr handle,
            int kind,
            out SemaphoreInformation information,
            int size,
            out int returned);

        /// <summary>
        /// Matches the Win32 SECURITY_ATTRIBUTES layout passed to CreateSemaphoreEx; Inherit stays
        /// zero.
        /// </summary>
        private struct SecurityAttributes
        {
            public int Length;
            public IntPtr Descriptor;
            public int Inherit;
        }

        private FontMachineGate(IntPtr handle)
        {
            this.handle = handle;
        }

        internal static FontMachineGate Acquire()
        {
            return AcquireName(Name);
        }

        /// <summary>
        /// Layout of the counted string that NtQueryObject writes at the start of its buffer;
        /// Length and Maximum are in bytes.
        /// </summary>
        private struct UnicodeString
        {
            public ushort Length;
            public ushort Maximum;
            public IntPtr Buffer;
        }

        private struct SemaphoreInformation
        {
            public int Current;
            public int Maximum;
        }

        internal static FontMachineGate AcquireTest(string name)
        {
            // Test names must share this prefix, which also supplies the Global\ prefix that
            // AcquireName strips with Substring(7).
            if (!name.StartsWith("Global\\DalvoLor.FontManager.MachineGate.Test.", StringComparison.Ordinal))
                throw new InvalidDataException("Only an isolated test gate is permitted.");
            return AcquireName(name);
        }

        private static FontMachineGate AcquireName(string name)
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                string sid = identity.User == null ? null : identity.User.Value;
                if (sid == null) throw new IOException("无法确认字体维护锁用户。");
                // SDDL with the current user's SID as owner and a protected DACL that has one
                // allow entry for that SID and one for AU; the same descriptor is later compared
                // with the live object's.
                const string descriptor = "O:{0}D:P(A;;0x00120003;;;{0})(A;;0x00100002;;;AU)";
                IntPtr security;
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                    string.Format(descriptor, sid), 1, out security, IntPtr.Zero))
                    throw new IOException("字体全局维护锁不可用。");
                IntPtr handle = IntPtr.Zero;
                bool owned = false;
                try
                {
                    var attributes = new SecurityAttributes
                    {
                        Length = Marshal.SizeOf(typeof(SecurityAttributes)),
                        Descriptor = security
                    };
                    // Open the object before acquisition, then verify its actual kind/name/ACL.
                    handle = CreateSemaphoreEx(ref attributes, 1, 1, name, 0, 0x00120003);
                    // CreateSemaphoreEx also opens an existing object of this name without
                    // applying the supplied descriptor or counts, which is why the checks below
                    // inspect the object that was actually opened.
                    if (handle == IntPtr.Zero)
                        throw new IOException("其他用户仍在使用字体资源，或字体全局锁无法确认。已停止维护。");
                    // Kind 2 must report the type Semaphore and kind 1 the full kernel name;
                    // Substring(7) drops Global\, so a gate named Global\X must read
                    // \BaseNamedObjects\X.
                    if (ObjectText(handle, 2) != "Semaphore" ||
                        ObjectText(handle, 1) != @"\BaseNamedObjects\" + name.Substring(7))
                        throw new InvalidDataException("字体全局维护锁身份不符。");
                    IntPtr existing;
                    // Reads the opened object's descriptor with the same information flags that
                    // SecurityText renders, so the two strings are comparable; a mismatch stops
                    // acquisition before the semaphore is taken.
                    if (GetSecurityInfo(handle, 6, 5, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                        IntPtr.Zero, out existing) != 0)
                        throw new InvalidDataException("字体全局维护锁权限无法核对。");
                    try
                    {
                        if (SecurityText(existing) != SecurityText(security))
                            throw new InvalidDataException("字体全局维护锁权限不符，未接管现有锁。");
                    }
                    finally { LocalFree(existing); }
                    Count(handle); // Reject another kernel object placed under the name.
                    // A zero timeout keeps the call from blocking; any result other than zero, the
                    // signalled state, means another holder has the count.
                    if (WaitForSingleObject(handle, 0) != 0)
                        throw new IOException("其他字体会话仍在使用资源，请正常退出后重试。");
                    // From here on, the finally block must give the count back if a later check
                    // fails.
                    owned = true;
                    // After a successful wait the count must have dropped from one to zero.
                    if (Count(handle) != 0) throw new InvalidDataException("字体全局维护锁状态不符。");
                    var result = new FontMachineGate(handle);
                    // Clearing the local hands ownership to the gate, so the finally block neither
                    // releases nor closes the handle.
                    handle = IntPtr.Zero;
                    return result;
                }
                finally
                {
                    // On failure the count is released if it was taken and the handle is closed;
                    // the descriptor from the SDDL conversion is freed on every path.
                    if (handle != IntPtr.Zero)
                    {
                        if (owned) ReleaseSemaphore(handle, 1, IntPtr.Zero);
                        CloseHandle(handle);
                    }
                    LocalFree(security);
                }
            }
        }

        /// <summary>
        /// Throws instead of returning when the query fails, returns a short structure or reports
        /// an out-of-range count, so each call also acts as an identity check.
        /// </summary>
        private static int Count(IntPtr handle)
        {
            // 0 is SemaphoreBasicInformation; current is [0,1], maximum is exactly 1.
            SemaphoreInformation information;
            int returned;
            if (NtQuerySemaphore(handle, 0, out information,
                    Marshal.SizeOf(typeof(SemaphoreInformation)), out returned) != 0 ||
                returned != Marshal.SizeOf(typeof(SemaphoreInformation)) ||
                information.Maximum != 1 ||
                information.Current < 0 ||
                information.Current > 1)
                throw new InvalidDataException("字体全局维护锁计数无效。");
            return information.Current;
        }

        /// <summary>
        /// Renders a descriptor as SDDL text for the comparison; the native text buffer is freed
        /// even when conversion to a string fails.
        /// </summary>
        private static string SecurityText(IntPtr descriptor)
        {
            IntPtr text;
            if (!ConvertSecurityDescriptorToStringSecurityDescriptor(
                descriptor, 1, 5, out text, IntPtr.Zero))
                throw new InvalidDataException("字体全局维护锁权限无法读取。");
            try
            {
                return Marshal.PtrToStringUni(text) ?? throw new InvalidDataException("字体维护锁权限为空。");
            }
            finally { LocalFree(text); }
        }

        private static string ObjectText(IntPtr handle, int kind)
        {
            // Uses a fixed 16384-byte buffer; the reported size and the string's pointer and
            // length are checked to lie inside it before any read.
            IntPtr buffer = Marshal.AllocHGlobal(16384);
            try
            {
                int returned;
                if (NtQueryObject(handle, kind, buffer, 16384, out returned) != 0 ||
                    returned > 16384 ||
                    returned < Marshal.SizeOf(typeof(UnicodeString)))
                    throw new InvalidDataException("字体全局维护锁名称无法核对。");
                UnicodeString value = Marshal.PtrToStructure<UnicodeString>(buffer);
                long inner = value.Buffer.ToInt64();
                long outer = buffer.ToInt64();
                // Rejects an empty or odd byte length, a capacity below the length, and a pointer
                // or end outside the buffer.
                if (value.Length == 0 || value.Length % 2 != 0 ||
                    value.Maximum < value.Length ||
                    inner < outer || inner + value.Length > outer + 16384)
                    throw new InvalidDataException("字体全局维护锁名称无效。");
                // Length is in bytes, so half of it is the character count.
                return Marshal.PtrToStringUni(value.Buffer, value.Length / 2) ?? "";
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        public void Dispose()
        {
            // Clearing the field first makes a second Dispose do nothing instead of releasing the
            // semaphore twice.
            IntPtr value = handle;
            handle = IntPtr.Zero;
            if (value != IntPtr.Zero)
            {
                ReleaseSemaphore(value, 1, IntPtr.Zero);
                CloseHandle(value);
            }
        }
    }
}
