// Stand-in for SharePoint: lists, fields, items, content types, views and CAML queries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101, WebPartCatalog = 113 }

    public enum SPFieldType
    {
        Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7,
        Boolean = 8, Number = 9, Currency = 10, URL = 11, Computed = 12, File = 18, User = 20
    }

    public static class SPBuiltInFieldId
    {
        public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
    }

    public class SPListCollection : IEnumerable
    {
        private readonly SPWeb web;
        private readonly List<SPList> items = new List<SPList>();

        internal SPListCollection(SPWeb web) { this.web = web; }

        /// <summary>Throws where no list has that title.</summary>
        public SPList this[string title]
        {
            get
            {
                SPList list = TryGetList(title);
                if (list == null) throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + web.Url + "'.");
                return list;
            }
        }

        /// <summary>Throws where no list has that id.</summary>
        public SPList this[Guid id]
        {
            get
            {
                SPList list = items.FirstOrDefault(l => l.ID == id);
                if (list == null) throw new SPException("List does not exist.");
                return list;
            }
        }

        /// <summary>The list with that title, or null.</summary>
        public SPList TryGetList(string title)
        {
            return items.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase));
        }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            if (TryGetList(title) != null) throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
            SPList list = new SPList(web, title, templateType);
            items.Add(list);
            return list.ID;
        }

        public IEnumerator GetEnumerator() { return items.ToList().GetEnumerator(); }
    }

    public class SPList : SPSecurableObject
    {
        internal readonly List<SPListItem> AllItems = new List<SPListItem>();
        internal int LastItemId;

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public bool Hidden { get; set; }
        public bool ForceCheckout { get; set; }
        public SPListTemplateType BaseTemplate { get; private set; }
        public SPWeb ParentWeb { get; private set; }
        public SPFolder RootFolder { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPContentTypeCollection ContentTypes { get; private set; }
        public SPViewCollection Views { get; private set; }
        public DateTime LastItemModifiedDate { get; internal set; }

        internal SPList(SPWeb web, string title, SPListTemplateType templateType)
        {
            ID = Guid.NewGuid();
            ParentWeb = web;
            Title = title;
            BaseTemplate = templateType;
            LastItemModifiedDate = DateTime.Now;
            string urlName = templateType == SPListTemplateType.WebPartCatalog ? "_catalogs/wp"
                : templateType == SPListTemplateType.DocumentLibrary ? title : "Lists/" + title.Replace(" ", "");
            RootFolder = new SPFolder(this, null, urlName);
            // A new list here has only ID, Title, Created and Modified, plus FileLeafRef and
            // LinkFilename in libraries. SharePoint lists also carry fields such as Author and
            // Editor, which this stub's indexers reject with an exception.
            Fields = new SPFieldCollection();
            Fields.Add("ID", SPFieldType.Counter, false);
            // Only Title gets its built-in id here; ID, Created and Modified get a random id per
            // list, unlike SharePoint, where built-in fields keep fixed ids.
            Fields.Add(new SPField("Title", "Title", SPFieldType.Text) { Id = SPBuiltInFieldId.Title });
            Fields.Add("Created", SPFieldType.DateTime, false);
            Fields.Add("Modified", SPFieldType.DateTime, false);
            ContentTypes = new SPContentTypeCollection();
            ContentTypes.Add(new SPContentType(new SPContentTypeId("0x01"), ContentTypes, "Item"));
            if (templateType != SPListTemplateType.GenericList)
            {
                Fields.Add(new SPField("Name", "FileLeafRef", SPFieldType.File));
                Fields.Add(new SPField("Name (linked to document)", "LinkFilename", SPFieldType.Computed));
                ContentTypes.Add(new SPContentType(new SPContentTypeId("0x0101"), ContentTypes, "Document"));
            }
            Views = new SPViewCollection();
        }

        internal override SPSecurableObject ParentSecurable { get { return ParentWeb; } }
        internal override SPWeb Web { get { return ParentWeb; } }

        /// <summary>The list's items; in a library, its files.</summary>
        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this, AllItems.Where(i => i.Folder == null)); }
        }

        /// <summary>The items of the library's folders, at every level.</summary>
        public SPListItemCollection Folders
        {
            get { return new SPListItemCollection(this, AllItems.Where(i => i.Folder != null)); }
        }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = AllItems.FirstOrDefault(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        /// <summary>The items that the query's Where matches (all of them where it has none).</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            // Only the Where element is used. OrderBy in Query and ViewFields are ignored here,
            // whereas SharePoint sorts the result by OrderBy and returns only the ViewFields.
            XmlElement where = query.GetWhere();
            return new SPListItemCollection(this, AllItems.Where(i => i.Folder == null && (where == null || SPQuery.Matches(where, i))));
        }

        /// <summary>
        /// Does nothing here, so settings such as ForceCheckout apply as soon as they are set; in
        /// SharePoint they are saved only by Update.
        /// </summary>
        public void Update() { }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPList list;
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, IEnumerable<SPListItem> items)
        {
            this.list = list;
            this.items = items.ToList();
        }

        /// <summary>A new item of the list, stored by its Update.</summary>
        public SPListItem Add() { return new SPListItem(list); }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class SPListItem : SPSecurableObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public int ID { get; private set; }
        public SPList ParentList { get; private set; }
        public SPFolder Folder { get; internal set; }
        public SPFile File { get; internal set; }

        internal SPListItem(SPList list) { ParentList = list; }

        internal override SPSecurableObject ParentSecurable { get { return ParentList; } }
        internal override SPWeb Web { get { return ParentList.ParentWeb; } }

        /// <summary>The web-relative URL of the item's file or folder, or of its form.</summary>
        public string Url
        {
            get
            {
                if (File != null) return File.Url;
                if (Folder != null) return Folder.Url;
                return ParentList.RootFolder.Url + "/" + ID + "_.000";
            }
        }

        /// <summary>The value of the field with that display or internal name; throws where the list has no such field.</summary>
        public object this[string fieldName]
        {
            get { return Get(ParentList.Fields[fieldName]); }
            set { Set(ParentList.Fields[fieldName], value); }
        }

        /// <summary>
        /// This indexer has only a setter here; SharePoint can also read a value by field id.
        /// </summary>
        public object this[Guid fieldId]
        {
            set { Set(ParentList.Fields[fieldId], value); }
        }

        private void Set(SPField field, object value)
        {
            values[field.InternalName] = field.ToValue(value);
        }

        private object Get(SPField field)
        {
            if (field.InternalName == "ID") return ID;
            object value;
            return values.TryGetValue(field.InternalName, out value) ? value : null;
        }

        /// <summary>Stores the item, giving a new one its id.</summary>
        public void Update()
        {
            DateTime now = DateTime.Now;
            if (ID == 0)
            {
                ID = ++ParentList.LastItemId;
                values["Created"] = now;
                ParentList.AllItems.Add(this);
            }
            values["Modified"] = now;
            ParentList.LastItemModifiedDate = now;
        }

        /// <summary>Bytes the item takes: its file and the text of its values.</summary>
        internal long Size
        {
            get
            {
                long size = File == null ? 0 : File.Length;
                foreach (object value in values.Values)
                    if (value != null) size += 2 * Convert.ToString(value, CultureInfo.InvariantCulture).Length;
                return size;
            }
        }
    }

    public class SPField
    {
        public Guid Id { get; internal set; }
        public string Title { get; set; }
        public string InternalName { get; private set; }
        /// <summary>
        /// Always the internal name here; in SharePoint a field's static name can differ from it.
        /// </summary>
        public string StaticName { get { return InternalName; } }
        public SPFieldType Type { get; private set; }

        internal SPField(string title, string internalName, SPFieldType type)
        {
            Id = Guid.NewGuid();
            Title = title;
            InternalName = internalName;
            Type = type;
        }

        /// <summary>The value as the field's type holds it: dates parsed from CAML or text, numbers as double.</summary>
        internal object ToValue(object value)
        {
            if (value == null) return null;
            switch (Type)
            {
                case SPFieldType.DateTime:
                    if (value is DateTime) return value;
                    return string.IsNullOrEmpty(value.ToString()) ? null : (object)SPQuery.ParseDate(value.ToString());
                case SPFieldType.Number:
                case SPFieldType.Currency:
                case SPFieldType.Integer:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case SPFieldType.Boolean:
                    return value.ToString() == "1" || Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }
    }

    public class SPFieldText : SPField
    {
        internal SPFieldText(string title, string internalName) : base(title, internalName, SPFieldType.Text) { }
    }

    public class SPFieldLookup : SPField
    {
        internal SPFieldLookup(string title, string internalName) : base(title, internalName, SPFieldType.Lookup) { }
    }

    public class SPFieldCollection : IEnumerable
    {
        private readonly List<SPField> items = new List<SPField>();

        /// <summary>The field with that display or internal name; throws where there is none.</summary>
        public SPField this[string displayName]
        {
            get
            {
                SPField field = items.FirstOrDefault(f => f.Title == displayName) ?? items.FirstOrDefault(f => f.InternalName == displayName);
                if (field == null) throw new ArgumentException("Value does not fall within the expected range.", displayName);
                return field;
            }
        }

        public SPField this[Guid id]
        {
            get
            {
                SPField field = items.FirstOrDefault(f => f.Id == id);
                if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
                return field;
            }
        }

        /// <summary>Adds a field and returns its internal name (the display name, spaces encoded).</summary>
        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            // Only spaces are encoded here, and bRequired is ignored. SharePoint encodes other
            // special characters too and marks the field as required.
            string internalName = strDisplayName.Replace(" ", "_x0020_");
            // Only Text gets its own class here; SharePoint returns typed fields such as
            // SPFieldMultiLineText for Note and SPFieldNumber for Number.
            SPField field = type == SPFieldType.Text ? new SPFieldText(strDisplayName, internalName)
                : new SPField(strDisplayName, internalName, type);
            return Add(field);
        }

        public string AddLookup(string displayName, Guid lookupListId, bool bRequired)
        {
            // The list id and bRequired are ignored, so the field holds whatever value is set; in
            // SharePoint a lookup field is bound to that list.
            return Add(new SPFieldLookup(displayName, displayName.Replace(" ", "_x0020_")));
        }

        internal string Add(SPField field)
        {
            if (ContainsFieldWithStaticName(field.InternalName))
                throw new SPException("A duplicate field name \"" + field.InternalName + "\" was found.");
            items.Add(field);
            return field.InternalName;
        }

        public bool ContainsFieldWithStaticName(string staticName)
        {
            return items.Any(f => f.StaticName == staticName);
        }

        public SPField GetFieldByInternalName(string strName)
        {
            SPField field = items.FirstOrDefault(f => f.InternalName == strName);
            if (field == null) throw new ArgumentException("Value does not fall within the expected range.", strName);
            return field;
        }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    /// <summary>A content type id: hexadecimal, each child adding two digits or "00" and a GUID.</summary>
    public struct SPContentTypeId
    {
        private readonly string id;

        public SPContentTypeId(string id) { this.id = id.ToUpperInvariant().Replace("0X", "0x"); }

        public SPContentTypeId Parent
        {
            get
            {
                int length = id.Length >= 38 && id.Substring(id.Length - 34, 2) == "00" ? 34 : 2;
                return new SPContentTypeId(id.Length - length < 4 ? "0x" : id.Substring(0, id.Length - length));
            }
        }

        public static bool operator ==(SPContentTypeId a, SPContentTypeId b) { return a.id == b.id; }
        public static bool operator !=(SPContentTypeId a, SPContentTypeId b) { return a.id != b.id; }
        public override bool Equals(object obj) { return obj is SPContentTypeId && this == (SPContentTypeId)obj; }
        public override int GetHashCode() { return id == null ? 0 : id.GetHashCode(); }
        public override string ToString() { return id; }
    }

    public class SPContentType
    {
        public SPContentTypeId Id { get; private set; }

        public SPContentType(SPContentTypeId contentTypeId, SPContentTypeCollection contentTypes, string name)
        {
            // The collection and the name are ignored, so the content type keeps only its id;
            // SharePoint's content type also has a Name.
            Id = contentTypeId;
        }
    }

    public class SPContentTypeCollection : IEnumerable
    {
        private readonly List<SPContentType> items = new List<SPContentType>();

        public SPContentType Add(SPContentType contentType)
        {
            items.Add(contentType);
            return contentType;
        }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class SPView { }

    public class SPViewCollection
    {
        public SPView Add(string strViewName, StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged, bool bMakeViewDefault)
        {
            // Nothing is stored or used; in SharePoint this adds a view to the list.
            return new SPView();
        }
    }

    /// <summary>A CAML query: its Where is evaluated on each item (And, Or, Eq, Neq, Gt, Lt, Geq, Leq, Contains, BeginsWith, IsNull, IsNotNull).</summary>
    public class SPQuery
    {
        public string Query { get; set; }
        public string ViewFields { get; set; }

        internal XmlElement GetWhere()
        {
            if (string.IsNullOrEmpty(Query)) return null;
            XmlDocument document = new XmlDocument();
            document.LoadXml("<Query>" + Query + "</Query>");
            return document.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Where");
        }

        internal static bool Matches(XmlElement condition, SPListItem item)
        {
            List<XmlElement> children = condition.ChildNodes.OfType<XmlElement>().ToList();
            switch (condition.LocalName)
            {
                case "Where":
                case "And":
                    return children.All(c => Matches(c, item));
                case "Or":
                    return children.Any(c => Matches(c, item));
            }
            XmlElement fieldRef = children.FirstOrDefault(c => c.LocalName == "FieldRef");
            if (fieldRef == null) throw new SPException("The CAML element " + condition.LocalName + " has no FieldRef.");
            object actual = item[fieldRef.GetAttribute("Name")];
            if (actual is string && ((string)actual).Contains(";#"))
                actual = ((string)actual).Split(new[] { ";#" }, StringSplitOptions.None)[fieldRef.GetAttribute("LookupId") == "TRUE" ? 0 : 1];
            string actualText = actual == null ? "" : Convert.ToString(actual, CultureInfo.InvariantCulture);
            switch (condition.LocalName)
            {
                case "IsNull":
                    return actualText.Length == 0;
                case "IsNotNull":
                    return actualText.Length > 0;
            }
            XmlElement valueElement = children.FirstOrDefault(c => c.LocalName == "Value");
            if (valueElement == null) throw new SPException("The CAML element " + condition.LocalName + " has no Value.");
            if (actual == null) return condition.LocalName == "Neq";
            string text = valueElement.InnerText;
            switch (condition.LocalName)
            {
                case "Contains":
                    return actualText.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith":
                    return actualText.StartsWith(text, StringComparison.OrdinalIgnoreCase);
            }
            int comparison = Compare(actual, actualText, text, valueElement.GetAttribute("Type"));
            switch (condition.LocalName)
            {
                case "Eq": return comparison == 0;
                case "Neq": return comparison != 0;
                case "Gt": return comparison > 0;
                case "Lt": return comparison < 0;
                case "Geq": return comparison >= 0;
                case "Leq": return comparison <= 0;
            }
            // CAML elements such as In or DateRangesOverlap throw here, though SharePoint's
            // queries support them.
            throw new SPException("The CAML element " + condition.LocalName + " is not supported.");
        }

        private static int Compare(object actual, string actualText, string text, string type)
        {
            switch (type)
            {
                case "DateTime":
                    return Convert.ToDateTime(actual).CompareTo(ParseDate(text));
                case "Number":
                case "Counter":
                case "Integer":
                case "Currency":
                    return Convert.ToDouble(actual, CultureInfo.InvariantCulture).CompareTo(double.Parse(text, CultureInfo.InvariantCulture));
                case "Boolean":
                    return (actualText == "1" || actualText == "True").CompareTo(text == "1" || text.ToLowerInvariant() == "true");
                default:
                    return string.Compare(actualText, text, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Reads a date as CAML writes it (ISO 8601, with or without the space after the T), else as text.</summary>
        internal static DateTime ParseDate(string text)
        {
            DateTime date;
            if (DateTime.TryParseExact(text.Replace("T ", "T"), new[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return date;
            return DateTime.Parse(text, CultureInfo.CurrentCulture);
        }
    }
}
