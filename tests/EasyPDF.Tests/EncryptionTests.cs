/*
 * Covers several helpers. It checks AES and Rijndael string encryption with IVs from the matching
 * Generate methods, and conversion between millimetres and points in both the static Converters
 * and the two converter classes. It also checks how EasyPDFStatus adds up progress over process
 * types, and that a status left submitting periodically can still be garbage-collected.
 */
using System;
using System.Security.Cryptography;
using EasyPDF.Helpers;
using EasyPDF.Reporting;
using Xunit;

namespace EasyPDF.Tests
{
    public class EncryptionTests
    {
        /// <summary>
        /// Mixes JSON punctuation with non-ASCII letters, so a round trip also checks the text
        /// encoding on both sides.
        /// </summary>
        private const string Text = "{\"Action\":\"getStamp\",\"Firstline\":\"Bilag æøå\",\"Pagecount\":3}";

        [Fact]
        public void AesRoundTripNeedsTheSameIV()
        {
            Encryption.GenerateIV_aes(out string iv);
            Encryption.GenerateIV_aes(out string otherIv);
            string cipher = Encryption.Encrypt_aes(Text, iv);
            Assert.NotEqual(Text, cipher);
            Assert.Equal(Text, Encryption.Decrypt_aes(cipher, iv));
            // With a different IV the call must return a different string rather than throw, since
            // a throw would fail the test instead of satisfying NotEqual.
            Assert.NotEqual(Text, Encryption.Decrypt_aes(cipher, otherIv));

            Encryption.GenerateIV_rj(out string rjIv);
            // The Rijndael generator's IV does not fit AES's 16-byte block, so encrypting with it
            // must fail with a CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => Encryption.Encrypt_aes(Text, rjIv)); // 32-byte IV
        }

        [Fact]
        public void RijndaelRoundTripNeedsTheSameIV()
        {
            Encryption.GenerateIV_rj(out string iv);
            Encryption.GenerateIV_rj(out string otherIv);
            string cipher = Encryption.Encrypt_rj(Text, iv);
            Assert.Equal(Text, Encryption.Decrypt_rj(cipher, iv));
            Assert.NotEqual(Text, Encryption.Decrypt_rj(cipher, otherIv));
        }
    }

    public class ConverterAndStatusTests
    {
        [Fact]
        public void ConvertsBetweenMillimetresAndPoints()
        {
            // A point is 1/72 inch and an inch is 25.4 mm, so 210 mm × 72 / 25.4 = 595.2756 pt,
            // checked to two decimals as 595.28.
            Assert.Equal(595.28f, Converters.ConvertMMToPt(210f), 2);
            Assert.Equal(210f, Converters.ConvertPtToMM(595.2756f), 3);
            // 10 mm gives 28.346457 pt; each class's ConvertBack undoes its Convert, and the two
            // classes mirror each other.
            Assert.Equal(28.346457f, (float)new MMToPtConverter().Convert(10f), 4);
            Assert.Equal(10f, (float)new MMToPtConverter().ConvertBack(28.346457f), 4);
            Assert.Equal(10f, (float)new PtToMMConverter().Convert(28.346457f), 4);
            Assert.Equal(28.346457f, (float)new PtToMMConverter().ConvertBack(10f), 4);
            // An argument that is not a float, such as a double or a string, yields 0f instead of
            // being converted or parsed.
            Assert.Equal(0f, new MMToPtConverter().Convert(10.0)); // only a float converts
            Assert.Equal(0f, new PtToMMConverter().Convert("10"));
        }

        [Fact]
        public void StatusAddsProgressOverProcessTypes()
        {
            var status = new EasyPDFStatus();
            EasyProgressReport reported = null;
            status.ProgressUpdate += r => reported = r;
            status.UpdateProcesStatus(EasyProcessType.ApplyStamp, 3, 10, EasyPDFStatusMessage.StampingPage, extraMessage: "a.pdf");
            // This update replaces ApplyStamp's count of 3 with 4 and keeps its total of 10, so
            // the sums become 4 + 5 = 9 of 10 + 5 = 15, which is 60 percent.
            status.UpdateProcesStatus(EasyProcessType.ApplyStamp, 4); // keeps its total and messages
            status.UpdateProcesStatus(EasyProcessType.Save, 5, 5, EasyPDFStatusMessage.SavingFile);
            status.SubmitProgressReport();

            Assert.Equal(9, reported.CurrentProgressAmount);
            Assert.Equal(15, reported.TotalProgressAmount);
            Assert.Equal(60.0, reported.ProgressPercent);
            // the unfinished process type gives the messages, not the latest update
            Assert.Equal(EasyProcessType.ApplyStamp, reported.ProcessType);
            Assert.Equal(EasyPDFStatusMessage.StampingPage, reported.StatusMessage);
            Assert.Equal("a.pdf", reported.CurrentProgressMessage);
        }

        [Fact]
        public void ADroppedStatusStillSubmittingPeriodicallyIsCollected()
        {
            // Made on a thread of its own, whose stack is gone after Join, so no stale slot holds it.
            WeakReference dropped = null;
            // The status is dropped right after SubmitPeriodic is turned on, so whatever it starts
            // for periodic submitting must not keep the object reachable.
            var thread = new System.Threading.Thread(() => dropped = new WeakReference(new EasyPDFStatus { SubmitPeriodic = true }));
            thread.Start();
            thread.Join();
            // Up to 50 rounds of collecting, finalising and a 20 ms pause, about a second in all,
            // before giving up.
            for (int i = 0; i < 50 && dropped.IsAlive; i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                System.Threading.Thread.Sleep(20);
            }
            Assert.False(dropped.IsAlive);
        }
    }
}
