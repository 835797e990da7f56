/*
 * Looks up localized strings in a resource set embedded in this assembly, whose base name is built
 * from the assembly's title attribute.
 */
using System;
using System.Threading;
using System.Resources;
using System.Reflection;

namespace SharePoint.Jalvaza.Sandbox.Core
{
    internal class LocalResourceManager
    {
        /// <summary>
        /// Returns a new resource manager instance
        /// </summary>
        public static LocalResourceManager Instance
        {
            // Every access creates a new instance; nothing is cached between calls.
            get
            {
                return new LocalResourceManager();
            }
        }

        /// <summary>
        /// Gets the resource associated with the given key for the configured display language. It throws exceptions if not defined resource is found.
        /// </summary>
        /// <param name="resourceName">Key to find the resource</param>
        /// <returns>String resource</returns>
        public string GetString(string resourceName)
        {
            // The assembly must carry an AssemblyTitleAttribute. The base name becomes
            // "<title>.Resources.Properties", and a new ResourceManager is built on every call and
            // queried with the current thread's UI culture.
            object[] titleAttributes = (GetType().Assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false));
            AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)titleAttributes[0];
            string resourceFileName = string.Format("{0}.Resources.Properties", titleAttribute.Title);
            ResourceManager resourceManager = new ResourceManager(resourceFileName, GetType().Assembly);
            return resourceManager.GetString(resourceName, Thread.CurrentThread.CurrentUICulture);
        }
    }
}
