/*
 * Serves an assembly stored as a manifest resource of the executing assembly. The static
 * constructor hooks the current AppDomain's AssemblyResolve and ResourceResolve events, then loads
 * by the resource name. A failed bind of that name is answered by OnAssemblyResolve, which loads
 * the bytes QE.A returns for the resource stream. Later resource lookups are sent to the loaded
 * assembly when it lists the requested name.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;



namespace A
{
    class AssemblyInfoAttribute : Attribute {
        /// <summary>
        /// The argument is discarded; the attribute holds no state.
        /// </summary>
        public AssemblyInfoAttribute(string str) { }
    }

    internal class EmbeddedAssemblyResolver
    {
        private static readonly Assembly s_embeddedAssembly;

        /// <summary>
        /// Handlers are attached before Assembly.Load so that, if the runtime cannot bind the name,
        /// AssemblyResolve reaches OnAssemblyResolve during this call.
        /// </summary>
        static EmbeddedAssemblyResolver()
        {
            AppDomain.CurrentDomain.ResourceResolve += EmbeddedAssemblyResolver.OnResourceResolve;
            AppDomain.CurrentDomain.AssemblyResolve += EmbeddedAssemblyResolver.OnAssemblyResolve;
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string value = EmbeddedAssemblyResolver.GetResourceName(executingAssembly);
            EmbeddedAssemblyResolver.s_embeddedAssembly = Assembly.Load(value);
        }

        /// <summary>
        /// Calling this forces the static constructor, and so the event hooks, to run.
        /// </summary>
        internal static void Initialize()
        {
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string text = EmbeddedAssemblyResolver.GetResourceName(executingAssembly);
            // Prefix match, since the requested name may carry version or culture parts.
            if (args.Name.StartsWith(text))
            {
                Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(text);
                byte[] buffer = QE.A(97L, manifestResourceStream);
                return Assembly.Load(buffer);
            }
            return null;
        }

        private static string GetResourceName(Assembly assembly)
        {
            string text = assembly.FullName;
            int num = text.IndexOf(',');
            if (num >= 0)
            {
                text = text.Substring(0, num);
            }
            return text + "&";
        }

        private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            if (EmbeddedAssemblyResolver.s_embeddedAssembly != null)
            {
                string[] manifestResourceNames = EmbeddedAssemblyResolver.s_embeddedAssembly.GetManifestResourceNames();
                if (Array.IndexOf<string>(manifestResourceNames, args.Name) >= 0)
                {
                    return EmbeddedAssemblyResolver.s_embeddedAssembly;
                }
                return null;
            }
            // Reached only when s_embeddedAssembly is null, so null is returned.
            return EmbeddedAssemblyResolver.s_embeddedAssembly;
        }
    }
}
