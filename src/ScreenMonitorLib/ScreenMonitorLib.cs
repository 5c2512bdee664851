/*
 * Declares Win32 interop types: token impersonation levels, token kinds, and the
 * PROCESS_INFORMATION and SECURITY_ATTRIBUTES structs. Enum values match the native constants, and
 * the structs use sequential layout so their fields marshal in native order.
 */
namespace ScreenMonitorLib
{
    using System;
    using System.Runtime.InteropServices;

    public enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous = 0,
        SecurityIdentification = 1,
        SecurityImpersonation = 2,
        SecurityDelegation = 3,
    }

    public enum TOKEN_TYPE
    {
        TokenPrimary = 1,
        TokenImpersonation = 2,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessID;
        public int dwThreadID;
    };

    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_ATTRIBUTES
    {
        /// <summary>
        /// As in Win32 SECURITY_ATTRIBUTES, the first field holds the structure's size in bytes.
        /// </summary>
        public int Length;
        public IntPtr lpSecurityDescriptor;
        /// <summary>
        /// A bool field marshals by default as a 4-byte Win32 BOOL, which matches the native field.
        /// </summary>
        public bool bInheritHandle;
    }
}
