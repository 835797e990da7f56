using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace SharePoint.UsageMonitor
{    
    /// <summary>
    /// This class generate the HTML code for embedding the FusionCharts chart
    /// </summary>
    public class Chart
    {        
        //data members that need to be set
        public string Caption;
        public string SubCaption;
        public string XAxisName;
        public string YAxisName;
        public int YAxisMinValue;
        public int YAxisMaxValue;
        public int DecimalPrecision;
        public int FormatNumberScale;
        public string NumberPrefix;
        public bool ShowNames;
        public bool ShowValues;
        public bool ShowAlternateHGridColor;
        public string AlternateHGridColor;
        public string DivLineColor;
        public int DivLineAlpha;
        public int AlternateHGridAlpha;
        public int Width;
        public int Height;
        public string AnchorBorderColor;

        //it contains the data for the bars or lines
        public List<ChartData> Data = new List<ChartData>();

        /// <summary>
        /// The chart XML is placed, attribute-encoded, in the FlashVars value after "&amp;dataXML=",
        /// so a double quote or ampersand in a caption or data name stays text. The chart width and
        /// height are passed both as object attributes and as query values of the movie URL.
        /// </summary>
        public string ToHTML()
        {
            StringBuilder content = new StringBuilder();            

            //this code will embed the flash object on the page            
            content.Append("<object " +
                    "classid=\"clsid:D27CDB6E-AE6D-11cf-96B8-444553540000\" " +
                    "codebase=\"http://download.macromedia.com/pub/shockwave/cabs/flash/swflash.cab#version=6,0,0,0\" " +
                    "width=\"" + Width + "\" height=\"" + Height + "\" id=\"OBJECT1\"> " +
                    "<param name=\"movie\" value=\"../_layouts/SharePoint.UsageMonitor/Charts/FCF_Line.swf?chartWidth=" + Width + "&chartHeight=" + Height + "\" /> " +
                    "<param name=\"FlashVars\" value=\"&dataXML=" + HttpUtility.HtmlAttributeEncode(ToXML()) + "\"> " +
                    "<param name=\"quality\" value=\"high\" />" +
                    " </object>");

            return content.ToString();
        }

        /// <summary>
        /// This function generates the entire XML String with all of the given properties along 
        /// with the data.
        /// </summary>
        public string ToXML()
        {
            StringBuilder content = new StringBuilder();

            // Booleans are written as 1 or 0. Animation, shadow and limits are always off, and the
            // number suffix is always MB whatever the data holds.
            content.Append("<graph caption='" + Caption + "' subcaption='" + SubCaption + "' " +
            "xAxisName='" + XAxisName + "' yAxisMinValue='" + YAxisMinValue + "' yAxisMaxValue='" + YAxisMaxValue +
            "' yAxisName='" + YAxisName + "' decimalPrecision='" + DecimalPrecision + "' " +
            "formatNumberScale='" + FormatNumberScale + "' numberPrefix='" + NumberPrefix + "' " +
            "showNames='" + (ShowNames ? 1 : 0) + "' showValues='" + (ShowValues ? 1 : 0) + "' showAlternateHGridColor='" + (ShowAlternateHGridColor ? 1 : 0) +
            "' AlternateHGridColor='" + AlternateHGridColor + "' " +
            "divLineColor='" + DivLineColor + "' divLineAlpha='" + DivLineAlpha + "' " +
            "animation='0' showShadow='0' showLimits='0' anchorBorderColor='" + AnchorBorderColor + "' numberSuffix='MB' " +
            "alternateHGridAlpha='" + AlternateHGridAlpha + "'>");

            // Points are written in list order, and the line chart plots them in that order. An
            // empty Data list gives a graph element with no set children.
            foreach (ChartData cd in Data)            
            {
                content.Append(cd.ToXml());
            }

            content.Append("</graph>");

            return content.ToString();
        }
    }
}
