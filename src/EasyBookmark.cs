using System;

namespace EasyPDF
{
    /// <summary>
    /// One bookmark of an EasyBookmarks list. The owning list hands it the two delegates, so a
    /// change of BookmarkType to or from the front page or table of contents updates its flags.
    /// </summary>
    public class EasyBookmark
    {
        internal Func<bool?, bool> delegateIsFrontpageSet;
        internal Func<bool?, bool> delegateIsTableOfContentSet;

        private EasyBookmarkType _bookmarkType = EasyBookmarkType.Document;
        public EasyBookmarkType BookmarkType
        {
            get { return _bookmarkType; }
            set
            {
                if ((_bookmarkType == EasyBookmarkType.Frontpage) != (value == EasyBookmarkType.Frontpage))
                    delegateIsFrontpageSet?.Invoke(value == EasyBookmarkType.Frontpage);
                if ((_bookmarkType == EasyBookmarkType.TableOfContent) != (value == EasyBookmarkType.TableOfContent))
                    delegateIsTableOfContentSet?.Invoke(value == EasyBookmarkType.TableOfContent);
                _bookmarkType = value;
            }
        }

        public string Title { get; set; }
        public int Page { get; set; }
        public DateTime? Date { get; set; }
        public string Annex { get; set; }
        public string Filename { get; set; }
        public EasyBookmarks Children { get; } = new EasyBookmarks();
    }
}
