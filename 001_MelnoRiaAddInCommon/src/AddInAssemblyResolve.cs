/*
 * Resolves assembly loads the runtime could not satisfy for the current AppDomain. A requested
 * name is matched first against assemblies already loaded, then against a same-named .dll beside
 * this add-in's own assembly.
 */
using System;
using System.Reflection;
using System.Threading;

namespace MelnoRia.AddIn.Common
{
    public static class AddInAssemblyResolve
    {
        private static int _registered;

        public static void EnsureRegistered()
        {
            // Exchange returns the old flag, so only the first caller subscribes the handler.
            if (Interlocked.Exchange(ref _registered, 1) == 1)
                return;

            AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
        }

        private static Assembly? OnResolve(object? sender, ResolveEventArgs args)
        {
            try
            {
                var assemblyName = new AssemblyName(args.Name);
                var simpleName = assemblyName.Name;
                if (string.IsNullOrEmpty(simpleName))
                    return null;

                // The match is by simple name only and ignores case, so any loaded version
                // satisfies the request.
                foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (string.Equals(loaded.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase))
                        return loaded;
                }

                // Probing uses this assembly's folder rather than the host process's.
                var directory = System.IO.Path.GetDirectoryName(typeof(AddInAssemblyResolve).Assembly.Location);
                if (string.IsNullOrEmpty(directory))
                    return null;

                var candidate = System.IO.Path.Combine(directory, simpleName + ".dll");
                if (!System.IO.File.Exists(candidate))
                    return null;

                return Assembly.LoadFrom(candidate);
            }
            catch
            {
                return null;
            }
        }
    }
}
