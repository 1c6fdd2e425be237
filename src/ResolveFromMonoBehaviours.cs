/*
 * Keeps two groups of types whole: those named in the web request profile that the api string
 * selects, and each type whose chain of base types reaches UnityEngine.MonoBehaviour. Process
 * looks up the profile entries among the context's assemblies. ProcessAssembly walks each type's
 * bases, resolving one level at a time. KeepWhole both marks a type and raises its preserve level
 * to All.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace UnityLinker;

public class ResolveFromMonoBehaviours : BaseStep
{
    readonly string _api;

    public ResolveFromMonoBehaviours(string api)
    {
        _api = api;
    }

    protected override void Process()
    {
        var names = _api == "unity" ? WebRequestDependencies.UnityProfile : _api == "net20" ? WebRequestDependencies.Net20Profile : new string[0];
        // Each entry is split on ", " into a type name and an assembly name, e.g. "Ns.Type, Asm"
        // gives name[0] = "Ns.Type" and name[1] = "Asm". An entry whose assembly or type is not
        // loaded is skipped.
        foreach (var name in names.Select(n => n.Split(", ")))
        {
            var assembly = Context.GetAssemblies().FirstOrDefault(a => a.Name.Name == name[1]);
            var type = assembly?.MainModule.GetType(name[0]);
            if (type != null)
                KeepWhole(type);
        }
    }

    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        // The walk stops at the first base named UnityEngine.MonoBehaviour, or at a base that
        // cannot be resolved, where Resolve gives null. MonoBehaviour itself is not kept by this
        // loop; only the types that derive from it are.
        foreach (var type in assembly.MainModule.GetTypes())
            for (var baseType = type.BaseType; baseType != null; baseType = baseType.Resolve()?.BaseType)
                if (baseType.FullName == "UnityEngine.MonoBehaviour")
                {
                    KeepWhole(type);
                    break;
                }
    }

    void KeepWhole(TypeDefinition type)
    {
        Annotations.Mark(type);
        Annotations.SetPreserve(type, TypePreserve.All);
    }
}
