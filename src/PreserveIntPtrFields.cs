using System.Linq;
using Mono.Cecil;
using Mono.Linker.Steps;

namespace UnityLinker
{
    /// <summary>A type that is kept keeps its System.IntPtr fields, which native code may use where no managed code names them.</summary>
    public class PreserveIntPtrFields : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            foreach (var type in assembly.MainModule.GetTypes())
                foreach (var field in type.Fields.Where(f => f.FieldType.FullName == "System.IntPtr"))
                    Annotations.AddPreservedField(type, field);
        }
    }
}
