/*
 * Declares the Win32 calls a restart needs. Windows allows InitiateSystemShutdownEx only after
 * SeShutdownPrivilege is enabled in the caller's token. That takes OpenProcessToken, then
 * LookupPrivilegeValue for the LUID, then AdjustTokenPrivileges, with CloseHandle for the token.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Win32 declarations for restarting the PC; SystemRestart imports them with "using static".
/// </summary>
public static class NativeWin32
{
	public const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
	public const uint TOKEN_QUERY = 0x0008;
	public const uint SE_PRIVILEGE_ENABLED = 0x00000002;
	public const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

	public enum ShutdownReason : uint
	{
		SHTDN_REASON_MINOR_MAINTENANCE = 0x00000001
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct LUID
	{
		public uint LowPart;
		public int HighPart;
	}

	/// <summary>
	/// Pack = 4 matches the native layout: a 12-byte entry whose LUID is not aligned to 8.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct LUID_AND_ATTRIBUTES
	{
		public LUID Luid;
		public uint Attributes;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct TOKEN_PRIVILEGES
	{
		public uint PrivilegeCount;
		/// <summary>
		/// The native array is declared with one element, so exactly one entry is marshalled inline
		/// and PrivilegeCount should be 1.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
		public LUID_AND_ATTRIBUTES[] Privileges;
	}

	[DllImport("advapi32.dll", SetLastError = true)]
	public static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	public static extern bool LookupPrivilegeValue(string systemName, string name, ref LUID luid);

	/// <summary>
	/// This returns true even when the privilege was not granted; Marshal.GetLastWin32Error then
	/// reports ERROR_NOT_ALL_ASSIGNED.
	/// </summary>
	[DllImport("advapi32.dll", SetLastError = true)]
	public static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	public static extern bool InitiateSystemShutdownEx(string machineName, string message, uint timeout, bool forceAppsClosed, bool rebootAfterShutdown, ShutdownReason reason);

	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern bool CloseHandle(IntPtr handle);
}
