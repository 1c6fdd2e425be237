/*
 * Changes the mark step in two ways. Unresolved types and methods are handed to the Unity context
 * instead of to the base handlers. The base work for each type and method runs inside an
 * AnnotationsDependency created for that item.
 */
using Mono.Cecil;
using Mono.Linker.Steps;

namespace UnityLinker.Steps;

public class UnityMarkStep : MarkStep
{
    UnityLinkContext UnityContext => (UnityLinkContext)Context;

    protected override void HandleUnresolvedType(TypeReference reference) => UnityContext.AddUnresolvedType(reference);

    protected override void HandleUnresolvedMethod(MethodReference reference) => UnityContext.AddUnresolvedMethod(reference);

    protected override void MarkTypeNeeds(TypeDefinition type)
    {
        using (new AnnotationsDependency(Annotations, type))
            base.MarkTypeNeeds(type);
    }

    protected override void MarkMethodNeeds(MethodDefinition method)
    {
        using (new AnnotationsDependency(Annotations, method))
            base.MarkMethodNeeds(method);
    }
}
