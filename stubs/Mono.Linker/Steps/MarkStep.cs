// Stand-in for the Mono.Linker library: a plain mark that keeps every virtual method of a kept type.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps;

public class MarkStep : BaseStep
{
    readonly Queue<IMemberDefinition> _queue = new Queue<IMemberDefinition>();

    bool Walked(AssemblyDefinition assembly) => Annotations.GetAction(assembly) is AssemblyAction.Link or AssemblyAction.Copy;

    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (!Walked(assembly))
            return;
        bool copy = Annotations.GetAction(assembly) == AssemblyAction.Copy;
        MarkCustomAttributes(assembly);
        MarkCustomAttributes(assembly.MainModule);
        foreach (var type in assembly.MainModule.GetTypes())
            foreach (var item in type.Methods.Concat<IMemberDefinition>(type.Fields).Prepend(type))
            {
                if (copy || item.Name == "<Module>")
                    Annotations.Mark(item);
                if (Annotations.IsMarked(item))
                    _queue.Enqueue(item);
            }
    }

    protected override void EndProcess()
    {
        while (_queue.TryDequeue(out var item))
        {
            if (item is TypeDefinition type)
                MarkTypeNeeds(type);
            else if (item is MethodDefinition method)
                MarkMethodNeeds(method);
            else if (item is FieldDefinition field)
            {
                MarkType(field.DeclaringType);
                MarkType(field.FieldType);
                MarkCustomAttributes(field);
            }
        }
    }

    void Mark(IMemberDefinition item)
    {
        if (Annotations.IsMarked(item))
            return;
        Annotations.Mark(item);
        if (Walked(((MemberReference)item).Module.Assembly))
            _queue.Enqueue(item);
    }

    /// <summary>Stops the link; a step that derives from this one may do otherwise.</summary>
    protected virtual void HandleUnresolvedType(TypeReference reference) => throw new ResolutionException(reference);

    protected virtual void HandleUnresolvedMethod(MethodReference reference) => throw new ResolutionException(reference);

    void MarkType(TypeReference reference)
    {
        if (reference is FunctionPointerType pointer)
            MarkSignature(pointer);
        else if (reference is TypeSpecification specification)
        {
            MarkType(specification.ElementType);
            MarkType((specification as IModifierType)?.ModifierType);
            foreach (var argument in (specification as GenericInstanceType)?.GenericArguments ?? Enumerable.Empty<TypeReference>())
                MarkType(argument);
        }
        else if (reference != null && !(reference is GenericParameter))
        {
            if (reference.Resolve() is TypeDefinition type)
                Mark(type);
            else
                HandleUnresolvedType(reference);
        }
    }

    void MarkMethod(MethodReference reference)
    {
        if (reference is GenericInstanceMethod instance)
        {
            foreach (var argument in instance.GenericArguments)
                MarkType(argument);
            reference = instance.ElementMethod;
        }
        MarkType(reference.DeclaringType);
        if (reference.DeclaringType.IsArray)
            return; // Array methods are the runtime's own.
        if (reference.Resolve() is MethodDefinition method)
            Mark(method);
        else
            HandleUnresolvedMethod(reference);
    }

    protected virtual void MarkTypeNeeds(TypeDefinition type)
    {
        MarkType(type.BaseType);
        MarkType(type.DeclaringType);
        MarkCustomAttributes(type);
        MarkGenericParameters(type);
        foreach (var implementation in type.Interfaces)
        {
            MarkType(implementation.InterfaceType);
            MarkCustomAttributes(implementation);
        }

        var preserve = Annotations.GetPreserve(type);
        foreach (var method in type.Methods.Where(m => m.IsVirtual || m.IsConstructor && m.IsStatic || preserve.HasFlag(TypePreserve.Methods)))
            Mark(method);
        foreach (var field in type.Fields.Where(f => type.IsValueType && !f.IsStatic || preserve.HasFlag(TypePreserve.Fields) || Annotations.IsPreserved(f)))
            Mark(field);
        foreach (var provider in type.Properties.Concat<ICustomAttributeProvider>(type.Events))
            MarkCustomAttributes(provider);
    }

    protected virtual void MarkMethodNeeds(MethodDefinition method)
    {
        MarkType(method.DeclaringType);
        MarkSignature(method);
        MarkCustomAttributes(method);
        MarkCustomAttributes(method.MethodReturnType);
        MarkGenericParameters(method);
        foreach (var parameter in method.Parameters)
            MarkCustomAttributes(parameter);
        foreach (var overridden in method.Overrides)
            MarkMethod(overridden);
        if (!method.HasBody)
            return;

        foreach (var variable in method.Body.Variables)
            MarkType(variable.VariableType);
        foreach (var handler in method.Body.ExceptionHandlers)
            MarkType(handler.CatchType);
        foreach (var operand in method.Body.Instructions.Select(i => i.Operand))
        {
            if (operand is TypeReference type)
                MarkType(type);
            else if (operand is MethodReference called)
                MarkMethod(called);
            else if (operand is FieldReference field)
            {
                MarkType(field.DeclaringType);
                Mark(field.Resolve() ?? throw new ResolutionException(field));
            }
            else if (operand is CallSite site)
                MarkSignature(site);
        }
    }

    void MarkSignature(IMethodSignature signature)
    {
        MarkType(signature.ReturnType);
        foreach (var parameter in signature.Parameters)
            MarkType(parameter.ParameterType);
    }

    void MarkGenericParameters(IGenericParameterProvider provider)
    {
        foreach (var parameter in provider.GenericParameters)
        {
            MarkCustomAttributes(parameter);
            foreach (var constraint in parameter.Constraints)
            {
                MarkType(constraint.ConstraintType);
                MarkCustomAttributes(constraint);
            }
        }
    }

    void MarkCustomAttributes(ICustomAttributeProvider provider)
    {
        foreach (var attribute in provider.HasCustomAttributes ? provider.CustomAttributes : Enumerable.Empty<CustomAttribute>())
            MarkMethod(attribute.Constructor);
    }
}
