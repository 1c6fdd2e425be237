// Stand-in for the Mono.Linker library: sweep and clean.
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps;

public class SweepStep : BaseStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (Annotations.GetAction(assembly) != AssemblyAction.Link)
            return;

        var module = assembly.MainModule;
        foreach (var type in module.GetTypes().ToList())
        {
            if (!Annotations.IsMarked(type))
                (type.DeclaringType?.NestedTypes ?? module.Types).Remove(type);
            foreach (var method in type.Methods.Where(m => !Annotations.IsMarked(m)).ToList())
                type.Methods.Remove(method);
            foreach (var field in type.Fields.Where(f => !Annotations.IsMarked(f)).ToList())
                type.Fields.Remove(field);
        }

        if (!Context.KeepTypeForwarderOnlyAssemblies && module.Types.Count == 1 && module.HasExportedTypes)
            Annotations.SetAction(assembly, AssemblyAction.Delete);
    }
}

public class CleanStep : BaseStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (Annotations.GetAction(assembly) != AssemblyAction.Link)
            return;

        foreach (var type in assembly.MainModule.GetTypes())
        {
            foreach (var property in type.Properties.ToList())
            {
                property.GetMethod = Kept(property.GetMethod);
                property.SetMethod = Kept(property.SetMethod);
                if (property.GetMethod == null && property.SetMethod == null)
                    type.Properties.Remove(property);
            }
            foreach (var @event in type.Events.ToList())
            {
                @event.AddMethod = Kept(@event.AddMethod);
                @event.RemoveMethod = Kept(@event.RemoveMethod);
                @event.InvokeMethod = Kept(@event.InvokeMethod);
                if (@event.AddMethod == null && @event.RemoveMethod == null)
                    type.Events.Remove(@event);
            }
        }
    }

    MethodDefinition Kept(MethodDefinition accessor) => accessor != null && Annotations.IsMarked(accessor) ? accessor : null;
}
