using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Mono.Cecil;
using Mono.Linker.Steps;

namespace UnityLinker.Steps
{
    /// <summary>
    /// With a dependencies dump prepared, writes it as gzip-compressed XML: each kept type, method
    /// and field with what caused it to be kept ("root" for a root).
    /// </summary>
    public class ReportGenerationStep : BaseStep
    {
        protected override void Process()
        {
            var path = Annotations.DependenciesDumpPath;
            if (path == null)
                return;

            var report = new XElement("report", Annotations.Dependencies.Select(d => new XElement(
                d.Key is TypeDefinition ? "type" : d.Key is MethodDefinition ? "method" : "field",
                new XAttribute("name", d.Key),
                new XAttribute("cause", d.Value ?? "root"))));
            using (var stream = new GZipStream(File.Create(path), CompressionLevel.Optimal))
                report.Save(stream);
        }
    }
}
