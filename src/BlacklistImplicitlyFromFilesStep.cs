/*
 * For each assembly, runs a UnityResolveFromXmlStep over <assembly name>.xml from the context's
 * descriptor directory when that file exists. A null or empty directory skips the whole step.
 */
using System.IO;
using Mono.Cecil;
using Mono.Linker.Steps;

namespace UnityLinker;

public class BlacklistImplicitlyFromFilesStep : BaseStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        var directory = ((UnityLinkContext)Context).DescriptorDirectory;
        if (string.IsNullOrEmpty(directory))
            return;

        var file = Path.Combine(directory, assembly.Name.Name + ".xml");
        if (File.Exists(file))
            new Steps.UnityResolveFromXmlStep(file).Process(Context);
    }
}
