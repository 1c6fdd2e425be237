/*
 * Loads the given file into an XPathDocument and hands it to the base XML step.
 */
using System.Xml.XPath;
using Mono.Linker.Steps;

namespace UnityLinker.Steps;

public class UnityResolveFromXmlStep : ResolveFromXmlStep
{
    public UnityResolveFromXmlStep(string file) : base(new XPathDocument(file))
    {
    }
}
