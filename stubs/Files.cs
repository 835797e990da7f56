// Stand-in for SharePoint: folders and files of document libraries, with check-out and check-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    public enum SPCheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }

    public enum SPFileLevel { Published = 1, Draft = 2, Checkout = 255 }

    public class SPFolder
    {
        public string Name { get; private set; }
        /// <summary>The web-relative URL, such as "Style Library/Jalvaza".</summary>
        public string Url { get; private set; }
        public SPList ParentList { get; private set; }
        public SPFolder ParentFolder { get; private set; }
        public SPFileCollection Files { get; private set; }
        public SPFolderCollection SubFolders { get; private set; }
        /// <summary>The folder's list item; null for a list's root folder.</summary>
        public SPListItem Item { get; internal set; }
        internal bool IsRootFolder { get { return ParentFolder == null; } }

        internal SPFolder(SPList list, SPFolder parent, string name)
        {
            ParentList = list;
            ParentFolder = parent;
            Name = name.Substring(name.LastIndexOf('/') + 1);
            Url = parent == null ? name : parent.Url + "/" + name;
            Files = new SPFileCollection(this);
            SubFolders = new SPFolderCollection(this);
        }
    }

    public class SPFolderCollection : IEnumerable
    {
        private readonly SPFolder parent;
        private readonly List<SPFolder> items = new List<SPFolder>();

        internal SPFolderCollection(SPFolder parent) { this.parent = parent; }

        public int Count { get { return items.Count; } }

        /// <summary>The sub-folder with that name, or null.</summary>
        public SPFolder this[string name]
        {
            get { return items.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>Creates a sub-folder, with its list item.</summary>
        public SPFolder Add(string name)
        {
            if (this[name] != null) throw new SPException("A folder named " + name + " already exists.");
            SPFolder folder = new SPFolder(parent.ParentList, parent, name);
            folder.Item = new SPListItem(parent.ParentList) { Folder = folder };
            folder.Item["Title"] = name;
            folder.Item.Update();
            items.Add(folder);
            return folder;
        }

        public IEnumerator GetEnumerator() { return items.ToList().GetEnumerator(); }
    }

    public class SPFileCollection : IEnumerable
    {
        private readonly SPFolder folder;
        private readonly List<SPFile> items = new List<SPFile>();

        internal SPFileCollection(SPFolder folder) { this.folder = folder; }

        /// <summary>The file with that name, or null.</summary>
        public SPFile this[string name]
        {
            get { return items.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>Adds a file with its item; in a library that forces check-out it stays checked out to the current user.</summary>
        public SPFile Add(string urlOfFile, byte[] file)
        {
            string name = urlOfFile.Substring(urlOfFile.LastIndexOf('/') + 1);
            if (this[name] != null) throw new SPException("A file with the name " + folder.Url + "/" + name + " already exists.");
            SPFile added = new SPFile(folder, name, file);
            added.Item = new SPListItem(folder.ParentList) { File = added };
            added.Item["FileLeafRef"] = name;
            added.Item["LinkFilename"] = name;
            added.Item.Update();
            if (folder.ParentList.ForceCheckout) added.CheckOut();
            items.Add(added);
            return added;
        }

        public IEnumerator GetEnumerator() { return items.ToList().GetEnumerator(); }
    }

    public class SPFile
    {
        public enum SPCheckOutType { Online, Offline, None }

        private byte[] content;

        public string Name { get; private set; }
        public SPFolder ParentFolder { get; private set; }
        public SPListItem Item { get; internal set; }
        public SPUser CheckedOutByUser { get; private set; }
        public SPFileLevel Level { get; private set; }
        public DateTime TimeLastModified { get; private set; }

        public string Url { get { return ParentFolder.Url + "/" + Name; } }
        public long Length { get { return content.Length; } }
        /// <summary>
        /// This is never Offline here, because CheckOut always makes an online check-out.
        /// </summary>
        public SPCheckOutType CheckOutType { get { return CheckedOutByUser == null ? SPCheckOutType.None : SPCheckOutType.Online; } }

        internal SPFile(SPFolder folder, string name, byte[] content)
        {
            ParentFolder = folder;
            Name = name;
            this.content = content;
            Level = SPFileLevel.Published;
            TimeLastModified = DateTime.Now;
        }

        public byte[] OpenBinary() { return (byte[])content.Clone(); }

        public void SaveBinary(byte[] file)
        {
            content = (byte[])file.Clone();
            TimeLastModified = DateTime.Now;
            Item.Update();
        }

        public void CheckOut()
        {
            if (CheckedOutByUser != null) throw new SPException("The file " + Url + " is checked out to " + CheckedOutByUser.LoginName + ".");
            CheckedOutByUser = ParentFolder.ParentList.ParentWeb.CurrentUser;
            Level = SPFileLevel.Checkout;
        }

        public void CheckIn(string comment, SPCheckinType checkinType)
        {
            if (CheckedOutByUser == null) throw new SPException("The file " + Url + " is not checked out.");
            CheckedOutByUser = null;
            Level = checkinType == SPCheckinType.MinorCheckIn ? SPFileLevel.Draft : SPFileLevel.Published;
        }

        /// <summary>
        /// Does nothing in this stub; in SharePoint, Update saves changes to the file's properties.
        /// </summary>
        public void Update() { }
    }
}
