/*
 * Holds the command-line options as static fields, each carrying its help text in a Description
 * attribute. InitAndSetup hands the arguments and this type to OptionsParser. NameFor asks the
 * same parser for the option name that belongs to a field name.
 */
using Mono.Linker;
using System.ComponentModel;
using Unity.Options;

namespace UnityLinker;

public static class LinkerOptions
{
    [Description("Print the linker's name and version")] public static bool Version;
    [Description("A directory to search for assemblies (repeatable)")] public static string[] SearchDirectory;
    [Description("A directory of <assembly name>.xml link.xml files")] public static string DescriptorDirectory;
    [Description("The output directory")] public static string Out;
    /// <summary>
    /// Keeps the value Skip unless the option supplies another action.
    /// </summary>
    [Description("skip, copy, link or delete core assemblies")] public static AssemblyAction CoreAction = AssemblyAction.Skip;
    [Description("Not implemented yet")] public static string[] AdditionalAction;
    [Description("[+Step:|-Step:]Namespace.Type,file.dll: a step to add (repeatable)")] public static string[] CustomStep;
    [Description("A link.xml file (repeatable)")] public static string[] IncludeLinkXml;
    [Description("A root assembly, kept whole (repeatable)")] public static string[] IncludeAssembly;
    [Description("An API description file (repeatable)")] public static string[] IncludeXApi;
    [Description("none, all, or a list of cjk, mideast, other, rare, west")] public static string I18n;
    [Description("Not implemented yet")] public static string[] Parameter;
    [Description("Read and write symbols")] public static bool LinkSymbols;
    [Description("Leave out linked assemblies that only forward types")] public static bool DisableKeepFacades;
    [Description("Keep the module MVID of linked assemblies")] public static bool DisableRegenGuid;
    [Description("Write <out>/linkreport.xml.gz: why each item was kept")] public static bool EnableReport;
    /// <summary>
    /// ResolveFromMonoBehaviours compares this value with exactly "unity" and "net20". Any other
    /// value, or no value, keeps no web request types.
    /// </summary>
    [Description("The web request API to keep: unity or net20")] public static string Api;

    public static bool InitAndSetup(string[] args) => OptionsParser.Prepare(args, typeof(LinkerOptions));

    public static string NameFor(string fieldName) => OptionsParser.OptionNameFor(fieldName);
}
