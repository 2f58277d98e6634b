/*
 * Opens and prints PDF documents through the viewer registered for the .pdf extension. The viewer
 * path is read once from the registry; HasViewer and Viewer trigger that lookup lazily. The viewer
 * is then either launched with command-line arguments that open a page, or started as a tracked
 * process and driven by DDE execute commands sent through DdeMessage. All state is static, so the
 * lookup result and the started process are shared by every call. DocOpen starts the viewer before
 * sending anything, while GoToPage and FilePrintSilent send nothing when no matching viewer window
 * is found.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BelmeVan.Documents
{
    public class PDF
    {
        #region ImportedMethods
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int FindWindow(String lpClassName, String lpWindowName);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern int DdeInitialize(out UInt32 pidInst, IntPtr pfnCallback, IntPtr afCmd, IntPtr ulRes);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        internal static extern int DdeUninitialize(UInt32 pidInst);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr DdeConnect(UInt32 idInst, IntPtr hszService, IntPtr hszTopic, IntPtr pCC);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr DdeDisconnect(IntPtr hConv);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr DdeCreateStringHandle(UInt32 idInst, string psz, Int32 iCodePage);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        internal static extern IntPtr DdeFreeStringHandle(UInt32 idInst, IntPtr hsz);
        [DllImport("user32")]
        internal static extern int DdeClientTransaction(ref Byte pData, Int32 cbData, IntPtr hConv, Int32 hszItem, Int32 wFmt, Int32 wType, Int32 dwTimeout, IntPtr pdwResult);
        #endregion
        #region Constants
        const Int32 XCLASS_FLAGS = 0x4000;
        /// <summary>
        /// XCLASS_FLAGS combined with 0x0010; the DDEML transaction type for an execute command.
        /// </summary>
        const Int32 XTYP_EXECUTE = 0x4010;
        #endregion

        #region Variables  
        /// <summary>
        /// Set after the first lookup whatever its outcome, so a missing viewer is never looked up
        /// again in this process.
        /// </summary>
        static bool _checked = false;
        static string _viewer = string.Empty;

        private static Process _viewerProcess;

        private delegate IntPtr DdeCallback(UInt32 uType, UInt32 uFmt, IntPtr hConv, IntPtr hsz1, IntPtr hsz2, IntPtr hData, IntPtr dwData1, IntPtr dwData2);
        /// <summary>
        /// Holding the delegate in a static field keeps it reachable while native DDEML holds its
        /// function pointer.
        /// </summary>
        private static readonly DdeCallback _ddeCallback = DdeCallbackProc;
        /// <summary>
        /// Returns zero for every transaction, since this client only sends execute commands.
        /// </summary>
        private static IntPtr DdeCallbackProc(UInt32 uType, UInt32 uFmt, IntPtr hConv, IntPtr hsz1, IntPtr hsz2, IntPtr hData, IntPtr dwData1, IntPtr dwData2)
        {
            return IntPtr.Zero;
        }
        #endregion

        #region Properties
        public static bool HasViewer
        {
            get
            {
                if (!_checked)
                {
                    GetDefaultViewer();
                }
                // An empty string means the lookup found no viewer.
                return (_viewer != string.Empty);
            }
        }
        public static string Viewer
        {
            get
            {
                if (!_checked)
                {
                    GetDefaultViewer();
                }
                return _viewer;
            }
        }
        #endregion

        #region PublicMethods
        public static Process Open(ProcessStartInfo psi)
        {
            return Process.Start(psi);
        }

        public static Process Open(string document)
        {
            return Open(new ProcessStartInfo(document));
        }

        public static Process Open(string document, Int32 page)
        {
            if (HasViewer)
            {
                // e.g. page 3 and "a.pdf" give /A "page=3=OpenActions" "a.pdf"; the page is passed
                // as given here, whereas GoToPage subtracts one.
                return Open(new ProcessStartInfo(Viewer, String.Format("/A \"page={0}=OpenActions\" \"{1}\"", page, document)));
            }
            else
            {
                // Without a known viewer, the document path itself is started.
                return Open(document);
            }
        }

        #region "DDE Method & Properties"
        private static void GetDefaultViewer()
        {
            // The default value of .pdf names a class key, whose shell\open\command default value
            // holds the launch command.
            RegistryKey key = Registry.ClassesRoot.OpenSubKey(".pdf");
            if (key != null)
            {
                string val = (string)key.GetValue("");
                key = Registry.ClassesRoot.OpenSubKey(String.Format(@"{0}\shell\open\command", val));
                if (key != null)
                {
                    string command = (string)key.GetValue("");

                    //Viewer command line may have parameters taking account the file that to be straight opened up
                    //e.g., "C:\Progfra~1\Adobe\Reader 9.0\Reader\AcroRd32.exe" "%1"
                    if (command.StartsWith("\""))
                    {
                        //Extract the viewer command excluding parameters
                        _viewer = command.Substring(1, command.IndexOf('\"', 1) - 1);
                    }
                    else
                    {
                        // An unquoted command is kept whole, including any arguments it carries.
                        _viewer = command;
                    }
                }
            }
            _checked = true;
        }

        private static void StartViewer()
        {
            //Start the viewer
            _viewerProcess = Process.Start(_viewer);
            // Waits until the viewer is idle for input, so its window can exist before DDE
            // messages are sent.
            _viewerProcess.WaitForInputIdle();
        }

        public static void DocOpen(string document)
        {
            if (!HasViewer)
            {
                return;
            }

            //The viewer is executed if it hasn't yet
            if ((_viewerProcess == null) || _viewerProcess.HasExited)
            {
                StartViewer();
            }

            //Send a message to the viewer and open the document
            DdeMessage(string.Format("[DocOpen(\"{0}\")]", document));
        }

        public static void DocOpen(string document, Int32 page)
        {
            // If there is no viewer, DocOpen returns silently, but GoToPage still runs and
            // DdeMessage then finds no window.
            DocOpen(document);
            GoToPage(document, page);
        }

        public static void GoToPage(string document, Int32 page)
        {
            // e.g. page 1 sends DocGoTo with 0.
            DdeMessage(string.Format("[DocGoTo(\"{0}\",{1})]", document, page - 1));
        }

        public static void FilePrintSilent(string document)
        {
            // Does not start a viewer, so printing needs a viewer window that is already open.
            if (File.Exists(document))
            {
                DdeMessage(string.Format("[FilePrintSilent(\"{0}\")]", document));
            }
        }

        private static void DdeMessage(string message)
        {
            // Code page identifier for Windows ANSI, used for the DDE string handles.
            const Int32 CP_WINANSI = 1004;
            bool isAcroView = true;

            //find the window & decide whether the viewer is Reader or Acrobat
            Int32 hwnd = FindWindow("AdobeAcrobat", null); //AcroView ClassName for 7.0 or newer
            // FindWindow returns 0 when no window of that class exists.
            if (hwnd <= 0)
            {
                hwnd = FindWindow("AcrobatSDIWindow", null); //AcroView ClassName for 6.0 or older
                isAcroView = false;
            }

            if (hwnd <= 0)
            {
                return;
            }

            try
            {
                UInt32 idInst;
                // A static callback delegate is passed in the callback argument slot.
                DdeInitialize(out idInst, Marshal.GetFunctionPointerForDelegate(_ddeCallback), IntPtr.Zero, IntPtr.Zero);
                // Used unless the tracked process is version 10 or newer; e.g. the first window
                // class found with major version 11 gives "AcroViewR11".
                string service = "acroview"; //just in case
                if ((_viewerProcess != null) && (!_viewerProcess.HasExited) &&
                    (_viewerProcess.MainModule.FileVersionInfo.FileMajorPart >= 10))
                {
                    service = String.Format($@"AcroView{(isAcroView ? "R" : "A")}{_viewerProcess.MainModule.FileVersionInfo.FileMajorPart}");
                }
                IntPtr hszService = DdeCreateStringHandle(idInst, service, CP_WINANSI);
                IntPtr hszTopic = DdeCreateStringHandle(idInst, "control", CP_WINANSI);
                // The conversation uses topic "control"; a zero handle means no server answered,
                // and only cleanup follows.
                IntPtr hConv = DdeConnect(idInst, hszService, hszTopic, IntPtr.Zero);
                if (hConv != IntPtr.Zero)
                {
                    // ASCII encoding yields one byte per character, so the buffer size matches;
                    // non-ASCII characters become '?'.
                    Byte[] byteCommand = new Byte[message.Length];
                    Encoding.ASCII.GetBytes(message, 0, message.Length, byteCommand, 0);
                    // Sends an execute transaction with format 0 and a 3700 ms timeout, and
                    // ignores the result.
                    DdeClientTransaction(ref byteCommand[0], message.Length, hConv, 0, 0, XTYP_EXECUTE, 3700, IntPtr.Zero);
                    DdeDisconnect(hConv);
                }
                // String handles and the instance are released whether or not the connection
                // succeeded.
                DdeFreeStringHandle(idInst, hszTopic);
                DdeFreeStringHandle(idInst, hszService);
                DdeUninitialize(idInst);
            }
            catch (AccessViolationException e)
            {
                // Only access violations are caught here; other exceptions reach the caller.
                Console.WriteLine(e.Message);
            }
        }
        #endregion
        #endregion
    }
}
