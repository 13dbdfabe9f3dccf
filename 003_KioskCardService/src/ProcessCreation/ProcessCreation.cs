/*
 * Lets the service reach the user's session through the active console session's user token.
 * CreateProcessAsAdminUser turns that token into a primary token and builds the user's environment
 * block from it. It then starts the program on the interactive desktop, and its finally block
 * releases every handle and block it opened. Impersonate instead keeps the token between calls,
 * which must come in order: GetKioskUserToken, then ImpersonateUser, then RevertToSelf, which
 * closes the token. Each failing step is logged with its Win32 error code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using KioskCardService;

namespace ProcessCreation
{
	/// <summary>
	/// Win32 declarations for acting in the active console user's session from the service, which
	/// runs as SYSTEM.
	/// </summary>
	public class NativeWin32
	{
		/// <summary>
		/// CreateProcessAsUser fills this in; the hProcess and hThread handles are not closed here,
		/// so whoever receives them owns them.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct PROCESS_INFORMATION
		{
			public IntPtr hProcess;
			public IntPtr hThread;
			public int dwProcessId;
			public int dwThreadId;
		}

		/// <summary>
		/// CharSet.Unicode marshals the strings as UTF-16, matching the wide entry point
		/// CreateProcessAsUser binds to.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct STARTUPINFO
		{
			public int cb;
			public string lpReserved;
			public string lpDesktop;
			public string lpTitle;
			public int dwX;
			public int dwY;
			public int dwXSize;
			public int dwYSize;
			public int dwXCountChars;
			public int dwYCountChars;
			public int dwFillAttribute;
			public int dwFlags;
			public short wShowWindow;
			public short cbReserved2;
			public IntPtr lpReserved2;
			public IntPtr hStdInput;
			public IntPtr hStdOutput;
			public IntPtr hStdError;
		}

		public const uint MAXIMUM_ALLOWED = 0x02000000;
		public const int SecurityImpersonation = 2;
		public const int TokenPrimary = 1;
		public const uint NORMAL_PRIORITY_CLASS = 0x00000020;
		public const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

		/// <summary>
		/// This returns 0xFFFFFFFF when no session is attached to the console; the following
		/// WTSQueryUserToken then fails.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern uint WTSGetActiveConsoleSessionId();

		[DllImport("wtsapi32.dll", SetLastError = true)]
		public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

		[DllImport("userenv.dll", SetLastError = true)]
		public static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

		[DllImport("userenv.dll", SetLastError = true)]
		public static extern bool DestroyEnvironmentBlock(IntPtr environment);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		public static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool ImpersonateLoggedOnUser(IntPtr token);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool RevertToSelf();

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr handle);
	}

	/// <summary>
	/// Starts a program on the desktop of the active console user.
	/// </summary>
	public class CreateProcess
	{
		/// <summary>
		/// Returns false when a step fails; Marshal.GetLastWin32Error then tells why.
		/// </summary>
		public static bool CreateProcessAsAdminUser(string path, out NativeWin32.PROCESS_INFORMATION processInformation)
		{
			// The out parameter must be set before any of the early returns below.
			processInformation = new NativeWin32.PROCESS_INFORMATION();
			IntPtr userToken;
			IntPtr primaryToken = IntPtr.Zero;
			IntPtr environment = IntPtr.Zero;

			// WTSQueryUserToken works only for a caller running as LocalSystem, and only while a
			// user is logged on at the console.
			if (!NativeWin32.WTSQueryUserToken(NativeWin32.WTSGetActiveConsoleSessionId(), out userToken))
			{
				return false;
			}

			// The try begins only once userToken is valid, so a failure above leaves nothing to
			// close.
			try
			{
				// Short-circuit: if duplication fails, no environment block is built; the finally
				// still frees whatever was created.
				if (!NativeWin32.DuplicateTokenEx(userToken, NativeWin32.MAXIMUM_ALLOWED, IntPtr.Zero, NativeWin32.SecurityImpersonation, NativeWin32.TokenPrimary, out primaryToken)
					|| !NativeWin32.CreateEnvironmentBlock(out environment, primaryToken, false))
				{
					return false;
				}

				NativeWin32.STARTUPINFO startupInfo = new NativeWin32.STARTUPINFO();
				// Windows requires cb to hold the structure's size.
				startupInfo.cb = Marshal.SizeOf(startupInfo);
				// Without an explicit desktop, the child would inherit the service's
				// non-interactive desktop and no window would be seen.
				startupInfo.lpDesktop = @"winsta0\default";

				// CREATE_UNICODE_ENVIRONMENT is needed because CreateEnvironmentBlock yields a
				// Unicode block. The program's own folder becomes its working directory.
				return NativeWin32.CreateProcessAsUser(primaryToken, path, null, IntPtr.Zero, IntPtr.Zero, false,
					NativeWin32.NORMAL_PRIORITY_CLASS | NativeWin32.CREATE_UNICODE_ENVIRONMENT, environment,
					Path.GetDirectoryName(path), ref startupInfo, out processInformation);
			}
			finally
			{
				// The finally runs after CreateProcessAsUser has returned, so the block is freed
				// only once the process has been created.
				if (environment != IntPtr.Zero)
				{
					NativeWin32.DestroyEnvironmentBlock(environment);
				}
				if (primaryToken != IntPtr.Zero)
				{
					NativeWin32.CloseHandle(primaryToken);
				}
				NativeWin32.CloseHandle(userToken);
			}
		}
	}

	/// <summary>
	/// Lets the service act as the kiosk user, the active console user, until RevertToSelf.
	/// </summary>
	public class Impersonate
	{
		private Log m_log;
		/// <summary>
		/// This stays zero until GetKioskUserToken succeeds; ImpersonateUser uses whatever is
		/// stored here.
		/// </summary>
		private IntPtr m_token = IntPtr.Zero;

		public Impersonate(Log log)
		{
			m_log = log;
		}

		public bool GetKioskUserToken()
		{
			return Check(NativeWin32.WTSQueryUserToken(NativeWin32.WTSGetActiveConsoleSessionId(), out m_token), "GetKioskUserToken");
		}

		public bool ImpersonateUser()
		{
			// Impersonation applies to the calling thread only, so RevertToSelf must run on that
			// same thread.
			return Check(NativeWin32.ImpersonateLoggedOnUser(m_token), "ImpersonateUser");
		}

		public bool RevertToSelf()
		{
			// The result is kept so that the token is closed and cleared even when reverting
			// fails; a later impersonation therefore needs GetKioskUserToken again.
			bool reverted = NativeWin32.RevertToSelf();

			NativeWin32.CloseHandle(m_token);
			m_token = IntPtr.Zero;

			return Check(reverted, "RevertToSelf");
		}

		/// <summary>
		/// This returns its input unchanged, so each step can return it directly, and it logs at
		/// alwaysLog only on failure.
		/// </summary>
		private bool Check(bool succeeded, string step)
		{
			if (!succeeded)
			{
				m_log.AppendString(VerboseLevel.alwaysLog, "Impersonate::" + step + "() failed: " + Marshal.GetLastWin32Error().ToString());
			}
			return succeeded;
		}
	}
}
