/*
 * Describes one request as a JSON object. Because serialization is opt-in, only members marked
 * JsonProperty are written, so ThePDFfiles, Bookmarks and ThePDFFile stay in memory only. ToJson
 * produces the JSON text and leaves out null members, and ToJObject builds its object from that
 * text. Many options are nullable, so a null value drops the key from the output, which keeps it
 * apart from an explicit false or zero. The class exposes a PropertyChanged event, and
 * OnPropertyChanged raises it through NotifyPropertyChanged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace EasyPDF
{

    /// <summary>
    /// With OptIn, a member with no JsonProperty attribute is skipped even if it is public, as
    /// Action is only written because it is marked.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class ServiceContract : INotifyPropertyChanged
    {
        [JsonProperty]
        public ServiceContractAction Action;

        [JsonProperty]
        public string Template { get; set; }

        [JsonProperty]
        public string Licensekey { get; set; }

        /// <summary>
        /// Being a non-nullable int, this is always written, as 0 when never set.
        /// </summary>
        [JsonProperty]
        public int OriginalNumberOfPages { get; set; } = 0;

        [JsonProperty]
        public List<int> Pages { get; set; }

        [JsonProperty]
        public string Font { get; set; }

        [JsonProperty]
        public int? FontSize { get; set; }

        /// <summary>
        /// Nullable so that an unset option is left out of the JSON and is not sent as false.
        /// </summary>
        [JsonProperty]
        public bool? ApplyStamp { get; set; }
        [JsonProperty]
        public string AnnexLine { get; set; }
        [JsonProperty]
        public string SecondLine { get; set; }
        [JsonProperty]
        public string AnnexNumber { get; set; }
        [JsonProperty]
        public float StampMarginRight { get; set; }
        [JsonProperty]
        public float StampMarginTop { get; set; }

        [JsonProperty]
        public bool? ApplyPageNumber { get; set; }
        [JsonProperty]
        public int PageNumberStart { get; set; }
        [JsonProperty]
        public int PageNumberFirstPage { get; set; } = 0;

        [JsonProperty]
        public bool? DoublePage { get; set; }
        [JsonProperty]
        public bool? Bottom { get; set; }
        [JsonProperty]
        public bool? PageNumberCentered { get; set; }
        [JsonProperty]
        public float PagenumberMarginRight { get; set; }
        [JsonProperty]
        public float PagenumberMarginTop { get; set; }

        [JsonProperty]
        public int NumberOfPages { get; set; }

        [JsonProperty]
        public bool? Merge { get; set; }
        /// <summary>
        /// Not marked JsonProperty, so it never appears in ToJson output.
        /// </summary>
        public PDFfiles ThePDFfiles { get; set; }

        [JsonProperty]
        public bool? Split { get; set; }
        [JsonProperty]
        public List<string> SplitRangesOptions { get; set; }
        [JsonProperty]
        public long MaxFilesize { get; set; }

        [JsonProperty]
        public string FilePattern { get; set; }

        [JsonProperty]
        public bool? OCR { get; set; }

        [JsonProperty]
        public string OCRLanguage { get; set; }

        [JsonProperty]
        public bool? RotatePages { get; set; }
        [JsonProperty]
        public List<int> RotatePageOptions { get; set; }
        [JsonProperty]
        public bool? FlattenAnnotations { get; set; }

        [JsonProperty]
        public bool? ApplyBookmarks { get; set; }
        public EasyBookmarks Bookmarks { get; set; }

        [JsonProperty]
        public string Status { get; set; }

        /// <summary>
        /// A public field with no JsonProperty attribute, so it is not serialized.
        /// </summary>
        public PDFfile ThePDFFile;

		#region Json Methods
		/// <summary>
		/// Returns indented JSON in which every null property or field is omitted, for example an
		/// unset FontSize or Pages list.
		/// </summary>
		internal string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                });
        }

        internal JObject ToJObject()
        {
            // Built from the ToJson string, so the object has the same keys and the same null
            // omissions.
            return JObject.Parse(ToJson());
        }
        #endregion

		#region HelperMethods

		//Add Changed Notifications
		public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name when no argument is
        /// given.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            NotifyPropertyChanged(propertyName);
        }

        //This will fire the PropertyChanged Event
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }      
}
