/*
 * Starts programs from a session-0 service on the desktop of the user at the console, and reaches
 * that user's registry. OpenSessionProcessToken finds the named process in the active console
 * session and opens its token. LaunchApplication duplicates that token as a primary token, builds
 * the matching environment block and calls CreateProcessAsUser, filling the caller's
 * ProcessInformation. The caller then passes it to WaitForExit, which waits for the program and
 * closes its handles. AccessCurrentUserRegistry uses the same token lookup only to learn the
 * user's SID. SwShow is shared static state, so setting it changes the window mode of every later
 * launch.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Ixdalin.Ddm.Logger;
using Microsoft.Win32;

namespace Ixdalin.Ddm.Installer
{
    /// <summary>
    /// Starts programs from the service (session 0) in the session of the user at the console,
    /// with the token of a process running there, and reaches that user's registry.
    /// </summary>
    public static class ServiceLauncher
    {
        /// <summary>
        /// Win32 values for the P/Invoke calls below: token access rights, the impersonation level
        /// and token type for DuplicateTokenEx, and the creation flags for CreateProcessAsUser.
        /// </summary>
        private const uint TokenDuplicate = 0x0002;
        private const uint TokenQuery = 0x0008;
        private const uint MaximumAllowed = 0x02000000;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const int StartfUseShowWindow = 0x00000001;
        private const uint NormalPriorityClass = 0x00000020;
        private const uint CreateNewConsole = 0x00000010;
        private const uint CreateUnicodeEnvironment = 0x00000400;
        /// <summary>
        /// Passed to WaitForSingleObject as "no timeout", so WaitForExit blocks for as long as the
        /// started program runs.
        /// </summary>
        private const uint Infinite = 0xFFFFFFFF;

        /// <summary>
        /// How the started program's window is shown (STARTUPINFO.wShowWindow): 5 shows it, 0 hides it.
        /// </summary>
        public static int SwShow = 5;

        /// <summary>
        /// The started process and its main thread (PROCESS_INFORMATION).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ProcessInformation
        {
            /// <summary>
            /// Both handles are open after a successful start; WaitForExit closes them, otherwise
            /// the caller must.
            /// </summary>
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Starts the command line in the console user's session with the token of the named
        /// process there: "explorer" runs it as the user, "winlogon" as SYSTEM on the user's desktop.
        /// </summary>
        /// <param name="commandLine">The program and its arguments</param>
        /// <param name="processName">The process whose token is used</param>
        /// <param name="processInformation">The started process; the caller closes its handles</param>
        /// <returns>Whether the process was started</returns>
        public static bool LaunchApplication(string commandLine, string processName, ref ProcessInformation processInformation)
        {
            LogManager.GetInstance().WriteLog(string.Format(">> LaunchApplication - {0} as {1}", commandLine, processName), LogLevelStates.Trace);
            // Start as zero so the finally block, which runs on every return, has a defined value
            // for handles that were never opened.
            IntPtr processToken = IntPtr.Zero;
            IntPtr userToken = IntPtr.Zero;
            IntPtr environment = IntPtr.Zero;
            try
            {
                // Duplicate access is enough, because this token is only copied and never used
                // directly.
                if (!OpenSessionProcessToken(processName, TokenDuplicate, out processToken))
                {
                    return false;
                }

                var securityAttributes = new SecurityAttributes();
                // The length must be the marshalled size; the same struct also serves as the
                // process and thread attributes below.
                securityAttributes.Length = Marshal.SizeOf(securityAttributes);
                // CreateProcessAsUser needs a primary token, so the opened token is duplicated as
                // TokenPrimary.
                if (!DuplicateTokenEx(processToken, MaximumAllowed, ref securityAttributes, SecurityImpersonation, TokenPrimary, out userToken))
                {
                    LogManager.GetInstance().WriteLog("DuplicateTokenEx failed - " + Marshal.GetLastWin32Error(), LogLevelStates.Error);
                    return false;
                }

                // The environment comes from the user's token, so the program gets that user's
                // variables; the block is Unicode, which is why CreateUnicodeEnvironment is passed
                // below.
                CreateEnvironmentBlock(out environment, userToken, false);
                var startupInfo = new StartupInfo();
                startupInfo.cb = Marshal.SizeOf(startupInfo);
                // Names the interactive window station and desktop, so the window appears to the
                // console user.
                startupInfo.lpDesktop = @"winsta0\default";
                // Without this flag wShowWindow is ignored; with SwShow at 5 the window shows, at
                // 0 it stays hidden.
                startupInfo.dwFlags = StartfUseShowWindow;
                startupInfo.wShowWindow = (short)SwShow;
                bool started = CreateProcessAsUser(userToken, null, commandLine, ref securityAttributes, ref securityAttributes, false,
                    NormalPriorityClass | CreateNewConsole | CreateUnicodeEnvironment, environment, null, ref startupInfo, out processInformation);
                // The Win32 error is read only on failure, before any other call can overwrite it.
                LogManager.GetInstance().WriteLog(string.Format("<< LaunchApplication - started? {0} ({1})", started, started ? 0 : Marshal.GetLastWin32Error()), LogLevelStates.Trace);
                return started;
            }
            finally
            {
                // Only a block that was actually created is destroyed.
                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }

                CloseHandle(userToken);
                CloseHandle(processToken);
            }
        }

        /// <summary>
        /// Reads or deletes a value of the console user's HKEY_CURRENT_USER, reached through
        /// HKEY_USERS and the SID of the user's explorer process.
        /// </summary>
        /// <param name="subKey">The key below HKEY_CURRENT_USER</param>
        /// <param name="valueName">The value</param>
        /// <param name="read">True reads the value; false deletes it</param>
        /// <returns>The value when read; null when it is missing or deleted</returns>
        public static string AccessCurrentUserRegistry(string subKey, string valueName, bool read)
        {
            IntPtr token;
            // Query access is enough here, because the token is only read for its user's SID.
            if (!OpenSessionProcessToken("explorer", TokenQuery, out token))
            {
                return null;
            }

            string sid;
            try
            {
                using (var identity = new WindowsIdentity(token))
                {
                    // The SID is copied out before the finally block closes the token the identity
                    // was built from.
                    sid = identity.User.Value;
                }
            }
            finally
            {
                CloseHandle(token);
            }

            // Opened writable only for a delete (read is false); the path is the SID followed by a
            // backslash and the subkey.
            using (RegistryKey key = Registry.Users.OpenSubKey(sid + @"\" + subKey, !read))
            {
                if (key == null)
                {
                    return null;
                }

                if (read)
                {
                    // Yields null both for a missing value and for a value that is not a string,
                    // such as a DWORD.
                    return key.GetValue(valueName) as string;
                }

                // Passing false means a missing value raises no exception.
                key.DeleteValue(valueName, false);
                LogManager.GetInstance().WriteLog(string.Format("Deleted {0} of {1}", valueName, subKey), LogLevelStates.Debug);
                return null;
            }
        }

        /// <summary>
        /// Waits until the started process ends and closes its handles.
        /// </summary>
        /// <returns>The process's exit code</returns>
        internal static int WaitForExit(ProcessInformation processInformation)
        {
            uint exitCode;
            // Blocks the calling thread until the process ends.
            WaitForSingleObject(processInformation.hProcess, Infinite);
            GetExitCodeProcess(processInformation.hProcess, out exitCode);
            CloseHandle(processInformation.hThread);
            CloseHandle(processInformation.hProcess);
            // The unsigned exit code is cast to int, so 0xFFFFFFFF becomes -1; callers such as
            // BaseInstaller.Install count only 0 as success.
            return (int)exitCode;
        }

        private static bool OpenSessionProcessToken(string processName, uint access, out IntPtr token)
        {
            token = IntPtr.Zero;
            // The console session is the user's, not the service's session 0; processes of the
            // same name in other sessions are skipped, and the first match in this one is used.
            uint sessionId = WTSGetActiveConsoleSessionId();
            Process process = Process.GetProcessesByName(processName).FirstOrDefault(item => item.SessionId == sessionId);
            // A missing process and a refused token give the same log line and the same false
            // result.
            if (process == null || !OpenProcessToken(process.Handle, access, out token))
            {
                LogManager.GetInstance().WriteLog(string.Format("No token of {0} in session {1}", processName, sessionId), LogLevelStates.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The field order and sizes must match the native SECURITY_ATTRIBUTES, since the struct is
        /// passed by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes
        {
            public int Length;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// Unicode makes the string fields marshal as wide strings, matching the Unicode
        /// CreateProcessAsUser below; the fields must keep the native STARTUPINFO order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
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

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, ref SecurityAttributes tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, ref SecurityAttributes processAttributes, ref SecurityAttributes threadAttributes,
            bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
