// Stand-in for SharePoint: resource strings and encoding helpers.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>The folder of the farm's resource files (name.resx, name.culture.resx): the host's setting.</summary>
        public static string ResourcesDirectory { get; set; }

        /// <summary>
        /// Resolves "$Resources:file,key" (or "$Resources:key" from the default file) in the language's resource
        /// file, else the neutral one; any other text, or a key that no file holds, comes back as it is.
        /// </summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            const string prefix = "$Resources:";
            if (source == null || !source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return source;
            string file = defaultResourceFile;
            string key = source.Substring(prefix.Length).TrimEnd(';');
            int comma = key.IndexOf(',');
            if (comma >= 0)
            {
                file = key.Substring(0, comma);
                key = key.Substring(comma + 1);
            }
            string culture = new CultureInfo((int)language).Name;
            foreach (string name in new[] { file + "." + culture + ".resx", file + ".resx" })
            {
                string path = Path.Combine(ResourcesDirectory ?? "", name);
                if (!File.Exists(path)) continue;
                XmlDocument document = new XmlDocument();
                document.Load(path);
                foreach (XmlElement data in document.DocumentElement.GetElementsByTagName("data"))
                    if (data.GetAttribute("name") == key && data["value"] != null)
                        return data["value"].InnerText;
            }
            return source;
        }
    }

    public static class SPHttpUtility
    {
        /// <summary>Encodes text for a JavaScript string literal: any character that could end or break it becomes \uXXXX.</summary>
        public static string EcmaScriptStringLiteralEncode(string scriptLiteralToEncode)
        {
            if (scriptLiteralToEncode == null) return null;
            StringBuilder encoded = new StringBuilder();
            foreach (char c in scriptLiteralToEncode)
            {
                if (char.IsLetterOrDigit(c) || " .,-_:;/()[]!?@#$%*+=".IndexOf(c) >= 0)
                    encoded.Append(c);
                else
                    encoded.AppendFormat("\\u{0:x4}", (int)c);
            }
            return encoded.ToString();
        }
    }

    public static class SPEncode
    {
        public static string HtmlEncode(string str)
        {
            return HttpUtility.HtmlEncode(str);
        }
    }
}
