using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Unity.IL2CPP.Common;

namespace UnityLinker
{
    /// <summary>
    /// Records which symbol format was loaded for each assembly, alongside the reader kept by the
    /// base store.
    /// </summary>
    public class UnityAnnotationStore : Mono.Linker.AnnotationStore
    {
        readonly Dictionary<AssemblyDefinition, SymbolType> symbol_types = new Dictionary<AssemblyDefinition, SymbolType>();

        public UnityAnnotationStore()
        {
        }

        public void AddSymbolReader(AssemblyDefinition assembly, Mono.Cecil.Cil.ISymbolReader symbolReader, SymbolType symbolType)
        {
            base.AddSymbolReader(assembly, symbolReader);
            // A later call for the same assembly replaces the recorded symbol type.
            this.symbol_types[assembly] = symbolType;
        }

        public bool GetSymbolType(AssemblyDefinition assembly, out SymbolType symbolType)
        {
            return this.symbol_types.TryGetValue(assembly, out symbolType);
        }
    }

    /// <summary>
    /// Caches by simple name only, so version, culture and key are ignored and the first assembly
    /// cached under a name wins.
    /// </summary>
    public class UnityAssemblyResolver : LocalDirectoryAssemblyResolver, Unity.IL2CPP.Common.IAssemblyResolver
    {
        public UnityAssemblyResolver()
        {
        }

        public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            AssemblyDefinition assembly;
            if (!base.AssemblyCache.TryGetValue(name.Name, out assembly))
            {
                assembly = base.Resolve(name, parameters);
                // Only reached when the name is absent, so Add cannot hit a duplicate key. A
                // failed resolve throws before anything is cached.
                base.AssemblyCache.Add(name.Name, assembly);
            }
            return assembly;
        }

        /// <summary>
        /// If the name is already cached, the earlier instance is returned, so callers should use
        /// the return value.
        /// </summary>
        public override AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
        {
            AssemblyDefinition cached_assembly;
            if (!this.AssemblyCache.TryGetValue(assembly.Name.Name, out cached_assembly))
            {
                // cache this assembly AND the parent directory, in case they differ:
                this.AssemblyCache.Add(assembly.Name.Name, assembly);
                // Adds the file's directory so its neighbouring references can be found.
                this.AddSearchDirectory(Path.GetDirectoryName(assembly.MainModule.FileName));
                return assembly;
            }
            return cached_assembly;
        }

        public bool IsAssemblyCached(AssemblyNameReference assemblyName)
        {
            return this.AssemblyCache.ContainsKey(assemblyName.Name);
        }

        IEnumerable<NPath> Unity.IL2CPP.Common.IAssemblyResolver.GetSearchDirectories()
        {
            return base.GetSearchDirectories().Select(d => new NPath(d));
        }

        public AssemblyNameReference ResolveName(AssemblyNameReference name)
        {
            // Windows Runtime names are returned unchanged, without resolving.
            if (name.IsWindowsRuntime)
                return name;

            // cecil does not set the Direction on the AssemblyNameReference, while this is not important for
            // resolving an assembly, it is important when the name reference will be used as a pinvoke root.
            // thus we do the resolve and then we map back to the AssemblyNameReference where Direction is set properly.
            // ideally we would patch cecil to utilize whatever assembly name we're resolving for to transfer to the result
            // of the resolve.
            return base.Resolve(name).Name;
        }
    }
}
