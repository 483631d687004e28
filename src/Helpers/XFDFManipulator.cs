using System.IO;
using System.Xml;
using System.Collections.Generic;
using EasyPDF;

namespace EasyPDF.Helpers
{
    /// <summary>
    /// Provides a number of utilities to help manipulate for example offsetting pages, removal of annotations, etc
    /// </summary>
    public class XFDFManipulator
    {
        /// <summary>
        /// Updates all page references in the file
        /// </summary>
        /// <param name="pageOffset">Number to add/subtract from page references in inOutXfdfStream</param>
        /// <param name="inOutXfdfStream">Stream containing the XML document to manipulate</param>
        /// <returns>true if the page changes succeeded</returns>
        public static bool OffsetPages(int pageOffset, Stream inOutXfdfStream)
        {
            // A zero offset returns true without parsing or touching the stream. The start/end
            // reformatting in _recursiveOffSet is skipped as well, and the stream position is left
            // where it was.
            if (pageOffset == 0)
                return true;

            try
            {
                // Load reads from the current position, so rewind first to parse the whole
                // document whatever the caller did last.
                inOutXfdfStream.Seek(0, SeekOrigin.Begin);

                XmlDocument doc = new XmlDocument();

                doc.Load(inOutXfdfStream);

                if (doc.HasChildNodes)
                    _recursiveOffSet(pageOffset, doc.ChildNodes);

                // The document is written back over its own source. The stream must be both
                // seekable and writable; otherwise the exception lands in the catch and the method
                // returns false.
                inOutXfdfStream.Seek(0, SeekOrigin.Begin);

                doc.Save(inOutXfdfStream);

                // Cut off what remains of the old content when the new document is shorter.
                // Without this, the old tail would follow the new root element and the XML would
                // no longer parse.
                inOutXfdfStream.SetLength(inOutXfdfStream.Position);

                // Rewind so the caller can read the result from the start.
                inOutXfdfStream.Seek(0, SeekOrigin.Begin);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Updates all page references in the file
        /// </summary>
        /// <param name="pageOffset">Number to add/subtract from page references in sourceXfdfFilePath</param>
        /// <param name="sourceXfdfFilePath">File path to the XFDF file that needs the page references changed</param>
        /// <param name="outXfdfStream">Result stream, if successful</param>
        /// <returns>If true, outXfdfStream then contains the result of the offset operation</returns>
        public static bool OffsetPages(int pageOffset, string sourceXfdfFilePath, out Stream outXfdfStream)
        {
            try
            {
                // Unlike the stream overload, a zero offset still loads and re-saves the file. The
                // start/end reformatting is still skipped, because that only happens inside
                // _recursiveOffSet.
                XmlDocument doc = new XmlDocument();

                doc.Load(sourceXfdfFilePath);

                // If an offset is needed, let's update the references
                if (doc.HasChildNodes && pageOffset != 0)
                    _recursiveOffSet(pageOffset, doc.ChildNodes);

                // The caller owns this stream and disposes of it. It is rewound so it can be read
                // straight away.
                MemoryStream mems = new MemoryStream();
                doc.Save(mems);
                mems.Seek(0, SeekOrigin.Begin);

                outXfdfStream = mems;

                return true;
            }
            catch
            {
                // On failure the out value is null, so check the return value before using it.
                outXfdfStream = null;
                return false;
            }

        }

        /// <summary>
        /// Depth first, children before their parent. Every element with an integer "page"
        /// attribute is shifted, wherever it sits in the tree. No range check is made: a result can
        /// go negative, and int addition wraps silently in the default unchecked context.
        /// </summary>
        private static void _recursiveOffSet(int pageOffset, XmlNodeList nodeList)
        {
            foreach (XmlNode node in nodeList)
            {
                if (node.HasChildNodes)
                    _recursiveOffSet(pageOffset, node.ChildNodes);

                // A failure on one node is swallowed so the rest of the tree is still processed.
                try
                {
                    if (node.Attributes != null)
                    {
                        if (node.Attributes["page"] != null)
                        {
                            int res;
                            // Non-numeric page values are left as they are.
                            if (int.TryParse(node.Attributes["page"].Value, out res))
                                node.Attributes["page"].Value = (res + pageOffset).ToString();
                        }

                        XmlAttribute xaStart = node.Attributes["start"];
                        XmlAttribute xaEnd = node.Attributes["end"];

                        // Start and end are reformatted only when both attributes are present.
                        if (xaStart != null && xaEnd != null)
                        {
                            // Handle XFDF coordinates versus what Syncfusion expects.
                            // Syncfusion coordinates are formatted as mm.inch on four parts with comma delimiter
                            // XFDF coordinates are formatted as mm,inch,mm,inch - all separate integers
                            // So in this operation, we convert XFDF to Syncfusion
                            // But only if it hasn't already been converted (3 commas)
                            if (StringExtensions.OccurencesCount(xaStart.Value, ",") == 3)
                            {
                                // Example: "12,34,56,78" becomes "12.34,56.78". The result has a
                                // single comma, so a later pass leaves it alone.
                                string[] newValue = xaStart.Value.Split(",".ToCharArray());
                                xaStart.Value = newValue[0] + "." + newValue[1] + "," + newValue[2] + "." + newValue[3];
                            }

                            if (StringExtensions.OccurencesCount(xaEnd.Value, ",") == 3)
                            {
                                string[] newValue = xaEnd.Value.Split(",".ToCharArray());
                                xaEnd.Value = newValue[0] + "." + newValue[1] + "," + newValue[2] + "." + newValue[3];
                            }
                        }
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Filters an XFDF document down to a single page number
        /// </summary>
        /// <param name="pageStartIncl">Included start page for filtering the XFDF annotations</param>
        /// <param name="pageEndIncl">Included end page</param>
        /// <param name="inOutXfdfStream">Stream containing the XML document to manipulate</param>
        /// <returns>true if the page changes succeeded</returns>
        public static bool FilterPages(int pageStartIncl, int pageEndIncl, Stream inOutXfdfStream)
        {
            try
            {
                inOutXfdfStream.Seek(0, SeekOrigin.Begin);

                XmlDocument doc = new XmlDocument();

                doc.Load(inOutXfdfStream);

                // Both bounds are inclusive: pages 2 to 4 keep XFDF pages 1 to 3. If start exceeds
                // end, every element with a numeric page is removed. Kept elements keep their page
                // values; OffsetPages renumbers them.
                if (doc.HasChildNodes)
                    _recursiveFilterPages(pageStartIncl - 1, pageEndIncl - 1, doc.ChildNodes); // Page 1 = 0 in XFDF

                inOutXfdfStream.Seek(0, SeekOrigin.Begin);

                doc.Save(inOutXfdfStream);

                inOutXfdfStream.SetLength(inOutXfdfStream.Position);

                inOutXfdfStream.Seek(0, SeekOrigin.Begin);

                return true;
            }
            catch
            {
                return false;
            }
        }
        private static void _recursiveFilterPages(int pageStartIncl, int pageEndIncl, XmlNodeList nodeList)
        {
            // Walk backwards because RemoveChild shrinks the live XmlNodeList. Going forwards
            // would skip the node after each removal.
            for (int i = nodeList.Count - 1; i >= 0; i--)
            {
                XmlNode node = nodeList[i];

                if (node != null && node.HasChildNodes)
                    _recursiveFilterPages(pageStartIncl, pageEndIncl, node.ChildNodes);

                try
                {
                    // Any element whose numeric "page" falls outside the range is removed with its
                    // whole subtree. Elements without one, or with a non-numeric value, stay.
                    if (node.Attributes != null && node.Attributes["page"]!=null)
                    {
                        int res;
                        if (int.TryParse(node.Attributes["page"].Value, out res))
                        {
                            if (res < pageStartIncl || res > pageEndIncl)
                            {
                                node.RemoveAll();
                                XmlNode parent = node.ParentNode;
                                parent.RemoveChild(node);
                            }
                        }
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Removes all annotations not in list of accepted annotations from the document
        /// </summary>
        /// <param name="inOutXfdfStream">The stream to modify</param>
        /// <returns>True if success</returns>
        public static bool FilterAnnotations(Stream inOutXfdfStream)
        {
            // Element names are compared after ToLower, so entries in the accepted list must be
            // lowercase.
            try
            {
                // For now, attachments cannot be supported as annotations
                List<string> AnnotationTypesAccepted = new List<string>()
                {
                    "line",
                    "circle",
                    "highlight",
                    "rectangle",
                    "square"
                };

                inOutXfdfStream.Seek(0, SeekOrigin.Begin);

                XmlDocument doc = new XmlDocument();

                doc.Load(inOutXfdfStream);
                if (doc.HasChildNodes)
                {
                    // Only direct children of an "annots" element that sits directly under a
                    // top-level node are filtered. Annotations placed deeper or elsewhere are
                    // untouched. The name check ignores case.
                    foreach (XmlNode nodeC1 in doc.ChildNodes)
                    {
                        for (int i = 0; i < nodeC1.ChildNodes.Count; i++)
                        {
                            XmlNode nodeC2 = nodeC1.ChildNodes[i];
                            if (nodeC2.Name.ToLower() == "annots")
                            {
                                // Backwards for the same reason as in _recursiveFilterPages:
                                // removals shrink the live list.
                                for (int j = nodeC2.ChildNodes.Count - 1; j >= 0; j--)
                                {
                                    XmlNode nodeC3 = nodeC2.ChildNodes[j];

                                    if (!AnnotationTypesAccepted.Contains(nodeC3.Name.ToLower()))
                                    {
                                        nodeC3.RemoveAll();
                                        XmlNode parent = nodeC3.ParentNode;
                                        parent.RemoveChild(nodeC3);
                                    }
                                }
                                // Only the first "annots" under each top-level node is filtered.
                                break;
                            }
                        }
                    }
                }

                inOutXfdfStream.Seek(0, SeekOrigin.Begin);

                doc.Save(inOutXfdfStream);

                inOutXfdfStream.SetLength(inOutXfdfStream.Position);

                inOutXfdfStream.Seek(0, SeekOrigin.Begin);

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // This also rewinds after a failure. The null check matters because a null stream
                // has already thrown inside the try. A non-seekable or disposed stream has failed
                // in the try as well and is not rewound, so the method still returns false.
                if (inOutXfdfStream != null && inOutXfdfStream.CanSeek)
                    inOutXfdfStream.Seek(0, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Counts the number of annotations (direct-child nodes of the "Annots" node)
        /// </summary>
        /// <param name="inOutXfdfStream">The stream to read</param>
        /// <returns>The number of annotations, or 0 on failure</returns>
        public static int GetNumberOfAnnotations(Stream inOutXfdfStream)
        {
            try
            {
                inOutXfdfStream.Seek(0, SeekOrigin.Begin);

                XmlDocument doc = new XmlDocument();

                doc.Load(inOutXfdfStream);
                if (doc.HasChildNodes)
                {
                    foreach (XmlNode nodeC1 in doc.ChildNodes)
                    {
                        for (int i = 0; i < nodeC1.ChildNodes.Count; i++)
                        {
                            XmlNode nodeC2 = nodeC1.ChildNodes[i];
                            if (nodeC2.Name.ToLower() == "annots")
                            {
                                // Counts every child node of the first "annots" found, comment
                                // nodes included.
                                return nodeC2.ChildNodes.Count;
                            }
                        }
                    }
                }

                // Zero is returned for a missing "annots", an empty one and any failure alike, so
                // zero does not prove the stream parsed.
                return 0;
            }
            catch
            {
                return 0;
            }
            finally
            {
                if (inOutXfdfStream != null && inOutXfdfStream.CanSeek)
                    inOutXfdfStream.Seek(0, SeekOrigin.Begin);
            }
        }
    }
}
