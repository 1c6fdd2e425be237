// Stand-in for the Mono.Linker library: what the steps record about assemblies and their members.
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker
{
    /// <summary>Members that a kept type keeps with it.</summary>
    [Flags]
    public enum TypePreserve
    {
        Nothing = 0,
        Fields = 1,
        Methods = 2,
        All = 3
    }

    public class AnnotationStore
    {
        readonly Dictionary<AssemblyDefinition, AssemblyAction> _actions = new Dictionary<AssemblyDefinition, AssemblyAction>();
        readonly HashSet<IMetadataTokenProvider> _marked = new HashSet<IMetadataTokenProvider>();
        readonly Dictionary<TypeDefinition, TypePreserve> _preserved = new Dictionary<TypeDefinition, TypePreserve>();
        readonly Dictionary<TypeDefinition, List<FieldDefinition>> _preservedFields = new Dictionary<TypeDefinition, List<FieldDefinition>>();
        readonly Stack<object> _dependencies = new Stack<object>();

        public ICollection<AssemblyDefinition> GetAssemblies() => _actions.Keys;

        public bool HasAction(AssemblyDefinition assembly) => _actions.ContainsKey(assembly);

        public AssemblyAction GetAction(AssemblyDefinition assembly) => _actions.GetValueOrDefault(assembly);

        public void SetAction(AssemblyDefinition assembly, AssemblyAction action) => _actions[assembly] = action;

        /// <summary>With a dump prepared, records what marked the item: the top of the Push stack, or null for a root.</summary>
        public void Mark(IMetadataTokenProvider item)
        {
            if (_marked.Add(item) && DependenciesDumpPath != null)
                Dependencies[item] = _dependencies.Count > 0 ? _dependencies.Peek() : null;
        }

        public bool IsMarked(IMetadataTokenProvider item) => _marked.Contains(item);

        /// <summary>Adds to the kinds already set for the type.</summary>
        public void SetPreserve(TypeDefinition type, TypePreserve preserve) => _preserved[type] = _preserved.GetValueOrDefault(type) | preserve;

        public TypePreserve GetPreserve(TypeDefinition type) => _preserved.GetValueOrDefault(type);

        /// <summary>The field is kept when its type is.</summary>
        public void AddPreservedField(TypeDefinition type, FieldDefinition field)
        {
            _preservedFields.TryAdd(type, new List<FieldDefinition>());
            _preservedFields[type].Add(field);
        }

        public IEnumerable<FieldDefinition> GetPreservedFields(TypeDefinition type) => _preservedFields.GetValueOrDefault(type) ?? new List<FieldDefinition>();

        /// <summary>The reader stays with the module that reads it; the store needs no copy.</summary>
        public void AddSymbolReader(AssemblyDefinition assembly, ISymbolReader symbolReader)
        {
        }

        public void Push(object item) => _dependencies.Push(item);

        public void Pop() => _dependencies.Pop();

        public string DependenciesDumpPath { get; private set; }

        /// <summary>Each item marked since the dump was prepared, with what marked it.</summary>
        public Dictionary<IMetadataTokenProvider, object> Dependencies { get; } = new Dictionary<IMetadataTokenProvider, object>();

        public void PrepareDependenciesDump(string path) => DependenciesDumpPath = path;
    }
}
