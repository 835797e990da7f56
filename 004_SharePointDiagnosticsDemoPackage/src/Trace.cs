using System;

namespace SharePoint.Diagnostics
{
    /// <summary>
    /// Records diagnostics entries through System.Diagnostics.Trace, so that every configured
    /// trace listener receives them. Each entry is one line: its time, its level, and its message,
    /// written under its category.
    /// </summary>
    public static class Trace
    {
        public static void LogInformationEvent(string message, string category)
        {
            Write("Information", message, category);
        }

        /// <summary>
        /// The entry carries the exception's type and message, and its stack trace where it has one.
        /// </summary>
        public static void LogError(Exception exception, string category)
        {
            string message = exception.GetType().FullName + ": " + exception.Message;
            if (!string.IsNullOrEmpty(exception.StackTrace))
                message += Environment.NewLine + exception.StackTrace;
            Write("Error", message, category);
        }

        private static void Write(string level, string message, string category)
        {
            System.Diagnostics.Trace.WriteLine(
                string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, level, message), category);
        }
    }
}
