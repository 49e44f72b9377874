using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WhatsAppClientApp.Classes.Helpers
{
    /// <summary>
    /// Reads resources embedded under the WhatsAppClientApp.Resources prefix, from this assembly or
    /// from another loaded assembly.
    /// </summary>
    public static class ResourceHelper
    {
        /// <summary>
        /// Reads the content of an embedded resource as a string from any assembly.
        /// </summary>
        /// <param name="resourceName">Name of the resource (e.g., "Script.js").</param>
        /// <param name="assemblyName">Name of the assembly (e.g., "AnotherAssembly"). If null or empty, uses the current assembly.</param>
        /// <returns>The content of the resource as a string.</returns>
        public static string ReadEmbeddedResource(string resourceName, string assemblyName = null)
        {
            Assembly assembly = null;

            // A named assembly is found only if it is already loaded in the AppDomain. This method
            // never loads it.
            if (string.IsNullOrEmpty(assemblyName))
            {
                // Use the current assembly
                assembly = Assembly.GetExecutingAssembly();
            }
            else
            {
                // Get all loaded assemblies
                assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == assemblyName);
            }

            if (assembly == null)
            {
                throw new InvalidOperationException($"Assembly '{assemblyName}' not found.");
            }

            // Determine the default namespace for the resource
            if (!resourceName.StartsWith("WhatsAppClientApp.Resources"))
            {
                // A short name such as "Install.sql" becomes
                // "WhatsAppClientApp.Resources.Install.sql". The prefix is added even when another
                // assembly is searched.
                resourceName = $"WhatsAppClientApp.Resources.{resourceName}";
            }

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException($"Resource '{resourceName}' not found in assembly '{assembly.FullName}'.");
                }

                // StreamReader detects a byte order mark and otherwise reads the content as UTF-8.
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Prints all embedded resources in the specified assembly.
        /// </summary>
        /// <param name="assemblyName">Name of the assembly to list resources from. If null or empty, uses the current assembly.</param>
        public static void ListAllResources(string assemblyName = null)
        {
            Assembly assembly = null;

            if (string.IsNullOrEmpty(assemblyName))
            {
                assembly = Assembly.GetExecutingAssembly();
            }
            else
            {
                assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == assemblyName);
            }

            if (assembly == null)
            {
                // Unlike ReadEmbeddedResource, a missing assembly here is only logged and never
                // throws.
                AppLogger.Warn($"Assembly '{assemblyName}' not found when listing resources.");
                return;
            }

            foreach (var res in assembly.GetManifestResourceNames())
            {
                AppLogger.Info($"Embedded resource: {res}");
            }
        }


    }
}
