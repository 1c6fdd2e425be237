using System.Linq;
using Mono.Cecil;
using Mono.Linker.Steps;

namespace UnityLinker
{
    /// <summary>
    /// Keeps each type, method, field and property (through its accessors) that carries an
    /// attribute whose class is named PreserveAttribute, in any namespace.
    /// </summary>
    public class ResolveFromPreserveAttribute : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            foreach (var type in assembly.MainModule.GetTypes())
            {
                foreach (var item in type.Methods.Concat<ICustomAttributeProvider>(type.Fields).Prepend(type).Where(HasPreserve))
                    Annotations.Mark(item);
                foreach (var property in type.Properties.Where(HasPreserve))
                    foreach (var accessor in new[] { property.GetMethod, property.SetMethod }.Where(m => m != null))
                        Annotations.Mark(accessor);
            }
        }

        static bool HasPreserve(ICustomAttributeProvider provider) =>
            provider.HasCustomAttributes && provider.CustomAttributes.Any(a => a.AttributeType.Name == "PreserveAttribute");
    }
}
