// Stand-in (see README): the part of .NET's AssemblyLoadContext that both programs call, over the AppDomain of
// .NET Framework 4.8 under Mono.
using System.Reflection;

namespace System.Runtime.Loader
{
    internal sealed class AssemblyLoadContext
    {
        public static AssemblyLoadContext Default { get; } = new();

        /// <summary>Asked for an assembly that could not be found.</summary>
        public event Func<AssemblyLoadContext, AssemblyName, Assembly> Resolving
        {
            add => AppDomain.CurrentDomain.AssemblyResolve += (_, args) => value(this, new AssemblyName(args.Name));
            remove => throw new NotSupportedException();
        }

        public Assembly LoadFromAssemblyPath(string assemblyPath) => Assembly.LoadFrom(assemblyPath);
    }
}
