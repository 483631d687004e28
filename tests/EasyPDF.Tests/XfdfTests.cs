/*
 * Checks XFDFManipulator on XFDF text in memory streams or a temporary file. The checks cover
 * shifting page numbers, keeping a page range, removing annotation types and counting annotations.
 * The stream calls write their result back into the stream they were given. The helpers then parse
 * that stream and list each annotation as "name:page", so the effect can be compared as one
 * string.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using EasyPDF.Helpers;
using Xunit;

namespace EasyPDF.Tests
{
    public class XfdfTests
    {
        /// <summary>
        /// Four annotations on pages 0, 2 and 1, plus a circle whose page attribute is not a
        /// number. The checks below show that the circle survives every operation unchanged and
        /// that the file attachment is the type FilterAnnotations removes.
        /// </summary>
        private const string Xfdf = "<xfdf><annots><square page=\"0\" start=\"1,2,3,4\" end=\"5,6,7,8\"/><line page=\"2\"/>" +
            "<fileattachment page=\"1\"/><circle page=\"x\"/></annots></xfdf>";

        private static MemoryStream Open(string xml)
        {
            var s = new MemoryStream(); // expandable, as the calls write the result back into it
            var bytes = Encoding.UTF8.GetBytes(xml);
            s.Write(bytes, 0, bytes.Length);
            return s;
        }

        private static XElement[] Annots(Stream s) => XDocument.Load(s).Root.Element("annots").Elements().ToArray();

        /// <summary>
        /// Produces strings such as "square:0,line:2,fileattachment:1,circle:x".
        /// </summary>
        private static string Pages(Stream s) => string.Join(",", Annots(s).Select(e => e.Name + ":" + (string)e.Attribute("page")));

        [Fact]
        public void OffsetPagesShiftsPagesAndConvertsCoordinatesInStream()
        {
            var s = Open(Xfdf);
            Assert.True(XFDFManipulator.OffsetPages(3, s));
            // With an offset of 3, page 0 becomes 3, 2 becomes 5 and 1 becomes 4, while "x" is
            // left as it is.
            Assert.Equal("square:3,line:5,fileattachment:4,circle:x", Pages(s));
            // Pages has already read the stream, so it is rewound before being parsed again.
            s.Position = 0;
            var square = Annots(s)[0];
            // Coordinate lists are rewritten into two dotted pairs: "1,2,3,4" becomes "1.2,3.4".
            Assert.Equal("1.2,3.4", (string)square.Attribute("start"));
            Assert.Equal("5.6,7.8", (string)square.Attribute("end"));

            var unchanged = Open("not xml");
            Assert.True(XFDFManipulator.OffsetPages(0, unchanged)); // zero offset touches nothing
            // With a nonzero offset, input that is not XML makes the call return false.
            Assert.False(XFDFManipulator.OffsetPages(1, unchanged));
        }

        [Fact]
        public void OffsetPagesFromFileGivesNewStream()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, Xfdf);
            // An offset of -1 moves page 0 to -1, 2 to 1 and 1 to 0, and the result comes back in
            // a new stream.
            Assert.True(XFDFManipulator.OffsetPages(-1, path, out Stream result));
            Assert.Equal("square:-1,line:1,fileattachment:0,circle:x", Pages(result));
            File.Delete(path);

            // Once the file is deleted, the call fails and sets result to null.
            Assert.False(XFDFManipulator.OffsetPages(1, path, out result));
            Assert.Null(result);
        }

        [Fact]
        public void FilterPagesKeepsOnlyTheRange()
        {
            var s = Open(Xfdf);
            Assert.True(XFDFManipulator.FilterPages(2, 3, s)); // XFDF pages 1 and 2
            // The square on page 0 is dropped, and the circle with its non-numeric page is kept.
            Assert.Equal("line:2,fileattachment:1,circle:x", Pages(s));
        }

        [Fact]
        public void FilterAnnotationsRemovesUnknownTypesAndCountsTheRest()
        {
            var s = Open(Xfdf);
            Assert.Equal(4, XFDFManipulator.GetNumberOfAnnotations(s));
            Assert.True(XFDFManipulator.FilterAnnotations(s));
            Assert.Equal(3, XFDFManipulator.GetNumberOfAnnotations(s));
            // Only the file attachment is gone, so the count falls from 4 to 3.
            Assert.Equal("square:0,line:2,circle:x", Pages(s));

            var broken = Open("<xfdf><annots>");
            Assert.False(XFDFManipulator.FilterAnnotations(broken));
            Assert.Equal(0, XFDFManipulator.GetNumberOfAnnotations(broken));
            // A failed filter leaves the broken text unchanged, and the count for it is 0.
            Assert.Equal("<xfdf><annots>", new StreamReader(broken).ReadToEnd());
        }
    }
}
