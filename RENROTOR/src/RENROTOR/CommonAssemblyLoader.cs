using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace RENROTOR
{
    internal static class HPSACommon
    {
        /// <summary>
        /// The folder the shared assemblies are loaded from.
        /// </summary>
        public static string ParentPath { get; set; }
    }

    /// <summary>
    /// Resolves the named assemblies from HPSACommon.ParentPath when the runtime does not find
    /// them beside the program.
    /// </summary>
    internal static class CommonAssemblyLoader
    {
        private static List<string> _assemblies = new List<string>();

        public static void Initialize(List<string> assemblies)
        {
            _assemblies = assemblies;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string fileName = new AssemblyName(args.Name).Name + ".dll";
            if (!_assemblies.Exists(a => string.Equals(a, fileName, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            string path = Path.Combine(HPSACommon.ParentPath.Replace('\\', Path.DirectorySeparatorChar), fileName);
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}
