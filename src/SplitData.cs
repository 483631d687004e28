/*
 * Holds the settings for one split result: a page list, an output file name and a status text. It
 * raises PropertyChanged when any of these change, so bound views can refresh. The file name is
 * derived from the page list unless a name is set, so a change to Pagelist also announces
 * ResultingFilename. Each setter stores the value and notifies only when the new value differs
 * from the old one.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System;
using System.Linq;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf.Graphics;
using System.IO;
using Syncfusion.Pdf.Interactive;


namespace EasyPDF
{
    public class SplitData : INotifyPropertyChanged
    {
        #region "Event handling"
        public event PropertyChangedEventHandler PropertyChanged;



        /// <summary>
        /// Copying the handler to a local means a subscriber leaving between the check and the call
        /// cannot leave a null delegate to invoke.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call this without an
        /// argument.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region "Fields"


        private string _ResultingFilename;

        /// <summary>
        /// Optional prefix for the derived file name; unlike the other properties, setting it
        /// raises no PropertyChanged.
        /// </summary>
        public string BaseName { get; set; }


        /// <summary>
        /// An explicit name wins. Otherwise the name is BaseName, or the resource name without its
        /// extension, then a space, Pagelist and the resource name's extension, so Pagelist "4"
        /// gives "SplitResult 4.pdf". On every read, each character not allowed in a file or path
        /// name becomes "_", so "part?1" gives "part_1". The setter stores and compares the raw
        /// value.
        /// </summary>
        public string ResultingFilename
        {
            get
            {
                string result;
                // Any stored value other than null is used as it is, apart from the character
                // replacement below. Setting null returns to the derived name.
                if (_ResultingFilename != null)
                {
                    result = _ResultingFilename;
                }
                else
                {
                    string resourceName = EasyPDF.Resources.EasyResources.SplitDefaultResultFilename;
                    result = (BaseName ?? Path.GetFileNameWithoutExtension(resourceName)) + " " + Pagelist + Path.GetExtension(resourceName);
                }
                // Remove illegal characters from resultingFilename
                string illegalInFileName = (new string(System.IO.Path.GetInvalidFileNameChars()) + new string(System.IO.Path.GetInvalidPathChars()));

                // Regex.Escape keeps characters such as the backslash literal inside the brackets.
                // The regex is rebuilt on every read.
                System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(String.Format("[{0}]", Regex.Escape(illegalInFileName)));
                result = r.Replace(result, "_");

                return result;
            }
            set
            {
                if (_ResultingFilename != value)
                {
                    _ResultingFilename = value;
                    this.NotifyPropertyChanged();
                }
            }
        }

        private string _Pagelist;
        public string Pagelist
        {
            get
            {
                return _Pagelist;
            }
            set
            {
                if (_Pagelist != value)
                {
                    _Pagelist = value;
                    this.NotifyPropertyChanged();
                    // The derived file name contains Pagelist, so bound views are told to read
                    // that name again as well.
                    this.NotifyPropertyChanged("ResultingFilename");
                }
            }
        }

        private string _StatusString;

        public string StatusString
        {
            get { return _StatusString; }
            set
            {
                if (_StatusString != value)
                {
                    _StatusString = value;
                    this.NotifyPropertyChanged();
                }
            }
        }




        #endregion

    }
}
