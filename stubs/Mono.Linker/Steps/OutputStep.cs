// Stand-in for the Mono.Linker library: output steps.
using System;
using System.IO;
using Mono.Cecil;

namespace Mono.Linker.Steps;

/// <summary>MarkStep keeps every virtual method, so this step has no map of overrides to build.</summary>
public class TypeMapStep : BaseStep
{
}

public class RegenerateGuidStep : BaseStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (Annotations.GetAction(assembly) == AssemblyAction.Link)
            assembly.MainModule.Mvid = Guid.NewGuid();
    }
}

public class OutputStep : BaseStep
{
    protected override void Process() => Directory.CreateDirectory(Context.OutputDirectory);

    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        var module = assembly.MainModule;
        var file = Path.Combine(Context.OutputDirectory, Path.GetFileName(module.FileName));
        if (Annotations.GetAction(assembly) == AssemblyAction.Copy)
            File.Copy(module.FileName, file, true);
        else if (Annotations.GetAction(assembly) == AssemblyAction.Link)
        {
            // ReadyToRun images hold native code too; what Cecil writes holds IL only.
            module.Attributes = module.Attributes & ~ModuleAttributes.ILLibrary | ModuleAttributes.ILOnly;
            assembly.Write(file, GetWriterParameters(assembly));
        }
    }

    protected virtual WriterParameters GetWriterParameters(AssemblyDefinition assembly) =>
        new WriterParameters { WriteSymbols = Context.LinkSymbols && assembly.MainModule.HasSymbols };
}
