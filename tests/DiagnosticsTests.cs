using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace SharePoint.Tests
{
    public class DiagnosticsTests
    {
        private class Recorder : TraceListener
        {
            public readonly List<string> Entries = new List<string>();
            public override void Write(string message) { }
            public override void WriteLine(string message) { Entries.Add(message); }
            public override void WriteLine(string message, string category) { Entries.Add(category + "|" + message); }
        }

        [Fact]
        public void DemoReceiverRecordsOneEntryForEachEvent()
        {
            SPFarm farm = SPFarm.Create();
            SPSite site = new SPWebApplication(farm, "Content", 1).Sites.Add("/", "user", "user@example.com");
            Recorder recorder = new Recorder();
            System.Diagnostics.Trace.Listeners.Add(recorder);
            try
            {
                SPFeatureDefinition definition = farm.FeatureDefinitions.Add(Paths.Feature("004_SharePointDiagnosticsDemoPackage", "DiagnosticsDemo"));
                site.RootWeb.Features.Add(definition.Id);
                site.RootWeb.Features.Remove(definition.Id);
                farm.FeatureDefinitions.Remove(definition.Id);
            }
            finally
            {
                System.Diagnostics.Trace.Listeners.Remove(recorder);
            }

            Assert.Equal(5, recorder.Entries.Count);
            Assert.All(recorder.Entries, e => Assert.StartsWith("SharePointDiagnosticsDemo|", e));
            Assert.Matches(@"\|\d{4}-\d\d-\d\d \d\d:\d\d:\d\d Information SharePointDiagnosticsDemoFeature installed$", recorder.Entries[0]);
            Assert.EndsWith(" Information SharePointDiagnosticsDemoFeature activated", recorder.Entries[1]);
            Assert.EndsWith(" Error System.Exception: exception", recorder.Entries[2]);
            Assert.EndsWith(" Information SharePointDiagnosticsDemoFeature deactivated", recorder.Entries[3]);
            Assert.EndsWith(" Information SharePointDiagnosticsDemoFeature uninstalled", recorder.Entries[4]);
        }

        [Fact]
        public void ErrorEntryCarriesTheStackTraceWhereThereIsOne()
        {
            Recorder recorder = new Recorder();
            System.Diagnostics.Trace.Listeners.Add(recorder);
            try
            {
                try { throw new InvalidOperationException("thrown"); }
                catch (Exception ex) { SharePoint.Diagnostics.Trace.LogError(ex, "Tests"); }
            }
            finally
            {
                System.Diagnostics.Trace.Listeners.Remove(recorder);
            }

            string entry = Assert.Single(recorder.Entries);
            Assert.Contains(" Error System.InvalidOperationException: thrown" + Environment.NewLine, entry);
            Assert.Contains(nameof(ErrorEntryCarriesTheStackTraceWhereThereIsOne), entry);
        }
    }
}
