/*
 * Keeps a tree of bookmarks, in which each bookmark's Children is itself an EasyBookmarks, and
 * raises one SomethingChanged event for changes anywhere in the tree by relaying each child list's
 * event up to its parent. The insert, remove, replace and clear overrides keep two flags recording
 * whether a front page or a table of content is held. They also hand each item delegates that read
 * or write those flags on the list holding it. Every change to the item list runs under one lock
 * shared with WPF binding. Sorting reorders items in place with remove-then-insert steps and
 * applies the same comparer down every child list.
 */
using EasyPDF.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;

namespace EasyPDF
{
    public class EasyBookmarks : ObservableCollection<EasyBookmark>
    {
        /// <summary>
        /// Same shape as NotifyCollectionChangedEventHandler, so the collection's own
        /// CollectionChanged arguments pass straight through.
        /// </summary>
        public delegate void SomeChangeEvent(object sender, NotifyCollectionChangedEventArgs args);
        /// <summary>
        /// Raised for changes to this list and to any descendant list; the sender is the list that
        /// actually changed.
        /// </summary>
        public event SomeChangeEvent SomethingChanged;

        private Object _bindinglock;
        public EasyBookmarks()
        {
            // The lock must exist and be registered before any item is added.
            _initialisebindinglock();

            // MyCollectionChanged keeps the Children subscriptions matched to the current items
            // and forwards each change as SomethingChanged.
            CollectionChanged += MyCollectionChanged;
        }

        private void _initialisebindinglock()
        {
            if (_bindinglock == null)
                _bindinglock = new Object();

            // This lets WPF bindings read the collection while it is changed from other threads:
            // every write below (insert, remove, replace, move, clear) takes the same lock.
            BindingOperations.EnableCollectionSynchronization(this, _bindinglock);
        }

        private void MyCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.OldItems != null)
            {
                // Children handlers are detached from the old items and attached to the new ones, so
                // Replace and Move are covered too. Reset has no OldItems: ClearItems detaches them.
                foreach (EasyBookmark item in args.OldItems.Cast<EasyBookmark>())
                {
                    item.Children.SomethingChanged -= Children_SomethingChanged;
                }
            }

            if (args.NewItems != null)
            {
                foreach (EasyBookmark item in args.NewItems.Cast<EasyBookmark>())
                {
                    item.Children.SomethingChanged += Children_SomethingChanged;
                }
            }
            //Call the event
            SomethingChanged?.Invoke(sender, args);
        }

        /// <summary>
        /// These are single booleans, not counts: removing or replacing any front page clears
        /// IsFrontpageSet even if another front page remains.
        /// </summary>
        public bool IsFrontpageSet { get; private set; }
        public bool IsTableOfContentSet { get; private set; }

        /// <summary>
        /// Combined getter and setter handed to items as delegateIsFrontpageSet: with no argument
        /// it only reads, so _IsFrontpageSet() returns the flag, while _IsFrontpageSet(false)
        /// writes false and returns false.
        /// </summary>
        private bool _IsFrontpageSet(bool? newval = null)
        {
            if (newval != null)
            {
                IsFrontpageSet = (bool)newval;
            }
            return IsFrontpageSet;
        }
        /// <summary>
        /// Same read-or-write pattern as _IsFrontpageSet, for the table-of-content flag.
        /// </summary>
        private bool _IsTableOfContentSet(bool? newval = null)
        {
            if (newval != null)
            {
                IsTableOfContentSet = (bool)newval;
            }
            return IsTableOfContentSet;
        }

        //Notify that something happened (it means that event-subscribers will be notified)
        private void Children_SomethingChanged(object sender = null, NotifyCollectionChangedEventArgs args = null)
        {
            SomethingChanged?.Invoke(sender, args);
        }

        public void SortByDate(bool asc = true, bool sortChildren = true)
        {
            if (this.Count <= 0)
                return;

            IComparer<EasyBookmark> comparer = new EasyBookmarksComparer(asc, EasyBookmarksSortBy.Date);

            Sort(comparer, sortChildren);
        }

        public void SortByAnnex(bool asc = true, bool sortChildren = true)
        {
            if (this.Count <= 0)
                return;

            IComparer<EasyBookmark> comparer = new EasyBookmarksComparer(asc, EasyBookmarksSortBy.Annex);

            Sort(comparer, sortChildren);
        }

        public void SortByTitle(bool asc = true, bool sortChildren = true)
        {
            if (this.Count <= 0)
                return;

            IComparer<EasyBookmark> comparer = new EasyBookmarksComparer(asc, EasyBookmarksSortBy.Title);

            Sort(comparer, sortChildren);
        }

        /// <summary>
        /// The copy is sorted, then each item is moved to its slot by Remove plus Insert, so the
        /// overrides and events run twice per item. Example: [C,A,B] becomes [A,C,B] at i=0,
        /// [A,B,C] at i=1, and is unchanged at i=2.
        /// </summary>
        public void Sort(IComparer<EasyBookmark> comparer, bool sortChildren = true)
        {
            if (this.Count <= 0 || comparer == null)
                return;

            List<EasyBookmark> copy = new List<EasyBookmark>(this);

            copy.Sort(comparer);

            for (int i = 0; i < copy.Count; i++)
            {
                this.Remove(copy[i]);
                this.Insert(i, copy[i]);

                // Recursion passes the same comparer and flag down, and skips child lists with
                // fewer than two items.
                if (sortChildren && this[i].Children != null && this[i].Children.Count > 1)
                {
                    this[i].Children.Sort(comparer, sortChildren);
                }
            }
        }

        /// <summary>
        /// Searches only the top level and returns the first match, or null.
        /// </summary>
        public EasyBookmark GetFirstTOC()
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (this[i].BookmarkType == EasyBookmarkType.TableOfContent)
                    return this[i];
            }
            return null;
        }

        /// <summary>
        /// A front page counts only at index 0; one stored elsewhere gives null.
        /// </summary>
        public EasyBookmark GetFrontPage()
        {
            return this.Count > 0 && this[0].BookmarkType == EasyBookmarkType.Frontpage ? this[0] : null;
        }
        /// <summary>
        /// Depth-first, with each parent listed before its descendants. The match is an exact,
        /// case-sensitive string equality, so a null needle matches items whose Filename is null.
        /// </summary>
        public List<EasyBookmark> GetEasyBookmarksByFilename(string needleFilename)
        {
            var result = new List<EasyBookmark>();

            foreach (EasyBookmark item in this)
            {
                if (item.Filename == needleFilename)
                {
                    result.Add(item);
                }

                if (item.Children.Count > 0)
                {
                    result.AddRange(item.Children.GetEasyBookmarksByFilename(needleFilename));
                }
            }

            return result;
        }

        protected override void ClearItems()
        {
            // Each bookmark's delegates and child-list handler are cut and its child list emptied
            // before the base clear, so no cleared item can still set this list's flags or raise
            // its events.
            foreach (EasyBookmark bm in this)
            {
                bm.delegateIsFrontpageSet = null;
                bm.delegateIsTableOfContentSet = null;
                if (bm.Children != null && bm.Children.Count > 0)
                    bm.Children.Clear();
                bm.Children.SomethingChanged -= Children_SomethingChanged;
            }
            // Reset carries no OldItems, so MyCollectionChanged only forwards it. The flags are
            // cleared after the event is raised.
            lock (_bindinglock) base.ClearItems();
            IsFrontpageSet = false;
            IsTableOfContentSet = false;
        }

        protected override void InsertItem(int index, EasyBookmark item)
        {
            // Gives the item access to this list's flags, so it can read or change them later.
            item.delegateIsFrontpageSet = _IsFrontpageSet;
            item.delegateIsTableOfContentSet = _IsTableOfContentSet;

            if (item.BookmarkType == EasyBookmarkType.Frontpage)
                IsFrontpageSet = true;
            if (item.BookmarkType == EasyBookmarkType.TableOfContent)
                IsTableOfContentSet = true;
            // The base call raises CollectionChanged, so MyCollectionChanged runs while the lock
            // is held.
            lock (_bindinglock) base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            if (this[index].BookmarkType == EasyBookmarkType.Frontpage)
            {
                IsFrontpageSet = false;
                // For an item inserted here, this delegate points back to this list's own setter.
                this[index].delegateIsFrontpageSet.Invoke(false);
            }
            if (this[index].BookmarkType == EasyBookmarkType.TableOfContent)
            {
                IsTableOfContentSet = false;
                this[index].delegateIsTableOfContentSet.Invoke(false);
            }
            // The removed item loses its link to this list's flags.
            this[index].delegateIsFrontpageSet = null;
            this[index].delegateIsTableOfContentSet = null;
            lock (_bindinglock) base.RemoveItem(index);
        }

        protected override void SetItem(int index, EasyBookmark item)
        {
            // The outgoing item's links and flags are dropped before the incoming item is
            // registered. If both items have the same type, the flag ends up true.
            this[index].delegateIsFrontpageSet = null;
            this[index].delegateIsTableOfContentSet = null;
            if (this[index].BookmarkType == EasyBookmarkType.Frontpage)
                IsFrontpageSet = false;
            if (this[index].BookmarkType == EasyBookmarkType.TableOfContent)
                IsTableOfContentSet = false;

            item.delegateIsFrontpageSet = _IsFrontpageSet;
            item.delegateIsTableOfContentSet = _IsTableOfContentSet;

            if (item.BookmarkType == EasyBookmarkType.Frontpage)
                IsFrontpageSet = true;
            if (item.BookmarkType == EasyBookmarkType.TableOfContent)
                IsTableOfContentSet = true;

            lock (_bindinglock) base.SetItem(index, item);
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            // Membership is unchanged, so the flags and delegates need no update.
            lock (_bindinglock) base.MoveItem(oldIndex, newIndex);
        }
    }
}
