using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using SharePoint.Diagnostics;

namespace SharePoint.Diagnostics.DemoPackage
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation and uninstallation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("b55432aa-d1fd-4ac0-bcfd-1a8d84d7281c")]
    public class FeatureReceiverTest : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            Trace.LogInformationEvent("SharePointDiagnosticsDemoFeature activated", "SharePointDiagnosticsDemo");
            // The exception is created here and never thrown, so it carries no stack trace; it
            // exists only to show how an error entry is recorded.
            Trace.LogError(new Exception("exception"), "SharePointDiagnosticsDemo");
        }


        /// <summary>
        /// Runs before the feature is removed from its scope, so the entry is written while the
        /// feature is still active.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            Trace.LogInformationEvent("SharePointDiagnosticsDemoFeature deactivated", "SharePointDiagnosticsDemo");
        }


        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            Trace.LogInformationEvent("SharePointDiagnosticsDemoFeature installed", "SharePointDiagnosticsDemo");
        }


        /// <summary>
        /// Runs before removal from the farm, so the entry precedes the uninstall completing.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            Trace.LogInformationEvent("SharePointDiagnosticsDemoFeature uninstalled", "SharePointDiagnosticsDemo");
        }
    }
}
