/*
 * Checks a file's Authenticode signature through WinVerifyTrust. VerifyFile copies a FileInfo
 * holding the path into unmanaged memory, points a TrustData at that block and passes both, with
 * the policy GUID, to the native call. The block is freed whatever the outcome. Both layouts
 * mirror the native structures field for field, so their field order must not change.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixdalin.Ddm.Framework.Common
{
    /// <summary>
    /// The Authenticode check of Windows (WinVerifyTrust), behind CommonMethods.FileDigitallySigned.
    /// </summary>
    internal static class WinTrust
    {
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Verifies the file's embedded signature and its whole certificate chain.
        /// </summary>
        /// <returns>0 when the file is signed and trusted, else the Windows error</returns>
        internal static int VerifyFile(string filePath, bool showUi)
        {
            // Size is the marshalled size, which the native side reads to know the structure's
            // layout.
            var fileInfo = new FileInfo { Size = Marshal.SizeOf(typeof(FileInfo)), FilePath = filePath };
            // TrustData holds only a pointer to the file info, so the file info needs its own
            // unmanaged block of exactly that size.
            IntPtr fileInfoPointer = Marshal.AllocHGlobal(fileInfo.Size);
            try
            {
                // False because the new block holds no earlier structure whose contents could be
                // freed.
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                var data = new TrustData
                {
                    Size = Marshal.SizeOf(typeof(TrustData)),
                    UiChoice = showUi ? 1 : 2, // WTD_UI_ALL : WTD_UI_NONE
                    RevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                    UnionChoice = 1, // WTD_CHOICE_FILE
                    File = fileInfoPointer,
                    StateAction = 0, // WTD_STATEACTION_IGNORE
                };
                return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, data);
            }
            finally
            {
                // Runs on return and on exceptions alike, so the block never outlives the call.
                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }

        /// <summary>
        /// LPStruct passes the Guid by pointer, and TrustData, being a class, is also passed by
        /// reference.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, TrustData data);

        /// <summary>
        /// WINTRUST_FILE_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfo
        {
            public int Size;
            public string FilePath;
            /// <summary>
            /// The handle and subject stay zero, so Windows opens the file by its path.
            /// </summary>
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// WINTRUST_DATA.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class TrustData
        {
            public int Size;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public int UiChoice;
            public int RevocationChecks;
            public int UnionChoice;
            public IntPtr File;
            public int StateAction;
            /// <summary>
            /// Stays zero, since the ignore state action keeps no state between calls.
            /// </summary>
            public IntPtr StateData;
            public string UrlReference;
            public int ProviderFlags;
            public int UiContext;
            public IntPtr SignatureSettings;
        }
    }
}
