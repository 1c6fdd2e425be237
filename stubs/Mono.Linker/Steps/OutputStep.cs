// Stand-in for the Mono.Linker library: the steps that prepare and write the output.
using System;
using System.IO;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    /// <summary>MarkStep keeps every virtual method and needs no map of overrides; this step only holds its place.</summary>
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

    /// <summary>Writes Link assemblies with Cecil and copies Copy assemblies into the output directory.</summary>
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
}
