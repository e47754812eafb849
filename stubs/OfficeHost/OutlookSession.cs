/*
 * Builds an Outlook session with one store whose root holds six default folders, where a real
 * profile can hold more stores and more default folders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace OfficeHost
{
    /// <summary>Outlook's MAPI namespace: one mailbox (store) whose root folder holds the default folders, found by
    /// their Outlook numbers, and the master category list of a new profile.</summary>
    public sealed class OutlookNamespace
    {
        internal const int FolderDeleted = 3, FolderSent = 5, FolderInbox = 6, FolderCalendar = 9, FolderTasks = 13, FolderDrafts = 16;

        /// <summary>
        /// Counter behind the entry ids: each one is a fixed prefix plus this count in four digits,
        /// whereas Outlook's entry ids come from the message store and are not a running count.
        /// </summary>
        private int _lastEntryId;

        internal OutlookNamespace(OutlookApplication application)
        {
            Application = application;
            var store = new OutlookStore(this, "you@example.com");
            Stores.Add(store);
            Folders.Add(store.Root);
            foreach (var (number, name, type) in new[]
            {
                (FolderInbox, "Inbox", 0), (FolderDrafts, "Drafts", 0), (FolderSent, "Sent Items", 0),
                (FolderDeleted, "Deleted Items", 0), (FolderCalendar, "Calendar", 1), (FolderTasks, "Tasks", 3),
            })
                store.Defaults[number] = store.Root.Folders.Add(new OutlookFolder(name, type));

            foreach (var (name, color) in new[] { ("Red Category", 1), ("Orange Category", 2), ("Yellow Category", 4),
                ("Green Category", 5), ("Blue Category", 8), ("Purple Category", 9) })
                Categories.Add(new OutlookCategory { Name = name, Color = color });
        }

        internal OutlookApplication Application { get; }

        /// <summary>The stores' root folders.</summary>
        public OutlookList<OutlookFolder> Folders { get; } = new OutlookList<OutlookFolder>();

        public OutlookList<OutlookStore> Stores { get; } = new OutlookList<OutlookStore>();

        public OutlookList<OutlookCategory> Categories { get; } = new OutlookList<OutlookCategory>();

        public OutlookFolder GetDefaultFolder(int number) => Stores[1].GetDefaultFolder(number);

        /// <summary>Entry ids are handed out when an item or folder is first stored.</summary>
        internal string NewEntryId() => "00000000MELNORIA" + (++_lastEntryId).ToString("D4");
    }

    public sealed class OutlookStore
    {
        internal OutlookStore(OutlookNamespace session, string displayName)
        {
            DisplayName = displayName;
            Root = new OutlookFolder(displayName) { Store = this, Parent = session, Session = session, EntryID = session.NewEntryId() };
        }

        public string DisplayName { get; }

        internal OutlookFolder Root { get; }

        internal Dictionary<int, OutlookFolder> Defaults { get; } = new Dictionary<int, OutlookFolder>();

        /// <summary>
        /// Only the six numbers set up in OutlookNamespace are found here, so a number such as
        /// Contacts (10) or Outbox (4), which Outlook answers with a folder, throws here.
        /// </summary>
        public OutlookFolder GetDefaultFolder(int number) =>
            Defaults.TryGetValue(number, out var folder) ? folder : throw new ArgumentException("no default folder " + number + " in this store");
    }

    public sealed class OutlookCategory
    {
        public string Name { get; set; }

        /// <summary>An OlCategoryColor number.</summary>
        public int Color { get; set; }
    }

    /// <summary>An Outlook collection that can also lose members (folders, attachments): 1-based Item(i) and indexer,
    /// Count, Remove(i), enumerable.</summary>
    public class OutlookList<T> : IEnumerable
    {
        internal readonly List<T> List = new List<T>();

        public int Count => List.Count;

        [IndexerName("Index")]
        public T this[int index] => List[index - 1];

        public T Item(int index) => List[index - 1];

        public void Remove(int index) => List.RemoveAt(index - 1);

        public T Add(T item)
        {
            List.Add(item);
            return item;
        }

        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }
}
