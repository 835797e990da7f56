using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharePoint.Tests
{
    /// <summary>Finds the project's files from the tests' own source folder.</summary>
    internal static class Paths
    {
        public static readonly string Root = Path.GetDirectoryName(Here());

        private static string Here([CallerFilePath] string file = null)
        {
            return Path.GetDirectoryName(file);
        }
    }
}
