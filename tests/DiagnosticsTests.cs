/*
 * Checks that an exception passed to the program's Trace.LogError reaches the System.Diagnostics
 * listeners as exactly one entry, and that the entry carries the exception's type, its message and
 * a stack trace naming the throwing test method.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace SharePoint.Tests
{
    public class DiagnosticsTests
    {
        /// <summary>
        /// Keeps only whole lines written to the trace. Write is ignored, and the categorized
        /// overload stores the entry as "category|message".
        /// </summary>
        private class Recorder : TraceListener
        {
            public readonly List<string> Entries = new List<string>();
            public override void Write(string message) { }
            public override void WriteLine(string message) { Entries.Add(message); }
            public override void WriteLine(string message, string category) { Entries.Add(category + "|" + message); }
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
                // Trace.Listeners is process-wide, so the recorder is removed even when logging
                // throws; otherwise it would collect other tests' output.
                System.Diagnostics.Trace.Listeners.Remove(recorder);
            }

            string entry = Assert.Single(recorder.Entries);
            Assert.Contains(" Error System.InvalidOperationException: thrown" + Environment.NewLine, entry);
            // The test's name can only appear through the stack trace, because the exception is
            // thrown inside this method.
            Assert.Contains(nameof(ErrorEntryCarriesTheStackTraceWhereThereIsOne), entry);
        }
    }
}
