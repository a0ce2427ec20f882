/*
 * Provides shared helpers. It appends timestamped lines to two log files in the program's folder,
 * one writer at a time. It flattens an exception chain into one message. It checks a file's
 * Authenticode signature through WinVerifyTrust. The logging and message helpers swallow their own
 * failures, so callers can use them inside catch blocks without raising new exceptions.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GarmeRo.Utils
{
    public static class Util
    {
        public static string domainName;
        private static readonly object logLock = new object();
        /// <summary>
        /// WINTRUST_ACTION_GENERIC_VERIFY_V2: verifies a file's Authenticode signature and its chain.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const int WTD_UI_NONE = 2;
        private const int WTD_REVOKE_NONE = 0;
        private const int WTD_CHOICE_FILE = 1;

        public static void LogPrint(string message)
        {
            AppendLog("GarmeRo.log", message);
        }

        public static void UploadLogPrint(string message)
        {
            AppendLog("GarmeRoUpload.log", message);
        }

        // The worker, the UI and the download's threads all log, so the writes are serialized.
        // A failed write is dropped: logging never throws.
        private static void AppendLog(string fileName, string message)
        {
            try
            {
                lock (logLock)
                {
                    // The path relies on agentInstallDir ending in a separator. Each entry is a
                    // millisecond timestamp, a space, the message and a newline.
                    File.AppendAllText(RemoteInstall.agentInstallDir + fileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Walks from the outer exception through each InnerException and joins the messages with
        /// "; ". An outer "outer" wrapping "inner" gives "outer; inner", and a null exception gives
        /// "".
        /// </summary>
        public static string GetAllErrorMsg(Exception ex)
        {
            string message = "";
            try
            {
                for (Exception current = ex; current != null; current = current.InnerException)
                {
                    message += (message.Length > 0 ? "; " : "") + current.Message;
                }
            }
            catch (Exception e)
            {
                LogPrint("GetAllErrorMsg::" + e.ToString());
            }
            return message;
        }

        /// <summary>
        /// Returns true only when WinVerifyTrust returns zero. A nonzero code is logged in hex, and
        /// any exception gives false. No UI is shown and revocation is not checked.
        /// </summary>
        public static bool IsSignatureVerified(string path)
        {
            IntPtr fileInfoPtr = IntPtr.Zero;
            try
            {
                WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO();
                // cbStruct tells the API the structure's size; SizeOf measures the marshalled
                // layout, not the managed one.
                fileInfo.cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
                fileInfo.pcwszFilePath = path;
                fileInfoPtr = Marshal.AllocHGlobal(fileInfo.cbStruct);
                // StructureToPtr also allocates a native copy of the path string, which the block
                // then points to.
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                WINTRUST_DATA data = new WINTRUST_DATA();
                data.cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = WTD_UI_NONE;
                data.fdwRevocationChecks = WTD_REVOKE_NONE;
                data.dwUnionChoice = WTD_CHOICE_FILE;
                data.pFile = fileInfoPtr;

                int result = WinVerifyTrust(new IntPtr(-1), WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);
                if (result != 0)
                {
                    LogPrint("Signature of " + path + " not verified: 0x" + result.ToString("X8"));
                }
                return result == 0;
            }
            catch (Exception ex)
            {
                LogPrint("IsSignatureVerified::" + ex.ToString());
                return false;
            }
            finally
            {
                if (fileInfoPtr != IntPtr.Zero)
                {
                    // DestroyStructure frees that native path string before FreeHGlobal releases
                    // the block; skipping it would leak the string.
                    Marshal.DestroyStructure(fileInfoPtr, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeHGlobal(fileInfoPtr);
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// LPStruct passes the Guid as a pointer to it, which is the form the API takes.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true)]
        static extern int WinVerifyTrust(IntPtr hWnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);
    }
}
