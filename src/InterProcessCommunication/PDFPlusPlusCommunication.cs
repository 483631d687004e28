using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace EasyPDF.InterProcessCommunication
{
    /// <summary>
    /// Process-wide static state for finding the PDF++ window, probing it, and handing it files as
    /// WM_COPYDATA messages.
    /// </summary>
    public static class PDFPlusPlusCommunication
    {
        /// <summary>
        /// here is where we store the handle to PDF++
        /// </summary>
        public static IntPtr PDFPlusPlusMainWindowHandle { get; private set; } = IntPtr.Zero;
        public static IntPtr LastSendHandle { get; set; } = IntPtr.Zero;
        public static IntPtr LastReceiveHandle { get; set; } = IntPtr.Zero;

        public static string LastVersionNumber { get; set; }
        private static Stopwatch _lastpoll;

        /// <summary>
        /// WindowsAPICodePack issue workaround
        /// it just doesnt return the right handle for GetCurrentProcess()
        /// </summary>
        private static IntPtr _myhandle;

        /// <summary>
        /// A handle set explicitly takes precedence; otherwise this falls back to the current
        /// process's main window handle, which is zero while no main window exists.
        /// </summary>
        public static IntPtr MyHandle
        {
            get
            {
                if (_myhandle != IntPtr.Zero)
                {
                    return _myhandle;
                }
                return Process.GetCurrentProcess().MainWindowHandle;
            }
            set { _myhandle = value; }
        }

        public static event EventHandler OnAvailabilityUpdate;

        /// <summary>
        /// A zero handle keeps the previously received one, but the availability event is raised
        /// either way.
        /// </summary>
        public static void PingReceived(IntPtr pingHandle)
        {
            if (pingHandle != IntPtr.Zero)
            {
                LastReceiveHandle = pingHandle;
            }
            DataReceived();
        }

        public static void DataReceived()
        {
            if (OnAvailabilityUpdate != null)
            {
                // Handlers run asynchronously on the WPF dispatcher, so they execute on the UI
                // thread; the second null check covers handlers removed before the dispatcher gets
                // to it. Application.Current must exist whenever a handler is attached.
                System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() => { OnAvailabilityUpdate?.Invoke(null, null); }));
            }
        }


        public static bool IsPDFPlusPlusAvailable()
        {
            IntPtr pdfppHandle = GetHandleToPDFPlusPlus();
            return pdfppHandle != IntPtr.Zero;
        }


        /// <summary>
        /// Returns a cached handle unchecked if the last probe was under a second ago, otherwise
        /// re-probes. Zero means nothing answered.
        /// </summary>
        private static IntPtr GetHandleToPDFPlusPlus()
        {
            var pdfppHandle = IntPtr.Zero;

            // prefer a handle from a ping where we know it is still valid, otherwhise take our best guess at the main windows 
            if (LastReceiveHandle != IntPtr.Zero && LastVersionNumber != null && LastVersionNumber.Length > 2)
            {
                // The handle from a received ping is used only when a version number longer than
                // two characters is known.
                pdfppHandle = LastReceiveHandle;
            }
            else
            {
                pdfppHandle = PDFPlusPlusMainWindowHandle;
            }

            //we limit our checks to once every second
            if (_lastpoll == null || _lastpoll.ElapsedMilliseconds > 1000)
            {
                // The stopwatch restarts before probing, so slow probes still count toward the
                // one-second interval. Each probe round costs at most two 100 ms timeouts plus a
                // window lookup.
                var myHandle = MyHandle;
                if (_lastpoll != null)
                {
                    _lastpoll.Restart();
                }
                else
                {
                    _lastpoll = new Stopwatch();
                    _lastpoll.Start();
                }

                //check whether cached value still valid
                if (pdfppHandle == IntPtr.Zero || !CopyDataMessage.AreYouThereHandle(pdfppHandle, myHandle, null, 100))
                {
                    // check whether the process has an open handle
                    pdfppHandle = Helpers.HandleFromProcess("PDFPlusPlus");
                    // Fallback order: cached handle, then the PDFPlusPlus process, then a window
                    // titled "PDF++". The last candidate is not probed.
                    if (pdfppHandle == IntPtr.Zero || !CopyDataMessage.AreYouThereHandle(pdfppHandle, myHandle, null, 100))
                    {
                        pdfppHandle = Helpers.GetHandle("PDF++", "");
                    }

                    // Stored even when zero, so a failed lookup clears the main window handle.
                    // LastReceiveHandle is left as it is.
                    PDFPlusPlusMainWindowHandle = pdfppHandle;
                }
            }

            return pdfppHandle;
        }

        /// <summary>
        /// A zero handle is never a match. Known handles match without any lookup. Otherwise a
        /// lower-cased title containing "pdf+" matches, then a process name containing
        /// "pdfplusplus".
        /// </summary>
        public static bool IsPDFPlusPlusHandle(IntPtr wndHandle)
        {
            if (wndHandle == System.IntPtr.Zero) return false;
            if (wndHandle == PDFPlusPlusMainWindowHandle || wndHandle == LastReceiveHandle)
            {
                return true;
            }

            // Fast 1: Get the window title
            string wndName = Helpers.GetWindowTitle(wndHandle);
            if (!string.IsNullOrEmpty(wndName) && wndName.ToLower().Contains("pdf+"))
            {
                return true;
            }

            // Fast 2: get the process name
            var processName = Helpers.GetProcessNameByWindowHandle(wndHandle);
            if (!string.IsNullOrEmpty(processName) && processName.ToLower().Contains("pdfplusplus"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false when no PDF++ window is found. A null defaultName becomes the file name of
        /// the path, and a null reference becomes empty. The file is always sent with Identifier 0.
        /// </summary>
        public static bool SendToPDFPlusPlus(string fullpath, string defaultName = null, string reference = "", IPCFileAction fileAction = IPCFileAction.ApplicationDefault)
        {
            var handle = GetHandleToPDFPlusPlus();
            if (handle != IntPtr.Zero)
            {
                if (defaultName == null)
                    defaultName = Path.GetFileName(fullpath);
                var mainhandle = MyHandle;
                var o = new InterProcessCommunicationObject();
                o.Action = IPCAction.FilesForYou;
                o.FileAction = fileAction;
                o.SendersHandle = mainhandle;
                o.VersionNumber = Configuration.Instance.CurrentUIVersion;
                o.Reference = reference ?? "";
                o.Files.Add(new InterProcessCommunicationFileObject() { FileDescription = defaultName, FullFilePath = fullpath, Identifier = 0 });
                LastSendHandle = handle;
                // SendMessage has no timeout and blocks until the receiving window procedure
                // returns. A nonzero return from the receiver counts as success.
                return CopyDataMessage.SendMessage(handle, o) != IntPtr.Zero;
            }
            else
                return false;
        }

        /// <summary>
        /// Send a whole list of files to PDF++. Both collections (paths and displaynames) are expected to have matching indexes.
        /// If defaultNames is not given (AKA null) the actual file names will be used.
        /// Returns false if PDF++ is not available or if the collections don't match etc.
        /// </summary>
        public static bool SendToPDFPlusPlus(List<string> fullpaths, List<string> defaultNames = null, string reference = "", IPCFileAction fileAction = IPCFileAction.ApplicationDefault)
        {
            // Rejects a null or empty path list, and a names list whose count differs from the
            // path count. An empty names list is allowed only when the path list is empty too, so
            // it is rejected as well.
            if (fullpaths == null || fullpaths.Count == 0 || (defaultNames != null && defaultNames.Count != fullpaths.Count))
                return false; // we check that nonsense doesn't get sent
            if (defaultNames == null)
            {
                defaultNames = new List<string>();
                for (int i = 0; i < fullpaths.Count; i++)
                {
                    defaultNames.Add(Path.GetFileName(fullpaths[i]));
                }
            }

            var pdfppHandle = GetHandleToPDFPlusPlus();
            if (pdfppHandle != IntPtr.Zero)
            {
                var mainhandle = MyHandle;
                var o = new InterProcessCommunicationObject();
                o.Action = IPCAction.FilesForYou;
                o.FileAction = fileAction;
                o.SendersHandle = mainhandle;
                o.VersionNumber = Configuration.Instance.CurrentUIVersion;
                o.Reference = reference ?? "";
                // defaultNames has as many entries as fullpaths at this point, so both index the
                // same file.
                for (int i = 0; i < defaultNames.Count; i++)
                {
                    o.Files.Add(new InterProcessCommunicationFileObject() { FileDescription = defaultNames[i], FullFilePath = fullpaths[i], Identifier = 0 });
                }
                return CopyDataMessage.SendMessage(pdfppHandle, o) != IntPtr.Zero;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns true if the message was sent. Be aware that sending messages to PDF++ is allowed in preparation of a certain
        /// PDF++ version - so Esterday the version might not have known about the PingPDFPlusPlus method - but a PDF++ version now
        /// is ready to respond to it. 
        /// To check whether the other process has understood or even received the message, set handling CopyDataMessages or parsing
        /// CopyDataMessages at the source and send an IPCAction.Ping message back to your sender (and send IPCAction.AreYouThere requests)
        /// to properly handle establishing a connection - otherwise the false positive could be an unreceived message in the past.
        /// </summary>
        public static bool PingPDFPlusPlus(string senderName)
        {
            // A null senderName is sent as "EasyPDF.dll" in Reference.
            var hello = new InterProcessCommunicationObject() { SendersHandle = MyHandle, Reference = senderName ?? "EasyPDF.dll", Action = IPCAction.Ping };
            var ptr = GetHandleToPDFPlusPlus();
            // Success means the receiver returned nonzero within 1000 ms. A receiver that handles
            // the ping but returns 0 counts as unreachable.
            var success = CopyDataMessage.SendMessageTimeout(ptr, hello, 1000);
            return success != IntPtr.Zero;
        }
    }

    public class CopyDataMessage
    {
        public const int WmCopydata = 0x004A;
        /// <summary>
        /// Every message sent here carries this value in DwData, and TryParse rejects messages
        /// without it.
        /// </summary>
        public const short WmPdfPlusPlus = 7; // a unique ID we can filter for

        /// <summary>
        /// Enigmatically this should always have the DwData value defined with WmPdfPlusPlus = 7 - whatever is returned will include
        /// this value
        /// </summary>
        public static CopyDataStruct Data = new CopyDataStruct();

        /// <summary>
        /// The caller must release the block with IntPtrFree.
        /// </summary>
        internal static IntPtr IntPtrAlloc<T>(T param)
        {
            var retVal = Marshal.AllocHGlobal(Marshal.SizeOf(param));
            Marshal.StructureToPtr(param, retVal, false);
            return retVal;
        }

        /// <summary>
        /// Freeing a zero pointer throws, so a second free of the same variable throws instead of
        /// releasing memory twice. The caller's variable is zeroed.
        /// </summary>
        internal static void IntPtrFree(ref IntPtr preAllocated)
        {
            if (IntPtr.Zero == preAllocated)
                throw new NullReferenceException("CopyDataMessage.IntPtrFree");
            Marshal.FreeHGlobal(preAllocated);
            preAllocated = IntPtr.Zero;
        }

        /// <summary>
        /// Sends a message through WndProc.
        /// Returns IntPtr.Zero if there is an error - try GetLastError
        /// </summary>
        public static IntPtr SendMessage(IntPtr handle, InterProcessCommunicationObject commObject)
        {
            var serialized = commObject.GetSerializedAndBase64();
            // The base64 string is decoded back to raw serialized bytes. If serialization returned
            // null, this throws ArgumentNullException.
            var serializedBytes = Convert.FromBase64String(serialized);
            var pData = Marshal.AllocHGlobal(serializedBytes.Length);
            Marshal.Copy(serializedBytes, 0, pData, serializedBytes.Length);
            // CopyDataStruct is a struct, so this is a copy. Setting its fields leaves the shared
            // static Data unchanged.
            CopyDataStruct cds = Data;
            cds.DwData = (IntPtr)WmPdfPlusPlus; // some identifier value
            cds.LpData = pData;
            cds.CbData = serializedBytes.Length;
            // WM_COPYDATA needs lParam to point to a COPYDATASTRUCT. Both blocks must stay
            // allocated until the send returns, which is why they are freed only afterwards.
            var allocd = IntPtrAlloc(cds);
            const uint wParam = 0;
            var sendresult = NativeMethods.SendMessage(handle, WmCopydata, (UIntPtr)wParam, allocd);
            IntPtrFree(ref allocd);
            Marshal.FreeHGlobal(pData);
            return sendresult;
        }

        /// <summary>
        /// Sends a message through WndProc with timeout and returns the result of the message processing.
        /// </summary>
        public static IntPtr SendMessageTimeout(IntPtr handle, InterProcessCommunicationObject commObject, uint timeout = 1000)
        {
            var serialized = commObject.GetSerializedAndBase64();
            var serializedBytes = Convert.FromBase64String(serialized);
            var pData = Marshal.AllocHGlobal(serializedBytes.Length);
            Marshal.Copy(serializedBytes, 0, pData, serializedBytes.Length);
            CopyDataStruct cds = Data;
            cds.DwData = (IntPtr)WmPdfPlusPlus; // some identifier value
            cds.LpData = pData;
            cds.CbData = serializedBytes.Length;
            var allocd = IntPtrAlloc(cds);
            // SMTO_ABORTIFHUNG stops waiting early when the receiver is hung. This returns the
            // receiver's reply, and callers treat zero as no answer.
            var sendresult = NativeMethods.SendMessageTimeout(handle, WmCopydata, IntPtr.Zero, allocd, NativeMethods.SendMessageTimeoutFlags.SMTO_ABORTIFHUNG, timeout, out var messageResult);
            IntPtrFree(ref allocd);
            IntPtrFree(ref pData);  // Yes, it is necessary as AllocHGlobal has no garbage collection
            return messageResult;
        }

        /// <summary>
        /// The receiver counts as present only if it returns nonzero within the timeout, which
        /// defaults to 100 ms.
        /// </summary>
        public static bool AreYouThereHandle(IntPtr handleToAsk, IntPtr sendersHandle, string versionnumber = null, uint timeout = 100)
        {
            var m = new InterProcessCommunicationObject() { SendersHandle = sendersHandle, VersionNumber = versionnumber, Reference = "PDF++", Action = IPCAction.AreYouThere };
            return SendMessageTimeout(handleToAsk, m, timeout) != IntPtr.Zero;
        }

        /// <summary>
        /// Sends a zero sender handle.
        /// </summary>
        public static bool AreYouThereHandle(IntPtr handleToAsk, string versionnumber = null, uint timeout = 100)
        {
            return AreYouThereHandle(handleToAsk, IntPtr.Zero, versionnumber, timeout);
        }

        public static bool PingHandle(IntPtr handleToPing, IntPtr sendersHandle, string versionnumber = null, uint timeout = 100)
        {
            var m = new InterProcessCommunicationObject() { SendersHandle = sendersHandle, VersionNumber = versionnumber, Reference = "PDF++", Action = IPCAction.Ping };
            return SendMessageTimeout(handleToPing, m, timeout) != IntPtr.Zero;
        }

        public static bool PingHandle(IntPtr handleToPing, string versionnumber = null, uint timeout = 100)
        {
            return PingHandle(handleToPing, IntPtr.Zero, versionnumber, timeout);
        }

        /// <summary>
        /// lParam must point to a COPYDATASTRUCT. Its data is valid only while the WM_COPYDATA
        /// message is being handled.
        /// </summary>
        public static CopyDataStruct LParamToCopyDataStruct(IntPtr lParam)
        {
            return (CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(CopyDataStruct));
        }

        /// <summary>
        /// The field order and sizes mirror the Win32 COPYDATASTRUCT (pointer-sized dwData, 32-bit
        /// cbData, pointer lpData). Reordering the fields breaks marshaling.
        /// </summary>
        public struct CopyDataStruct : IDisposable
        {
            public IntPtr DwData;
            public int CbData;
            public IntPtr LpData;

            /// <summary>
            /// dispose this class whenever you're done with it to free the string pointer!
            /// </summary>
            public void Dispose()
            {
                if (LpData != IntPtr.Zero)
                {
                    NativeMethods.LocalFree(LpData); // free the LpData
                    LpData = IntPtr.Zero;
                }
            }

            public override bool Equals(object obj)
            {
                if (!(obj is CopyDataStruct))
                    return false;
                CopyDataStruct b = (CopyDataStruct)obj;
                // Compares pointer values, not the bytes they point to.
                return (DwData == b.DwData) && (CbData == b.CbData) && LpData == b.LpData;
            }
        }
    }
}
