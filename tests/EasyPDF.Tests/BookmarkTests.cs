/*
 * Exercises the EasyBookmarks list: its sorts by date, annex and title, the front-page and
 * table-of-contents flags it keeps as items come, go or change type, the depth-first lookup by
 * filename and the change event raised from nested children. Each test builds a small local list
 * from hand-made bookmarks, so no state is shared between tests. Each test checks the resulting
 * order as the titles joined by commas.
 */
using System;
using System.Linq;
using Xunit;

namespace EasyPDF.Tests
{
    public class BookmarkTests
    {
        /// <summary>
        /// Builds a Document-type bookmark; optional arguments left out stay null, which is how the
        /// tests make undated or annex-less entries.
        /// </summary>
        private static EasyBookmark Doc(string title, string annex = null, DateTime? date = null, string file = null) =>
            new EasyBookmark { BookmarkType = EasyBookmarkType.Document, Title = title, Annex = annex, Date = date, Filename = file };

        /// <summary>
        /// Joins top-level titles only, so child order is checked separately through Children.
        /// </summary>
        private static string Titles(EasyBookmarks list) => string.Join(",", list.Select(b => b.Title));

        [Fact]
        public void SortsByDateAnnexAndTitleIncludingChildren()
        {
            // b has Annex 10 and 2020, a has Annex 2 and no date, c has Annex 1 and 2019; b's
            // children are added in the order y10, y9.
            var list = new EasyBookmarks { Doc("b", "Annex 10", new DateTime(2020, 5, 1)), Doc("a", "Annex 2"), Doc("c", "Annex 1", new DateTime(2019, 1, 1)) };
            list[0].Children.Add(Doc("y10"));
            list[0].Children.Add(Doc("y9"));

            list.SortByDate();
            Assert.Equal("a,c,b", Titles(list)); // undated first
            list.SortByDate(asc: false);
            Assert.Equal("b,c,a", Titles(list));
            list.SortByAnnex();
            Assert.Equal("c,a,b", Titles(list)); // natural order: 1, 2, 10
            // With sortChildren false only the top level is reordered, so b, now at index 1, keeps
            // its children in insertion order y10, y9.
            list.SortByTitle(asc: false, sortChildren: false);
            Assert.Equal("c,b,a", Titles(list));
            Assert.Equal("y10,y9", Titles(list[1].Children));
            // The default call sorts ascending and into children, giving y9 before y10: numbers
            // inside titles compare by value, whereas an ordinal string comparison would put y10
            // first.
            list.SortByTitle();
            Assert.Equal("y9,y10", Titles(list[1].Children));
        }

        [Fact]
        public void SortsMixedTypesWithOtherTypesFirstAndDisposesDateComparer()
        {
            var front = new EasyBookmark { BookmarkType = EasyBookmarkType.Frontpage, Title = "f" };
            var heading = new EasyBookmark { BookmarkType = EasyBookmarkType.Heading, Title = "h" };
            var list = new EasyBookmarks { Doc("c", date: new DateTime(2021, 1, 1)), heading, Doc("a", date: new DateTime(2019, 1, 1)), front };

            // The Frontpage and Heading stay in front, f before h, in both directions; only the
            // documents a (2019) and c (2021) swap.
            list.SortByDate();
            Assert.Equal("f,h,a,c", Titles(list));
            list.SortByDate(asc: false);
            Assert.Equal("f,h,c,a", Titles(list));
            // Only checks that disposing a fresh comparer does not throw.
            new EasyBookmarksComparer().Dispose(); // Date mode builds no table
        }

        [Fact]
        public void FrontPageAndTocFlagsFollowInsertRemoveReplaceTypeChangeAndClear()
        {
            var front = new EasyBookmark { BookmarkType = EasyBookmarkType.Frontpage, Title = "front" };
            var toc = new EasyBookmark { BookmarkType = EasyBookmarkType.TableOfContent, Title = "toc" };
            var d = Doc("d");
            var list = new EasyBookmarks { d, toc };
            Assert.True(list.IsTableOfContentSet);
            Assert.False(list.IsFrontpageSet);
            Assert.Same(toc, list.GetFirstTOC());

            // The flag is set as soon as the front page is inserted, although d still holds index
            // 0 until it is removed below.
            list.Insert(1, front);
            Assert.True(list.IsFrontpageSet);
            Assert.Null(list.GetFrontPage()); // only a front page at index 0 counts
            list.Remove(d);
            Assert.Same(front, list.GetFrontPage());

            list.Remove(toc);
            Assert.False(list.IsTableOfContentSet);
            toc.BookmarkType = EasyBookmarkType.Heading;
            list.Add(toc);
            Assert.False(list.IsTableOfContentSet);
            toc.BookmarkType = EasyBookmarkType.TableOfContent; // the list's flags follow the type
            Assert.True(list.IsTableOfContentSet);
            front.BookmarkType = EasyBookmarkType.Document;
            Assert.False(list.IsFrontpageSet);

            var newFront = new EasyBookmark { BookmarkType = EasyBookmarkType.Frontpage };
            // Index 0 held front, which is now a Document; replacing it with a new front page sets
            // the flag again.
            list[0] = newFront;
            Assert.True(list.IsFrontpageSet);
            // Index 1 held toc; replacing it clears the table-of-contents flag.
            list[1] = Doc("e");
            Assert.False(list.IsTableOfContentSet);
            toc.BookmarkType = EasyBookmarkType.Heading; // replaced items are detached
            toc.BookmarkType = EasyBookmarkType.TableOfContent;
            Assert.False(list.IsTableOfContentSet);

            // Clear resets both flags and, as the type toggles below show, also stops the list
            // from reacting to the removed items.
            list.Clear();
            Assert.False(list.IsFrontpageSet);
            newFront.BookmarkType = EasyBookmarkType.Document;
            newFront.BookmarkType = EasyBookmarkType.Frontpage;
            Assert.False(list.IsFrontpageSet);
        }

        [Fact]
        public void LooksUpByFilenameDepthFirstAndReportsChildChanges()
        {
            // c1 is added under q before the handler is attached, so that addition is not counted.
            var list = new EasyBookmarks { Doc("p", file: "a.pdf"), Doc("q", file: "b.pdf") };
            list[1].Children.Add(Doc("c1", file: "a.pdf"));
            int changes = 0;
            list.SomethingChanged += (s, e) => changes++;
            // The one counted change comes from a child list: adding under p raises
            // SomethingChanged on the top-level list.
            list[0].Children.Add(Doc("c0", file: "a.pdf"));

            Assert.Equal(1, changes);
            // Depth-first: p, then p's child c0, before q's child c1; q itself has another
            // filename and is skipped.
            Assert.Equal(new[] { "p", "c0", "c1" }, list.GetEasyBookmarksByFilename("a.pdf").Select(b => b.Title));
            // An unknown filename gives an empty sequence rather than null.
            Assert.Empty(list.GetEasyBookmarksByFilename("x.pdf"));
        }
    }
}
