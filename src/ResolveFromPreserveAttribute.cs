/*
 * Marks every type, method and field, nested types included, that carries an attribute whose
 * simple name is PreserveAttribute. For such a property it marks the getter and setter that exist.
 * Matching goes by name only, so an attribute of that name from any namespace counts, and the
 * marked types get no preserve level.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker.Steps;

namespace UnityLinker;

public class ResolveFromPreserveAttribute : BaseStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        foreach (var type in assembly.MainModule.GetTypes())
            foreach (var item in type.Methods.Concat<ICustomAttributeProvider>(type.Fields).Prepend(type).Where(HasPreserve)
                .Concat(type.Properties.Where(HasPreserve).SelectMany(p => new[] { p.GetMethod, p.SetMethod }).Where(m => m != null)))
                Annotations.Mark(item);
    }

    static bool HasPreserve(ICustomAttributeProvider provider) =>
        provider.HasCustomAttributes && provider.CustomAttributes.Any(a => a.AttributeType.Name == "PreserveAttribute");
}
