using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Mono.Cecil;
using Mono.Cecil.Mdb;
using Mono.Linker;
using Unity.IL2CPP;
using UnityLinker;
using Xunit;

namespace Linker.Tests
{
    public class PrintingStep : IStep
    {
        public void Process(LinkContext context) =>
            Console.WriteLine($"step: {string.Join(" ", context.GetAssemblies().Select(a => a.Name.Name))}; written: {Directory.Exists(context.OutputDirectory)}");
    }

    /// <summary>Runs the built linker as a process in a new folder and reads what it writes.</summary>
    public class LinkerTests
    {
        static readonly string Bin = AppContext.BaseDirectory, Framework = Path.GetDirectoryName(typeof(object).Assembly.Location);
        readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        int _code;

        string Run(params string[] args)
        {
            using var process = Process.Start(new ProcessStartInfo("dotnet", args.Prepend(Bin + "Linker.dll")) { RedirectStandardOutput = true, WorkingDirectory = _dir });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            _code = process.ExitCode;
            return output;
        }

        /// <summary>Links Game with its library, taken from in/ where the test made it, into out/.</summary>
        string Link(params string[] args) => Run(new[] { "--include-assembly=" + At(File.Exists(At("in/Game.dll")) ? "in/Game.dll" : Bin + "Game.dll"),
            "--search-directory=" + At(Directory.Exists(At("in")) ? "in" : Bin), "--search-directory=" + Framework, "--out=out" }.Concat(args).ToArray());

        string At(string path) => Path.Combine(_dir, path);

        ModuleDefinition Read(string path) => ModuleDefinition.ReadModule(At(path));

        ModuleDefinition CopyGameAndReadLib()
        {
            Directory.CreateDirectory(At("in"));
            File.Copy(Bin + "Game.dll", At("in/Game.dll"));
            return ModuleDefinition.ReadModule(Bin + "Lib.dll", new ReaderParameters { ReadSymbols = true });
        }

        static void WriteAssembly(string path, params string[] types)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            using var assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0, 0, 0)), name, ModuleKind.Dll);
            foreach (var type in types)
                assembly.MainModule.Types.Add(new TypeDefinition(Path.GetFileNameWithoutExtension(type), Path.GetExtension(type).Substring(1), TypeAttributes.Public));
            assembly.Write(path);
        }

        static string Members(TypeDefinition type) => string.Join(" ", type.Methods.Select(m => m.Name).Concat(type.Fields.Select(f => f.Name)).Order(StringComparer.Ordinal));

        [Fact]
        public void VersionPrintsNameAndVersion()
        {
            Assert.Matches(@"^Unity CIL Linker Version \d+\.\d+\.\d+", Run("--version"));
            Assert.Equal(1, _code);
        }

        [Fact]
        public void NoRootPrintsErrorAndHelp()
        {
            var output = Run("--out=x");
            Assert.StartsWith("Unity CIL Linker\nError: No resolver was created (use --include-link-xml, --include-assembly or --include-x-api)", output);
            Assert.All(typeof(LinkerOptions).GetFields(), field => Assert.Contains(LinkerOptions.NameFor(field.Name), output));
            Assert.Equal(1, _code);
        }

        [Theory]
        [InlineData("--bogus=1", "--bogus"), InlineData("--core-action=sideways", "sideways"), InlineData("--out", "--out")]
        public void BadOptionPrintsOneLine(string arg, string named)
        {
            Assert.Contains(named, Assert.Single(Run(arg).Split('\n', StringSplitOptions.RemoveEmptyEntries)));
            Assert.Equal(1, _code);
        }

        [Theory]
        [InlineData("--additional-action"), InlineData("--parameter")]
        public void UnimplementedOptionIsFatal(string option)
        {
            Assert.StartsWith($"Fatal error in Unity CIL Linker\nSystem.NotImplementedException: Support for {option} is not implemented yet", Link(option + "=x"));
            Assert.Equal(1, _code);
        }

        [Fact]
        public void RootAndReferencesAreFoundInSearchDirectories()
        {
            CopyGameAndReadLib().Write(At("in/Lib.dll"));
            Link("--core-action=copy");
            Assert.True(File.Exists(At("out/Lib.dll")) && File.Exists(At("out/System.Private.CoreLib.dll")));
            Assert.Contains("Failed to resolve assembly: 'System.Runtime", Run("--include-assembly=in/Game.dll", "--search-directory=in"));
        }

        [Fact]
        public void I18nAssembliesAreChosenByName()
        {
            WriteAssembly(At("I18N.dll"));
            WriteAssembly(At("I18N.West.dll"));
            WriteAssembly(At("I18N.Rare.dll"));
            Link("--i18n=west,cjk", "--search-directory=" + _dir);
            Assert.Equal(File.ReadAllBytes(At("I18N.West.dll")), File.ReadAllBytes(At("out/I18N.West.dll")));
            Assert.True(File.Exists(At("out/I18N.dll")) && !File.Exists(At("out/I18N.Rare.dll")));
            Assert.Contains("'klingon' was not found", Link("--i18n=klingon"));
        }

        [Fact]
        public void CustomStepsArePlacedInThePipeline()
        {
            var step = typeof(PrintingStep).FullName + "," + typeof(PrintingStep).Assembly.Location;
            Assert.Contains("step: Game; written: False", Link("--custom-step=-LoadReferencesStep:" + step, "--out=before"));
            Assert.Matches("step: Game .*Lib.*; written: False", Link("--custom-step=+LoadReferencesStep:" + step, "--out=after"));
            Assert.Contains("written: True", Link("--custom-step=" + step));
        }

        [Fact]
        public void ResolverSearchesInOrderAndCaches()
        {
            File.WriteAllText(At("Lib.exe"), "not an assembly");
            Directory.CreateDirectory(At("b"));
            WriteAssembly(At("b/Lib.exe"));
            File.Copy(Bin + "Lib.dll", At("b/Lib.dll"));
            WriteAssembly(At("b/Win.winmd"));
            WriteAssembly(At("b/Win.dll"));
            using var resolver = new UnityAssemblyResolver();
            resolver.AddSearchDirectory(_dir);
            resolver.AddSearchDirectory(At("b"));

            var lib = resolver.Resolve("Lib");
            Assert.Equal(At("b/Lib.exe"), lib.MainModule.FileName);
            Assert.Same(lib, resolver.CacheAssembly(AssemblyDefinition.ReadAssembly(Bin + "Lib.dll")));
            Assert.Same(lib, resolver.Resolve("Lib"));
            Assert.True(resolver.IsAssemblyCached(new AssemblyNameReference("Lib", null)));
            Assert.Equal(lib.Name.Version, resolver.ResolveName(new AssemblyNameReference("Lib", new Version(9, 0))).Version);
            Assert.EndsWith(".winmd", resolver.Resolve(new AssemblyNameReference("Win", null) { IsWindowsRuntime = true }).MainModule.FileName);

            string asked = null;
            resolver.ResolveFailure += (sender, name) => { asked = name.Name; return null; };
            Assert.Throws<AssemblyResolutionException>(() => resolver.Resolve("Nowhere"));
            Assert.Equal("Nowhere", asked);
        }

        [Fact]
        public void LoadCachesTheAssemblyAndSetsItsActionOnce()
        {
            using var context = new UnityLinkContext(new Pipeline(), new TypeReferenceEqualityComparer(), new MethodReferenceComparer());
            var lib = context.Load(Bin + "Lib.dll");
            Assert.Same(lib, context.Resolve("Lib"));
            Assert.Equal(AssemblyAction.Link, context.Annotations.GetAction(lib));
            context.Annotations.SetAction(lib, AssemblyAction.Copy);
            Assert.Same(lib, context.Load(Bin + "Lib.dll"));
            Assert.Equal(AssemblyAction.Copy, context.Annotations.GetAction(lib));
        }

        [Fact]
        public void LinkKeepsWhatTheRootReaches()
        {
            Run("--include-assembly=" + Bin + "Game.dll", "--search-directory=" + Bin, "--search-directory=" + Framework);
            Assert.Equal(File.ReadAllBytes(Bin + "Game.dll"), File.ReadAllBytes(At("output/Game.dll")));
            Assert.False(File.Exists(At("output/System.Runtime.dll")));
            var lib = Read("output/Lib.dll");
            var used = lib.GetType("Lib.Used");
            Assert.Equal(".ctor Field Gone Value", Members(used));
            Assert.Empty(used.Properties.Concat<object>(used.Events));
            Assert.NotNull(lib.GetType("Lib.Helper"));
            Assert.Null(lib.GetType("Lib.Unused"));

            File.Copy(Bin + "Game.runtimeconfig.json", At("output/Game.runtimeconfig.json"));
            using var game = Process.Start("dotnet", At("output/Game.dll"));
            game.WaitForExit();
            Assert.Equal(0, game.ExitCode);
        }

        [Fact]
        public void CoreActionCopiesOrLinksCoreAssemblies()
        {
            Link("--core-action=copy", "--out=copy");
            Assert.Equal(File.ReadAllBytes(Path.Combine(Framework, "System.Runtime.dll")), File.ReadAllBytes(At("copy/System.Runtime.dll")));
            Link("--core-action=link");
            Assert.InRange(Read("out/System.Private.CoreLib.dll").Types.Count, 2, typeof(object).Assembly.GetTypes().Length / 2);
        }

        [Fact]
        public void TypeForwarderOnlyAssembliesAreKeptUnlessDisabled()
        {
            Link("--core-action=link");
            Assert.True(Read("out/System.Runtime.dll").HasExportedTypes);
            Link("--core-action=link", "--disable-keep-facades", "--out=gone");
            Assert.True(!File.Exists(At("gone/System.Runtime.dll")) && File.Exists(At("gone/Lib.dll")));
        }

        [Fact]
        public void LinkedAssembliesGetANewMvidUnlessDisabled()
        {
            var original = ModuleDefinition.ReadModule(Bin + "Lib.dll").Mvid;
            Link();
            Assert.NotEqual(original, Read("out/Lib.dll").Mvid);
            Link("--disable-regen-guid", "--out=same");
            Assert.Equal(original, Read("same/Lib.dll").Mvid);
        }

        [Fact]
        public void LinkXmlNamesRoots()
        {
            File.WriteAllText(At("link.xml"), "<linker><assembly fullname='Lib'><type fullname='Lib.A' preserve='fields'/><type fullname='Lib.B'><method name='M'/><field name='F'/></type>" +
                "<type fullname='Lib.Nope'/><namespace fullname='Lib.Extra'/></assembly><assembly fullname='Game'/></linker>");
            Run("--include-link-xml=link.xml", "--search-directory=" + Bin, "--search-directory=" + Framework);
            var lib = Read("output/Lib.dll");
            Assert.Equal("F", Members(lib.GetType("Lib.A")));
            Assert.Equal("F M", Members(lib.GetType("Lib.B")));
            Assert.Equal(".ctor M", Members(lib.GetType("Lib.Extra.E")));
            Assert.Null(lib.GetType("Lib.C"));
            Assert.NotNull(Read("output/Game.dll").GetType("Game.Program"));

            File.WriteAllText(At("link.xml"), "<linker><assembly fullname='Nowhere'/></linker>");
            Assert.Contains("Failed to resolve assembly: 'Nowhere", Run("--include-link-xml=link.xml"));
        }

        [Fact]
        public void XApiNamesClassesToKeep()
        {
            File.WriteAllText(At("api.xml"), "<assemblies><assembly name='Lib'><namespaces><namespace name='Lib'><classes><class name='C'/></classes></namespace></namespaces></assembly></assemblies>");
            Run("--include-x-api=api.xml", "--search-directory=" + Bin, "--search-directory=" + Framework);
            Assert.Equal(".ctor F M", Members(Read("output/Lib.dll").GetType("Lib.C")));
            Assert.Null(Read("output/Lib.dll").GetType("Lib.A"));
        }

        [Fact]
        public void DescriptorDirectoryAddsRootsForEachAssembly()
        {
            Directory.CreateDirectory(At("descriptors"));
            File.WriteAllText(At("descriptors/Lib.xml"), "<linker><assembly fullname='Lib'><type fullname='Lib.D'/></assembly></linker>");
            Link("--descriptor-directory=descriptors");
            Assert.NotNull(Read("out/Lib.dll").GetType("Lib.D"));
        }

        [Fact]
        public void EngineConventionsKeepTheirItems()
        {
            Link();
            var lib = Read("out/Lib.dll");
            Assert.Equal(".ctor Update _health", Members(lib.GetType("Lib.Engine.Player")));
            Assert.NotNull(lib.GetType("Lib.Engine.Boss"));
            Assert.NotNull(lib.GetType("Lib.Engine.Kept"));
            Assert.Null(lib.GetType("Lib.Engine.NotKept"));
            Assert.Equal("<KeptProperty>k__BackingField KeptField KeptMethod get_KeptProperty set_KeptProperty", Members(lib.GetType("Lib.Engine.Holder")));
            Assert.Equal(".ctor Handle", Members(lib.GetType("Lib.Native")));
            Assert.DoesNotContain("Unread", Members(lib.GetType("Lib.Used")));
        }

        [Theory]
        [InlineData("unity", "System.Net.HttpRequestCreator"), InlineData("net20", "System.Net.HttpRequestCreator System.UriTypeConverter"), InlineData("other", "")]
        public void ApiProfileKeepsItsWebRequestTypes(string api, string kept)
        {
            WriteAssembly(At("System.dll"), "System.Net.HttpRequestCreator", "System.UriTypeConverter", "System.Net.Other");
            File.WriteAllText(At("link.xml"), "<linker><assembly fullname='System'><type fullname='None'/></assembly></linker>");
            Run("--api=" + api, "--include-link-xml=link.xml", "--search-directory=" + _dir, "--core-action=link");
            Assert.Equal(kept, string.Join(" ", Read("output/System.dll").Types.Skip(1).Select(t => t.FullName).Order()));
        }

        [Fact]
        public void LinkSymbolsWritesMdbSymbols()
        {
            CopyGameAndReadLib().Write(At("in/Lib.dll"), new WriterParameters { WriteSymbols = true, SymbolWriterProvider = new MdbWriterProvider() });
            Link("--link-symbols");
            var linked = ModuleDefinition.ReadModule(At("out/Lib.dll"), new ReaderParameters { SymbolReaderProvider = new MdbReaderProvider() });
            Assert.NotEmpty(linked.GetType("Lib.Used").Methods.Single(m => m.Name == "Value").DebugInformation.SequencePoints);
            Link("--out=plain");
            Assert.False(File.Exists(At("plain/Lib.dll.mdb")));
        }

        [Fact]
        public void ReportNamesWhyItemsAreKept()
        {
            Link("--enable-report");
            var report = XDocument.Load(new GZipStream(File.OpenRead(At("out/linkreport.xml.gz")), CompressionMode.Decompress)).Root;
            Assert.Contains(report.Elements("method"), e => (string)e.Attribute("name") == "System.Int32 Lib.Used::Value()" && (string)e.Attribute("cause") == "System.Int32 Game.Program::Main()");
            Assert.Contains(report.Elements("type"), e => (string)e.Attribute("name") == "Lib.Helper" && (string)e.Attribute("cause") == "System.Int32 Lib.Used::Value()");
            Link("--out=plain");
            Assert.False(File.Exists(At("plain/linkreport.xml.gz")));
        }

        [Fact]
        public void UnresolvedReferencesGetStubs()
        {
            var lib = CopyGameAndReadLib();
            lib.Types.Remove(lib.GetType("Lib.MissingType"));
            lib.GetType("Lib.Used").Methods.Remove(lib.GetType("Lib.Used").Methods.Single(m => m.Name == "Gone"));
            lib.Write(At("in/Lib.dll"));
            Link();

            var linked = Read("out/Lib.dll");
            Assert.Single(linked.Types, t => t.FullName == "Lib.MissingType");
            Assert.Single(linked.GetType("Lib.Used").Methods, m => m.Name == "Gone");
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(At("out"));
            var game = ModuleDefinition.ReadModule(At("out/Game.dll"), new ReaderParameters { AssemblyResolver = resolver });
            Assert.All(game.GetMemberReferences().Where(m => m.DeclaringType.Scope.Name == "Lib"), m => Assert.NotNull(m.Resolve()));
        }
    }
}
