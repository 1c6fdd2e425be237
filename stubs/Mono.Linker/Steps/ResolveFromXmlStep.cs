// Stand-in for the Mono.Linker library: roots from link.xml and API files.
using System;
using System.Linq;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps;

public class ResolveFromXmlStep : BaseStep
{
    protected readonly XPathDocument Document;

    public ResolveFromXmlStep(XPathDocument document)
    {
        Document = document;
    }

    protected override void Process()
    {
        foreach (XPathNavigator node in Document.CreateNavigator().Select("/linker/assembly"))
        {
            var module = Context.Resolve(node.GetAttribute("fullname", "")).MainModule;
            bool whole = !HasElements(node) || node.GetAttribute("preserve", "") == "all";
            foreach (var type in module.GetTypes().Where(t => whole || node.Select($"namespace[@fullname='{t.Namespace}']").Count > 0 && !t.IsNested))
                Keep(type, TypePreserve.All);

            foreach (XPathNavigator element in node.Select("type"))
            {
                // The fullname is looked up literally in this stub. Mono.Linker also treats a *
                // pattern in it as a wildcard over type names.
                var type = module.GetType(element.GetAttribute("fullname", ""));
                if (type == null)
                    continue;
                var preserve = element.GetAttribute("preserve", "");
                Keep(type, preserve != "" ? Enum.Parse<TypePreserve>(preserve, true) : HasElements(element) ? TypePreserve.Nothing : TypePreserve.All);
                // Members are matched only by a name attribute here. Mono.Linker also accepts a
                // signature attribute on method and field elements.
                foreach (var member in type.Methods.Concat<IMemberDefinition>(type.Fields))
                    if (element.Select($"{(member is MethodDefinition ? "method" : "field")}[@name='{member.Name}']").Count > 0)
                        Annotations.Mark(member);
            }
        }
    }

    static bool HasElements(XPathNavigator node) => node.SelectChildren(XPathNodeType.Element).Count > 0;

    protected void Keep(TypeDefinition type, TypePreserve preserve)
    {
        Annotations.Mark(type);
        Annotations.SetPreserve(type, preserve);
    }
}

public class ResolveFromXApiStep : ResolveFromXmlStep
{
    public ResolveFromXApiStep(XPathDocument document) : base(document)
    {
    }

    protected override void Process()
    {
        foreach (XPathNavigator assembly in Document.CreateNavigator().Select("/assemblies/assembly"))
        {
            var module = Context.Resolve(assembly.GetAttribute("name", "")).MainModule;
            foreach (XPathNavigator ns in assembly.Select("namespaces/namespace"))
                foreach (XPathNavigator type in ns.Select("classes/class"))
                    if (module.GetType(ns.GetAttribute("name", ""), type.GetAttribute("name", "")) is TypeDefinition found)
                        Keep(found, TypePreserve.All);
        }
    }
}
