// Stand-in for the Mono.Linker library: annotations.
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker;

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
    readonly HashSet<FieldDefinition> _preservedFields = new HashSet<FieldDefinition>();
    readonly Stack<object> _dependencies = new Stack<object>();

    public ICollection<AssemblyDefinition> GetAssemblies() => _actions.Keys;

    public bool HasAction(AssemblyDefinition assembly) => _actions.ContainsKey(assembly);

    public AssemblyAction GetAction(AssemblyDefinition assembly) => _actions.GetValueOrDefault(assembly);

    public void SetAction(AssemblyDefinition assembly, AssemblyAction action) => _actions[assembly] = action;

    public void Mark(IMetadataTokenProvider item)
    {
        if (_marked.Add(item) && DependenciesDumpPath != null)
            Dependencies[item] = _dependencies.Count > 0 ? _dependencies.Peek() : null;
    }

    public bool IsMarked(IMetadataTokenProvider item) => _marked.Contains(item);

    public void SetPreserve(TypeDefinition type, TypePreserve preserve) => _preserved[type] = _preserved.GetValueOrDefault(type) | preserve;

    public TypePreserve GetPreserve(TypeDefinition type) => _preserved.GetValueOrDefault(type);

    /// <summary>The field is kept when its type is.</summary>
    public void AddPreservedField(FieldDefinition field) => _preservedFields.Add(field);

    public bool IsPreserved(FieldDefinition field) => _preservedFields.Contains(field);

    /// <summary>The reader stays with the module that reads it; the store needs no copy.</summary>
    public void AddSymbolReader(AssemblyDefinition assembly, ISymbolReader symbolReader)
    {
    }

    public void Push(object item) => _dependencies.Push(item);

    public void Pop() => _dependencies.Pop();

    public string DependenciesDumpPath { get; private set; }

    public Dictionary<IMetadataTokenProvider, object> Dependencies { get; } = new Dictionary<IMetadataTokenProvider, object>();

    public void PrepareDependenciesDump(string path) => DependenciesDumpPath = path;
}
