/*
 * Extends the linker context with a caching assembly resolver, Windows Runtime-aware metadata
 * reading, symbol loading, and sets that collect references the linker could not resolve. The
 * constructor builds reader parameters around the resolver and then hands those same parameters
 * back to the resolver, so loads through the context and through resolver lookups share one
 * configuration. Load reads a file, deduplicates it through the resolver cache, and on first sight
 * reads symbols and assigns a link action. Referenced assemblies are found through the
 * assembly-dependencies component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.IoCServices;
using Mono.Cecil.Cil;

namespace UnityLinker
{
    public class UnityLinkContext : LinkContext, IAssemblyLoader
    {
        readonly UnityAssemblyResolver _unityResolver;

        /// <summary>
        /// Created lazily on first access to the WindowsRuntimeProjections property.
        /// </summary>
        WindowsRuntimeProjections _windowsRuntimeProjections;

        /// <summary>
        /// These sets use the comparers passed in, so two distinct reference objects that the
        /// comparer treats as equal are stored once.
        /// </summary>
        HashSet<TypeReference> _unresolvedTypes;
        HashSet<MethodReference> _unresolvedMethods;

        private readonly IAssemblyDependencies _assemblyDependencies;

        private string _descriptorDirectory;

        public UnityLinkContext(Pipeline pipeline, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer)
            : this(pipeline, new UnityAssemblyResolver(), typeComparer, methodComparer)
        {
        }

        public UnityLinkContext(Pipeline pipeline, UnityAssemblyResolver resolver, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer)
            : base(pipeline, resolver, new ReaderParameters {
                AssemblyResolver = resolver,
                MetadataResolver = new WindowsRuntimeAwareMetadataResolver(resolver),
                ApplyWindowsRuntimeProjections = true,
            }, new UnityAnnotationStore())
        {
            _unityResolver = resolver;
            _assemblyDependencies = new AssemblyDependenciesComponent();
            _unresolvedTypes = new HashSet<TypeReference>(typeComparer);
            _unresolvedMethods = new HashSet<MethodReference>(methodComparer);

            // Has to run after base construction, which is where the reader parameters become
            // available. Resolver lookups made without explicit parameters then also apply Windows
            // Runtime projections and use the Windows Runtime-aware metadata resolver.
            resolver.ReaderParameters = base.ReaderParameters;
        }

        public WindowsRuntimeProjections WindowsRuntimeProjections => _windowsRuntimeProjections ?? (_windowsRuntimeProjections = new WindowsRuntimeProjections(_unityResolver));

        /// <summary>
        /// The cast holds because the constructor always passes a UnityAnnotationStore to the base.
        /// </summary>
        public UnityAnnotationStore Annotations => (UnityAnnotationStore)base.Annotations;

        public string DescriptorDirectory { get => _descriptorDirectory; set => _descriptorDirectory = value; }

        public IEnumerable<TypeReference> UnresolvedTypes => _unresolvedTypes;
        public IEnumerable<MethodReference> UnresolvedMethods => _unresolvedMethods;

        public IAssemblyDependencies AssemblyDependencies => _assemblyDependencies;

        public void AddUnresolvedType(TypeReference type)
        {
            _unresolvedTypes.Add(type);
        }

        public void AddUnresolvedMethod(MethodReference method)
        {
            _unresolvedMethods.Add(method);
        }

        public override ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
        {
            // Each dependency name goes through the context's Resolve, so the list holds resolved
            // definitions in the order the dependencies component returns them.
            return AssemblyDependencies
                .GetReferencedAssembliesFor(assembly)
                .Select(reference => Resolve(reference.Name))
                .ToList();
        }

        public override AssemblyDefinition[] GetAssemblies()
        {
            // The array is sized from the annotation collection's count and then filled from it.
            var assemblies = Annotations.GetAssemblies();
            var result = new AssemblyDefinition[assemblies.Count];
            assemblies.CopyTo(result, 0);
            return result;
        }

        public override void SafeReadSymbols(AssemblyDefinition assembly)
        {
            // Symbols load only when symbol linking was requested, and never for a module that
            // already has them.
            if (!LinkSymbols) return;

            if (assembly.MainModule.HasSymbols)
                return;

            // On Windows a PDB reader is tried first, and any failure falls through to MDB. The
            // symbol type is recorded so it can be queried later through GetSymbolType.
            if (Utilities.IsWindows())
            {
                // pdb
                try
                {
                    var symbolReader = new Mono.Cecil.Pdb.PdbReaderProvider().GetSymbolReader(assembly.MainModule, assembly.MainModule.FileName);
                    Annotations.AddSymbolReader(assembly, symbolReader, SymbolType.Pdb);
                    assembly.MainModule.ReadSymbols(symbolReader);
                    return;
                }
                catch
                {
                }
            }

            // mdb
            try
            {
                // All exceptions are swallowed here, so an assembly with no readable symbols still
                // loads, just without them.
                var symbolReader = new Mono.Cecil.Mdb.MdbReaderProvider().GetSymbolReader(assembly.MainModule, assembly.MainModule.FileName);
                Annotations.AddSymbolReader(assembly, symbolReader, SymbolType.Mdb);
                assembly.MainModule.ReadSymbols(symbolReader);
                return;
            }
            catch
            {
            }
        }

        public AssemblyDefinition Load(string name)
        {
            AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(name, ReaderParameters);
            // If an assembly with the same simple name is already cached, that instance replaces
            // the one just read, so callers get one object per name.
            assembly = _unityResolver.CacheAssembly(assembly);

            // Symbol reading and action assignment happen only once per assembly, even when Load
            // is called again for the same file.
            if (SeenFirstTime(assembly))
            {
                SafeReadSymbols(assembly);

                SetAction(assembly);
            }

            return assembly;
        }
    }
}
