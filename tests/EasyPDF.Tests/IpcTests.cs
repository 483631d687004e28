/*
 * Tests inter-process messaging. An InterProcessCommunicationObject must survive serialisation to
 * base-64 text, to ASCII bytes of that text and through a copy-data block built in unmanaged
 * memory. The parser must refuse types outside its binder's list and messages with a foreign id.
 * The PDFPlusPlusCommunication tests run with no receiving window, so sending reports failure.
 * They set its static handles, version and poll timer directly and reset them in finally blocks,
 * because those statics are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using EasyPDF.InterProcessCommunication;
using Xunit;

namespace EasyPDF.Tests
{
    public class IpcTests
    {
        /// <summary>
        /// One message with every scalar field set and a single file entry, which AssertSame checks
        /// field by field.
        /// </summary>
        private static InterProcessCommunicationObject Message()
        {
            var o = new InterProcessCommunicationObject { SendersHandle = (IntPtr)42, Reference = "ref", Action = IPCAction.FilesForYou, FileAction = IPCFileAction.LoadToMerge, VersionNumber = "2.1" };
            o.Files.Add(new InterProcessCommunicationFileObject { FileDescription = "A", FullFilePath = "/tmp/a.pdf" });
            return o;
        }

        private static void AssertSame(InterProcessCommunicationObject o)
        {
            Assert.Equal((IntPtr)42, o.SendersHandle);
            Assert.Equal("ref|FilesForYou|LoadToMerge|2.1", string.Join("|", o.Reference, o.Action, o.FileAction, o.VersionNumber));
            Assert.Equal("A /tmp/a.pdf", o.Files[0].FileDescription + " " + o.Files[0].FullFilePath);
        }

        // Lays the message out as CopyDataMessage.SendMessage does: the raw bytes, and a COPYDATASTRUCT pointing at them.
        private static InterProcessCommunicationObject ParseCopyData(byte[] data, short id)
        {
            // pCds starts at IntPtr.Zero so the finally block can free it even if the struct was
            // never allocated; FreeHGlobal ignores a zero pointer.
            IntPtr pData = Marshal.AllocHGlobal(data.Length), pCds = IntPtr.Zero;
            try
            {
                Marshal.Copy(data, 0, pData, data.Length);
                pCds = CopyDataMessage.IntPtrAlloc(new CopyDataMessage.CopyDataStruct { DwData = (IntPtr)id, CbData = data.Length, LpData = pData });
                // A failed parse becomes null, letting tests assert refusal without catching
                // anything.
                return InterProcessCommunicationObject.TryParse(pCds, out var parsed) ? parsed : null;
            }
            finally
            {
                Marshal.FreeHGlobal(pData);
                Marshal.FreeHGlobal(pCds);
            }
        }

        [Fact]
        public void SerialisesAndParsesBackThroughBothConstructorsAndCopyData()
        {
            string b64 = Message().GetSerializedAndBase64();
            AssertSame(new InterProcessCommunicationObject(b64));
            // The byte-array constructor takes the base-64 text as ASCII bytes, not the decoded
            // binary, which the copy-data path below receives instead.
            AssertSame(new InterProcessCommunicationObject(Encoding.ASCII.GetBytes(b64)));
            AssertSame(ParseCopyData(Convert.FromBase64String(b64), CopyDataMessage.WmPdfPlusPlus));
            // The same bytes under id 8, which is not WmPdfPlusPlus, are rejected.
            Assert.Null(ParseCopyData(Convert.FromBase64String(b64), 8)); // not our message id
        }

        [Fact]
        public void BinderRefusesTypesNotOnItsList()
        {
            var ms = new MemoryStream();
            // A well-formed BinaryFormatter payload of a type the binder does not allow.
            new BinaryFormatter().Serialize(ms, new Dictionary<string, string> { { "a", "b" } });
            // The string constructor reports the refusal by throwing SerializationException, while
            // the copy-data TryParse path below just returns false.
            Assert.Throws<SerializationException>(() => new InterProcessCommunicationObject(Convert.ToBase64String(ms.ToArray())));
            Assert.Null(ParseCopyData(ms.ToArray(), CopyDataMessage.WmPdfPlusPlus));
        }

        [Fact]
        public void SendingFindsNoReceiverHereAndRefusesMismatchedLists()
        {
            // Two files with one description are refused, as are an empty list and a single path,
            // since no receiver runs during the test.
            Assert.False(PDFPlusPlusCommunication.SendToPDFPlusPlus(new List<string> { "a.pdf", "b.pdf" }, new List<string> { "A" }));
            Assert.False(PDFPlusPlusCommunication.SendToPDFPlusPlus(new List<string>()));
            Assert.False(PDFPlusPlusCommunication.SendToPDFPlusPlus("/tmp/a.pdf"));
            Assert.False(PDFPlusPlusCommunication.IsPDFPlusPlusAvailable());
            // Neither an unknown handle nor a zero handle counts as a receiver when no ping has
            // recorded it.
            Assert.False(PDFPlusPlusCommunication.IsPDFPlusPlusHandle((IntPtr)12345));
            Assert.False(PDFPlusPlusCommunication.IsPDFPlusPlusHandle(IntPtr.Zero));
        }

        [Fact]
        public void SendingOneFileUsesTheHandleFromAPing()
        {
            // A probe just ran, so within the next second the ping's handle is used unprobed.
            typeof(PDFPlusPlusCommunication).GetField("_lastpoll", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, System.Diagnostics.Stopwatch.StartNew());
            // The handle and version a ping would have left behind.
            PDFPlusPlusCommunication.LastReceiveHandle = (IntPtr)78;
            PDFPlusPlusCommunication.LastVersionNumber = "2.1.0";
            try
            {
                PDFPlusPlusCommunication.SendToPDFPlusPlus("/tmp/a.pdf"); // Mono's SendMessage answers 0: no receiver here
                // The send went to the ping's handle, recorded as LastSendHandle, even though
                // nothing answered.
                Assert.Equal((IntPtr)78, PDFPlusPlusCommunication.LastSendHandle);
            }
            finally
            {
                // Clears the statics so later tests see no receiver again.
                PDFPlusPlusCommunication.LastReceiveHandle = PDFPlusPlusCommunication.LastSendHandle = IntPtr.Zero;
                PDFPlusPlusCommunication.LastVersionNumber = null;
            }
        }

        [Fact]
        public void PingReceivedRaisesAvailabilityUpdateOnTheDispatcher()
        {
            // WPF allows only one Application per AppDomain, so one is made only when none exists
            // yet.
            if (System.Windows.Application.Current == null)
                new System.Windows.Application();
            int handlerThread = 0;
            var raised = new ManualResetEventSlim();
            // Records which thread ran the handler and signals the waiting test.
            EventHandler handler = (s, e) => { handlerThread = Thread.CurrentThread.ManagedThreadId; raised.Set(); };
            PDFPlusPlusCommunication.OnAvailabilityUpdate += handler;
            try
            {
                PDFPlusPlusCommunication.PingReceived((IntPtr)77);
                // The event must arrive within five seconds and on a thread other than the test's,
                // so PingReceived does not call the handler directly.
                Assert.True(raised.Wait(5000));
                Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, handlerThread);
                // The pinged handle is now recognised as a receiver.
                Assert.True(PDFPlusPlusCommunication.IsPDFPlusPlusHandle((IntPtr)77));
            }
            finally
            {
                PDFPlusPlusCommunication.OnAvailabilityUpdate -= handler;
                // Unsubscribing and clearing the handle keep the static state from leaking into
                // other tests.
                PDFPlusPlusCommunication.LastReceiveHandle = IntPtr.Zero;
            }
        }
    }
}
