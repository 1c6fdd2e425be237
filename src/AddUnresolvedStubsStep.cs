/*
 * Creates placeholder definitions for the types and methods that the Unity context recorded as
 * unresolved. Process first adds each missing type, then gives each missing method a public body
 * on its declaring type, creating that type as well if needed. Each method body only throws
 * NotSupportedException. GetOrAddType walks up declaring types recursively, so a nested type is
 * placed under its outer type. Every assembly that receives a new type or method has its action
 * set to Link.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace UnityLinker;

public class AddUnresolvedStubsStep : BaseStep
{
    protected override void Process()
    {
        var context = (UnityLinkContext)Context;
        foreach (var reference in context.UnresolvedTypes)
            GetOrAddType(reference);

        foreach (var reference in context.UnresolvedMethods)
        {
            // GetElementType drops a generic instantiation, so a method referenced on List<int> is
            // added to the open definition List`1.
            var type = GetOrAddType(reference.DeclaringType.GetElementType());
            var module = type.Module;
            // The placeholder is static exactly when the reference has no this. The return and
            // parameter types are imported into the target module because they may belong to
            // another module.
            var method = new MethodDefinition(reference.Name, MethodAttributes.Public | MethodAttributes.HideBySig | (reference.HasThis ? 0 : MethodAttributes.Static), module.ImportReference(reference.ReturnType));
            foreach (var parameter in reference.Parameters)
                method.Parameters.Add(new ParameterDefinition(module.ImportReference(parameter.ParameterType)));
            // The exception type is referenced from the module's core library, and only its
            // parameterless constructor is called.
            var exception = new TypeReference("System", "NotSupportedException", module, module.TypeSystem.CoreLibrary);
            var il = method.Body.GetILProcessor();
            // The body is newobj followed by throw, so any call that reaches the placeholder fails
            // at run time with NotSupportedException.
            il.Emit(OpCodes.Newobj, new MethodReference(".ctor", module.TypeSystem.Void, exception) { HasThis = true });
            il.Emit(OpCodes.Throw);
            type.Methods.Add(method);
            Annotations.SetAction(module.Assembly, AssemblyAction.Link);
        }
    }

    TypeDefinition GetOrAddType(TypeReference reference)
    {
        // A type that already resolves is returned as it is, and this ends the recursion over
        // declaring types.
        var existing = reference.Resolve();
        if (existing != null)
            return existing;

        var declaringType = reference.DeclaringType != null ? GetOrAddType(reference.DeclaringType) : null;
        // A nested placeholder goes into its outer type's module. A top-level one goes into the
        // main module of the assembly named by the reference's scope.
        var module = declaringType?.Module ?? Context.Resolve(reference.Scope.Name).MainModule;
        // The base type is object. Nested placeholders take NestedPublic because nested types use
        // the nested visibility flags rather than Public.
        var type = new TypeDefinition(reference.Namespace, reference.Name, declaringType != null ? TypeAttributes.NestedPublic : TypeAttributes.Public, module.TypeSystem.Object);
        if (declaringType != null)
            declaringType.NestedTypes.Add(type);
        else
            module.Types.Add(type);
        Annotations.SetAction(module.Assembly, AssemblyAction.Link);
        return type;
    }
}
