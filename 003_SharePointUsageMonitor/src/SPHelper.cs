/*
 * Static helpers for SharePoint list access: building FieldRef markup from column display names,
 * reading item values with a default when a value is null, and formatting a DateTime as text. The
 * methods are independent and share no state.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;

namespace SharePoint.UsageMonitor
{
    public class SPHelper
    {
        public static string SetFieldRefs(SPList list,params string[] colNames)
        {
            return SetFieldRefs(list, colNames, false);
        }
        
        /// <summary>
        /// Each name is looked up in list.Fields and its InternalName is written out, so an unknown
        /// name fails at that lookup. With isLookUp set, each element also gets LookupId="TRUE".
        /// </summary>
        public static string SetFieldRefs(SPList list, string[] colNames, bool isLookUp)
        {
            StringBuilder sb = new StringBuilder();

            foreach (string fieldName in colNames)
            {
                sb.Append("<FieldRef Name=\"" + list.Fields[fieldName].InternalName + 
                    "\"" + (isLookUp?" LookupId=\"TRUE\" " : string.Empty) + "/>");
            }

            
            return sb.ToString();            
        }

        public static string GetStringValue(SPListItem item,string colName)
        {
            if (item[colName] != null)
                return item[colName].ToString();
            
            return string.Empty;
        }

        public static double GetDoubleValue(SPListItem item, string colName)
        {
            if (item[colName] != null)
                return Convert.ToDouble(item[colName]);

            return 0.00d;
        }

        /// <summary>
        /// The value is turned into text and then parsed back, so it goes through string date
        /// parsing.
        /// </summary>
        public static DateTime GetDateTimeValue(SPListItem item, string colName)
        {
            if (item[colName] != null)
                return Convert.ToDateTime(item[colName].ToString());

            return DateTime.MinValue;            
        }

        public static string ConvertToSPDateTime(DateTime dt)
        {
            return dt.ToString("yyyy-MM-ddT HH:mm:00Z");
        }
    }
}
