using System.Xml.XPath;
using Mono.Linker.Steps;

namespace UnityLinker.Steps
{
    /// <summary>Roots from the link.xml file at the path.</summary>
    public class UnityResolveFromXmlStep : ResolveFromXmlStep
    {
        public UnityResolveFromXmlStep(string file) : base(new XPathDocument(file))
        {
        }
    }
}
