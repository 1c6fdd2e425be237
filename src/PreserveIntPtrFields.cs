/*
 * Adds every field whose type is exactly System.IntPtr to the annotations' preserved fields. It
 * covers all types of each assembly's main module, nested ones included.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker.Steps;

namespace UnityLinker;

public class PreserveIntPtrFields : BaseStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        foreach (var field in assembly.MainModule.GetTypes().SelectMany(t => t.Fields).Where(f => f.FieldType.FullName == "System.IntPtr"))
            Annotations.AddPreservedField(field);
    }
}
