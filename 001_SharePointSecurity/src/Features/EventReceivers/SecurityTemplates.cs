using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using System.Web;

namespace SharePoint.Security.Features.EventReceivers
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation and uninstallation.
    /// </summary>
    public class SecurityTemplates : SPFeatureReceiver
    {
        /// <summary>
        /// Runs once the feature is on; the cast assumes the feature is web-scoped, so its parent
        /// is an SPWeb. The template file sits in the feature's own folder, and the "Activate"
        /// property names which template in it to apply.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Obtain the site.
            SPWeb site = (SPWeb)properties.Feature.Parent;

            // Load the security template definition.
            string xmlFile = properties.Definition.RootDirectory + "\\" + "Template.xml";

            // Obtain the activate template value.
            string activate = properties.Definition.Properties["Activate"].Value;

            // Apply the security template.
            Templates.ApplySecurityTemplate(site, xmlFile, activate);
        }

        /// <summary>
        /// Runs before the feature is removed, so the site is still reachable. It uses the same
        /// Template.xml but applies the template named by the "Deactivate" property.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Obtain the site.
            SPWeb site = (SPWeb)properties.Feature.Parent;

            // Load the security template definition.
            string xmlFile = properties.Definition.RootDirectory + "\\" + "Template.xml";

            // Obtain the deactivate template value.
            string deactivate = properties.Definition.Properties["Deactivate"].Value;

            // Apply the security template.
            Templates.ApplySecurityTemplate(site, xmlFile, deactivate);
        }

        public override void FeatureInstalled( SPFeatureReceiverProperties properties )
        {
        }

        public override void FeatureUninstalling( SPFeatureReceiverProperties properties )
        {
        }
    }
}
