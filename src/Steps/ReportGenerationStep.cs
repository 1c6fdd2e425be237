/*
 * Writes the recorded dependencies as gzip-compressed XML to the annotations' dump path, and does
 * nothing when that path is null.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Mono.Cecil;
using Mono.Linker.Steps;

namespace UnityLinker.Steps;

public class ReportGenerationStep : BaseStep
{
    protected override void Process()
    {
        var path = Annotations.DependenciesDumpPath;
        if (path == null)
            return;

        // Each entry becomes a type or method element, and anything else becomes a field element.
        // The item is written as name and what caused it as cause, or "root" when no cause was
        // recorded.
        var report = new XElement("report", Annotations.Dependencies.Select(d => new XElement(
            d.Key is TypeDefinition ? "type" : d.Key is MethodDefinition ? "method" : "field",
            new XAttribute("name", d.Key),
            new XAttribute("cause", d.Value ?? "root"))));
        using (var stream = new GZipStream(File.Create(path), CompressionLevel.Optimal))
            report.Save(stream);
    }
}
