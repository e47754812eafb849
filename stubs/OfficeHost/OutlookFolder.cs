using System;
using System.Collections.Generic;
using System.Linq;

namespace OfficeHost
{
    /// <summary>A folder of one store: its items, its subfolders and the item type it holds (0 mail, 1 appointments,
    /// 3 tasks).</summary>
    public sealed class OutlookFolder
    {
        /// <summary>The items stored here; Items gives a fresh view of them, as Outlook does on each call.</summary>
        internal readonly List<OutlookItem> Contents = new List<OutlookItem>();

        public OutlookFolder(string name, int defaultItemType = 0)
        {
            Name = name;
            DefaultItemType = defaultItemType;
            Folders = new OutlookFolders(this);
        }

        public string Name { get; set; }

        public string EntryID { get; internal set; }

        public int DefaultItemType { get; }

        public OutlookFolders Folders { get; }

        public OutlookItems Items => new OutlookItems(this);

        /// <summary>The parent folder; the namespace for a store's root.</summary>
        public object Parent { get; internal set; }

        public OutlookStore Store { get; internal set; }

        internal OutlookNamespace Session { get; set; }

        public void Delete() => ((OutlookFolder)Parent).Folders.List.Remove(this);
    }

    public sealed class OutlookFolders : OutlookList<OutlookFolder>
    {
        private readonly OutlookFolder _owner;

        internal OutlookFolders(OutlookFolder owner)
        {
            _owner = owner;
        }

        /// <summary>A new subfolder holds the parent's item type; names are unique among siblings.</summary>
        public OutlookFolder Add(string name)
        {
            if (List.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A folder named '" + name + "' already exists in " + _owner.Name + ".");
            return Add(new OutlookFolder(name, _owner.DefaultItemType));
        }

        public new OutlookFolder Add(OutlookFolder folder)
        {
            folder.Parent = _owner;
            folder.Store = _owner.Store;
            folder.Session = _owner.Session;
            folder.EntryID = _owner.Session.NewEntryId();
            return base.Add(folder);
        }
    }
}
