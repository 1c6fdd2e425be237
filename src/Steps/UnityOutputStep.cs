/*
 * Adjusts the writer parameters for each assembly. When the annotation store reports a symbol type
 * for the assembly, an MDB writer is used for Mdb and a PDB writer for any other type. Otherwise
 * the base parameters come back unchanged.
 */
using Mono.Cecil;
using Mono.Linker.Steps;
using Unity.IL2CPP.Common;

namespace UnityLinker.Steps;

public class UnityOutputStep : OutputStep
{
    protected override WriterParameters GetWriterParameters(AssemblyDefinition assembly)
    {
        var parameters = base.GetWriterParameters(assembly);
        if (((UnityAnnotationStore)Annotations).GetSymbolType(assembly, out var symbolType))
        {
            parameters.SymbolWriterProvider = symbolType == SymbolType.Mdb
                ? new Mono.Cecil.Mdb.MdbWriterProvider()
                : new Mono.Cecil.Pdb.PdbWriterProvider();
        }
        return parameters;
    }
}
