using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace Ralnevan.Communication.ScriptedCommands
{
    /// <summary>
    /// Provides various convenient methods for accessing embedded resources.
    /// </summary>
    internal static class ResourceUtil
    {
        #region Public Methods

        /// <summary>
        /// Gets the names of all of the embedded resources.
        /// </summary>
        /// <remarks>
        /// The embedded resources are obtained from the currently executing assembly.
        /// </remarks>
        /// <returns>The embedded resource names.</returns>
        public static string[] GetEmbeddedResourceNames()
        {
            // The executing assembly is this library, not the caller's assembly.
            return GetEmbeddedResourceNames(Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Gets the names of all of the embedded resources for the given assembly.
        /// </summary>
        /// <returns>The embedded resource names.</returns>
        public static string[] GetEmbeddedResourceNames(Assembly assembly)
        {
            return assembly.GetManifestResourceNames();
        }

        /// <summary>
        /// Finds up to the specified number of embedded resource name matching the
        /// the search pattern.
        /// </summary>
        /// <param name="regexNamePattern">The regular expression search pattern.</param>
        /// <param name="num">The maximum number of search result expected.</param>
        /// <returns>An array of embedded resource names that match the pattern.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="regexNamePattern"/> is null.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="regexNamePattern"/> is not a
        /// valid regular expression pattern.</exception>
        public static string[] SearchEmbeddedResourceName(string regexNamePattern, int num)
        {
            return SearchEmbeddedResourceName(Assembly.GetExecutingAssembly(), regexNamePattern, num);
        }

        /// <summary>
        /// Finds up to the specified number of embedded resource name matching the
		/// the search pattern.
        /// </summary>
        /// <param name="regexNamePattern">The regular expression search pattern.</param>
        /// <param name="num">The maximum number of search result expected.</param>
        /// <returns>An array of embedded resource names that match the pattern.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="regexNamePattern"/> is null.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="regexNamePattern"/> is not a
        /// valid regular expression pattern.</exception>
        public static string[] SearchEmbeddedResourceName(Assembly assembly, string regexNamePattern, int num)
        {
            // Get names of all embedded resources.
            var resourceNames = GetEmbeddedResourceNames(assembly);
            List<string> targetNames = new List<string>();
            foreach (var name in resourceNames)
            {
                // The pattern is unanchored and case-insensitive, so "getfiles" matches any
                // resource name containing "GetFiles".
                if (Regex.Match(name, regexNamePattern, RegexOptions.IgnoreCase).Success)
                {
                    targetNames.Add(name);
                    // A num of zero or less means no limit. Otherwise the search stops after num
                    // matches, in manifest order.
                    if ((num > 0) && (targetNames.Count == num)) break;
                }
            }
            return targetNames.ToArray();
        }

        /// <summary>
        /// Gets the text of the resource with the given resourceName.
        /// </summary>
        /// <remarks>
        /// The resource is assumed to be contained in the <paramref name="assembly" />.
        /// </remarks>
        /// <param name="assembly">The assembly containing the desired embedded resource.</param>
        /// <param name="resourceName">Name of the resource.</param>
        /// <returns>The resource text.</returns>
        public static string GetTextEmbeddedResource(Assembly assembly, string resourceName)
        {
            string resourceText = null;

            // GetManifestResourceStream returns null for an unknown name, and the StreamReader
            // constructor then throws ArgumentNullException. The encoding is detected from a byte
            // order mark, with UTF-8 as the default.
            using (StreamReader textStreamReader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
			{
                resourceText = textStreamReader.ReadToEnd();
				textStreamReader.Close();
			}

            return resourceText;
        }

        /// <summary>
        /// Gets the text of the resource with the given resourceName.
        /// </summary>
        /// <remarks>
        /// The resource is assumed to be contained in the <b>currently executing</b> default assembly.
        /// </remarks>
        /// <param name="resourceName">Name of the resource.</param>
        /// <returns>The resource text.</returns>
        public static string GetTextEmbeddedResource(string resourceName)
        {
            return GetTextEmbeddedResource(Assembly.GetExecutingAssembly(), resourceName);
        }

        public static string GetUtf8EmbeddedResource(Assembly assembly, string resourceName)
        {
            string resourceText = null;
            // Same as GetTextEmbeddedResource but with UTF-8 passed explicitly.
            using (StreamReader textStreamReader = new StreamReader(assembly.GetManifestResourceStream(resourceName), Encoding.UTF8)) {
                resourceText = textStreamReader.ReadToEnd();
                textStreamReader.Close();
            }
            return resourceText;
        }

        public static string GetUtf8EmbeddedResource(string resourceName)
        {
            return GetUtf8EmbeddedResource(Assembly.GetExecutingAssembly(), resourceName);
        }

        #endregion Public Methods
    }
}
