/*
 * Checks that activating the site-collection feature publishes only the files under the Style
 * Library's Jalvaza folder and fills the web part gallery with readable titles and descriptions.
 * It also checks that the web part properties report localized editor names and descriptions. Both
 * tests work on the team site that Host exposes after Host.Start.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using SharePoint.Jalvaza.Sandbox.CommentsWebPart;
using SharePoint.Jalvaza.Sandbox.DataViewWebPart;
using Xunit;

namespace SharePoint.Tests
{
    public class JalvazaTests
    {
        /// <summary>
        /// Feature activated on the site collection, not the web, in the first test.
        /// </summary>
        private static readonly Guid FeatureId = new Guid("55cfad53-ccf2-4428-a3bb-04226b586baf");

        [Fact]
        public void MainFeatureChecksInJalvazaFilesAndLocalizesTheGallery()
        {
            Host.Start();
            SPWeb web = Host.TeamSite;
            SPFolder styleLibrary = web.Lists["Style Library"].RootFolder;
            // Lies directly in the Style Library, outside the Jalvaza folder, so it is the control
            // case: activation must leave it checked out.
            SPFile outside = styleLibrary.Files.Add("outside.css", Encoding.UTF8.GetBytes("/* */"));
            SPFile nested = web.GetFolder("Style Library/Jalvaza/JalvazaDataView/XSL").Files.Add("news.xsl", Encoding.UTF8.GetBytes("<xsl/>"));
            // Precondition: a newly added file starts checked out, so any published level seen
            // afterwards can only come from the feature activation.
            Assert.Equal(SPFileLevel.Checkout, nested.Level);

            web.Site.Features.Add(FeatureId);

            // Covers every file whose URL starts with the Jalvaza prefix, including the nested XSL
            // file added above.
            Assert.All(web.Lists["Style Library"].Items.Cast<SPListItem>().Select(i => i.File).Where(f => f.Url.StartsWith("Style Library/Jalvaza/")),
                f => Assert.Equal(SPFileLevel.Published, f.Level));
            Assert.Equal(SPFileLevel.Checkout, outside.Level);
            // Gallery entries are read by position, so the Comments web part must come first and
            // the data view second.
            SPListItem[] gallery = web.GetCatalog(SPListTemplateType.WebPartCatalog).Items.Cast<SPListItem>().ToArray();
            Assert.Equal(new object[] { "Comments", "Displays comments" }, new[] { gallery[0]["Title"], gallery[0]["WebPartDescription"] });
            Assert.Equal(new object[] { "Data view", "Depiction of query sources using XSLT. Only for sharepoint designer experienced users." },
                new[] { gallery[1]["Title"], gallery[1]["WebPartDescription"] });
        }

        [Fact]
        public void PropertyAttributesGiveTheirLocalizedNames()
        {
            // TypeDescriptor returns the attributes declared on the property, which is what the
            // web part editor reads for its labels.
            PropertyDescriptor list = TypeDescriptor.GetProperties(typeof(CommentsWebPart))["CommentsListName"];
            Assert.Equal("Commentlist", ((WebDisplayNameAttribute)list.Attributes[typeof(WebDisplayNameAttribute)]).DisplayName);
            Assert.Equal("Select a list that is configured for comments", ((WebDescriptionAttribute)list.Attributes[typeof(WebDescriptionAttribute)]).Description);
            PropertyDescriptor debug = TypeDescriptor.GetProperties(typeof(DataViewWebPart))["DebugMode"];
            Assert.Equal("Debug mode", ((WebDisplayNameAttribute)debug.Attributes[typeof(WebDisplayNameAttribute)]).DisplayName);
        }
    }
}
