using Mono.Linker;
using System.ComponentModel;
using Unity.Options;

namespace UnityLinker
{
    /// <summary>Each public static field is an option, named from the field's name: SearchDirectory is --search-directory.</summary>
    public static class LinkerOptions
    {
        [Description("Print the linker's name and version")]
        public static bool Version;

        [Description("A directory to search for assemblies (repeatable)")]
        public static string[] SearchDirectory;

        [Description("A directory of <assembly name>.xml link descriptions, read for each assembly in the link")]
        public static string DescriptorDirectory;

        [Description("The output directory")]
        public static string Out = "output";

        [Description("What to do with core assemblies: skip, copy, link or delete")]
        public static AssemblyAction CoreAction = AssemblyAction.Skip;

        [Description("Not implemented yet")]
        public static string[] AdditionalAction;

        [Description("[+StepName:|-StepName:]Namespace.Type,path/to/assembly.dll: a custom step (repeatable)")]
        public static string[] CustomStep;

        [Description("A link.xml file of roots (repeatable)")]
        public static string[] IncludeLinkXml;

        [Description("A root assembly, kept whole (repeatable)")]
        public static string[] IncludeAssembly;

        [Description("An API description file of roots (repeatable)")]
        public static string[] IncludeXApi;

        [Description("I18N assemblies: none, all, or a comma list of cjk, mideast, other, rare, west")]
        public static string I18n;

        [Description("Not implemented yet")]
        public static string[] Parameter;

        [Description("Read symbols and write them for linked assemblies")]
        public static bool LinkSymbols;

        [Description("Leave out linked assemblies that only forward types")]
        public static bool DisableKeepFacades;

        [Description("Keep the module MVID of linked assemblies")]
        public static bool DisableRegenGuid;

        [Description("Write <out>/linkreport.xml.gz, which says why each item was kept")]
        public static bool EnableReport;

        [Description("The web request API profile to keep: unity or net20")]
        public static string Api;

        public static bool InitAndSetup(string[] args) => OptionsParser.Prepare(args, typeof(LinkerOptions));

        public static string NameFor(string fieldName) => OptionsParser.OptionNameFor(fieldName);
    }
}
