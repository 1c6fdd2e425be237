// Stand-in for the Mono.Linker library: link context and resolver base.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker;

public enum AssemblyAction
{
    Skip,
    Copy,
    Link,
    Delete
}

[Flags]
public enum I18nAssemblies
{
    None = 0,
    CJK = 1,
    MidEast = 2,
    Other = 4,
    Rare = 8,
    West = 16,
    All = 31
}

public class LinkContext : IDisposable
{
    /// <summary>
    /// The pipeline argument is dropped in this stub. Mono.Linker's LinkContext keeps it and
    /// exposes it as Pipeline.
    /// </summary>
    public LinkContext(Pipeline pipeline, AssemblyResolver resolver, ReaderParameters readerParameters, AnnotationStore annotations)
    {
        Resolver = resolver;
        ReaderParameters = readerParameters;
        Annotations = annotations;
    }

    public AssemblyResolver Resolver { get; }
    public ReaderParameters ReaderParameters { get; }
    public AnnotationStore Annotations { get; }
    public string OutputDirectory { get; set; }
    public AssemblyAction CoreAction { get; set; }
    public bool LinkSymbols { get; set; }
    public bool KeepTypeForwarderOnlyAssemblies { get; set; }

    public AssemblyDefinition Resolve(string name)
    {
        var assembly = File.Exists(name)
            ? Resolver.CacheAssembly(AssemblyDefinition.ReadAssembly(name, ReaderParameters))
            : Resolver.Resolve(AssemblyNameReference.Parse(name), ReaderParameters);
        if (SeenFirstTime(assembly))
        {
            SafeReadSymbols(assembly);
            SetAction(assembly);
        }
        return assembly;
    }

    public bool SeenFirstTime(AssemblyDefinition assembly) => !Annotations.HasAction(assembly);

    public void SetAction(AssemblyDefinition assembly)
    {
        var name = assembly.Name.Name;
        bool core = name == "mscorlib" || name == "netstandard" || name == "System" || name.StartsWith("System.");
        Annotations.SetAction(assembly, core ? CoreAction : AssemblyAction.Link);
    }

    public virtual ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly) =>
        assembly.MainModule.AssemblyReferences.Select(reference => Resolve(reference.Name)).ToList();

    public virtual AssemblyDefinition[] GetAssemblies() => Annotations.GetAssemblies().ToArray();

    /// <summary>
    /// Empty in this stub, so no symbols are ever read. Mono.Linker's version reads the assembly's
    /// symbols when LinkSymbols is set.
    /// </summary>
    public virtual void SafeReadSymbols(AssemblyDefinition assembly)
    {
    }

    public void Dispose() => Resolver.Dispose();
}

public abstract class AssemblyResolver : IAssemblyResolver
{
    readonly List<string> _directories = new List<string>();

    public Dictionary<string, AssemblyDefinition> AssemblyCache { get; } = new Dictionary<string, AssemblyDefinition>();

    public void AddSearchDirectory(string directory)
    {
        if (!_directories.Contains(directory))
            _directories.Add(directory);
    }

    public string[] GetSearchDirectories() => _directories.ToArray();

    public abstract AssemblyDefinition Resolve(AssemblyNameReference name);

    public abstract AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters);

    public virtual AssemblyDefinition CacheAssembly(AssemblyDefinition assembly) => AssemblyCache[assembly.Name.Name] = assembly;

    public void Dispose()
    {
        foreach (var assembly in AssemblyCache.Values)
            assembly.Dispose();
    }
}
