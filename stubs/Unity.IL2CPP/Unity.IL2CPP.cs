// Stand-in for the Unity.IL2CPP libraries: plain versions over Cecil.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using NiceIO;

namespace Unity.IL2CPP.Common
{
    public interface IAssemblyResolver
    {
        IEnumerable<NPath> GetSearchDirectories();
    }

    public enum SymbolType
    {
        Pdb,
        Mdb
    }
}

namespace Unity.IL2CPP.IoCServices
{
    public interface IAssemblyLoader
    {
        AssemblyDefinition Load(string name);
    }

    public interface IAssemblyDependencies
    {
        IEnumerable<AssemblyNameReference> GetReferencedAssembliesFor(AssemblyDefinition assembly);
    }
}

namespace Unity.IL2CPP
{
    public class TypeReferenceEqualityComparer : IEqualityComparer<TypeReference>
    {
        static string AssemblyName(IMetadataScope scope) => (scope as ModuleDefinition)?.Assembly.Name.Name ?? scope.Name;

        public bool Equals(TypeReference x, TypeReference y) => x.FullName == y.FullName && AssemblyName(x.Scope) == AssemblyName(y.Scope);

        public int GetHashCode(TypeReference type) => type.FullName.GetHashCode();
    }

    public class MethodReferenceComparer : IEqualityComparer<MethodReference>
    {
        public bool Equals(MethodReference x, MethodReference y) => x.FullName == y.FullName && new TypeReferenceEqualityComparer().Equals(x.DeclaringType, y.DeclaringType);

        public int GetHashCode(MethodReference method) => method.FullName.GetHashCode();
    }

    public class WindowsRuntimeProjections
    {
        /// <summary>
        /// The resolver is ignored and nothing is set up here, whereas IL2CPP's class builds
        /// Windows Runtime type projections from it.
        /// </summary>
        public WindowsRuntimeProjections(Common.IAssemblyResolver resolver)
        {
        }
    }

    public class WindowsRuntimeAwareMetadataResolver : MetadataResolver
    {
        public WindowsRuntimeAwareMetadataResolver(Mono.Cecil.IAssemblyResolver resolver) : base(resolver)
        {
        }
    }

    public class AssemblyDependenciesComponent : IoCServices.IAssemblyDependencies
    {
        public IEnumerable<AssemblyNameReference> GetReferencedAssembliesFor(AssemblyDefinition assembly) => assembly.Modules.SelectMany(m => m.AssemblyReferences);
    }
}
