/*
 * Runs the Linker.dll built next to these tests as a dotnet child process inside a temporary
 * directory per test instance, and reads its output with Cecil. Run returns the child's standard
 * output and leaves its exit code in _code, so any check of _code must follow the Run it refers
 * to. Link adds search directories and --out=out, and LinkGame also roots Game.dll; tests that
 * call Run without --out read output/. Members flattens a type's member names into one ordinally
 * sorted string, so each expectation is compared whole.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Mdb;
using Mono.Linker;
using Unity.IL2CPP;
using UnityLinker;
using Xunit;

namespace Linker.Tests;

/// <summary>
/// Loaded by --custom-step; the names of the loaded assemblies and whether the output directory
/// exists yet show where in the pipeline it ran.
/// </summary>
public class PrintingStep : IStep
{
    public void Process(LinkContext context) =>
        Console.WriteLine($"step: {string.Join(" ", context.GetAssemblies().Select(a => a.Name.Name))}; written: {Directory.Exists(context.OutputDirectory)}");
}

public class LinkerTests : IDisposable
{
    /// <summary>
    /// Bin is joined to file names with no separator, relying on AppContext.BaseDirectory ending in
    /// one; Framework is the folder of the running core library, searched so that framework
    /// references resolve.
    /// </summary>
    static readonly string Bin = AppContext.BaseDirectory, Framework = Path.GetDirectoryName(typeof(object).Assembly.Location);
    /// <summary>
    /// Each test instance gets its own directory, which is also the child's working directory, so
    /// relative paths such as out land inside it and Dispose removes them all.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Holds the exit code of the most recent Run and is unchanged until the next one finishes.
    /// </summary>
    int _code;

    public void Dispose() => Directory.Delete(_dir, true);

    string Run(params string[] args)
    {
        // Only stdout is redirected, so anything the linker writes to stderr is not in the
        // returned text.
        using var process = Process.Start(new ProcessStartInfo("dotnet", args.Prepend(Bin + "Linker.dll")) { RedirectStandardOutput = true, WorkingDirectory = _dir });
        // Reading to the end before waiting keeps the child from blocking on a full output pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        _code = process.ExitCode;
        return output;
    }

    /// <summary>Links into out/ with the test's in/ folder, or the fixtures, and the framework as search directories.</summary>
    string Link(params string[] args) => Run(new[] { "--search-directory=" + At(Directory.Exists(At("in")) ? "in" : Bin), "--search-directory=" + Framework, "--out=out" }.Concat(args).ToArray());

    /// <summary>
    /// Prefers in/Game.dll when CopyGameAndReadLib made one; Link then also searches in/, so a
    /// modified Lib written there is used instead of Bin's.
    /// </summary>
    string LinkGame(params string[] args) => Link(args.Append("--include-assembly=" + At(File.Exists(At("in/Game.dll")) ? "in/Game.dll" : Bin + "Game.dll")).ToArray());

    string At(string path) => Path.Combine(_dir, path);

    /// <summary>
    /// Defaults to Lib as written by Link and LinkGame.
    /// </summary>
    ModuleDefinition Read(string path = "out/Lib.dll") => ModuleDefinition.ReadModule(At(path));

    /// <summary>The members of each type, "none" for a type that is not there.</summary>
    string Members(string path, params string[] types) => string.Join("|", types.Select(name => Read(path).GetType(name) is TypeDefinition type
        ? string.Join(" ", type.Methods.Concat<IMemberDefinition>(type.Fields).Concat(type.Properties).Concat(type.Events).Select(m => m.Name).Order(StringComparer.Ordinal)) : "none"));

    /// <summary>
    /// Creating in/ switches Link's search directory to it. The returned Lib is read from Bin with
    /// symbols so that the caller can change it and write it into in/, because Lib is not copied
    /// here.
    /// </summary>
    ModuleDefinition CopyGameAndReadLib()
    {
        Directory.CreateDirectory(At("in"));
        File.Copy(Bin + "Game.dll", At("in/Game.dll"));
        return ModuleDefinition.ReadModule(Bin + "Lib.dll", new ReaderParameters { ReadSymbols = true });
    }

    /// <summary>
    /// Each type string is split at its last dot, so "System.Net.HttpRequestCreator" becomes
    /// namespace System.Net and name HttpRequestCreator; a string with no dot makes Substring(1)
    /// throw. The assembly is named after the file, version 1.0.0.0.
    /// </summary>
    static void WriteAssembly(string path, params string[] types)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        using var assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0, 0, 0)), name, ModuleKind.Dll);
        foreach (var type in types)
            assembly.MainModule.Types.Add(new TypeDefinition(Path.GetFileNameWithoutExtension(type), Path.GetExtension(type).Substring(1), TypeAttributes.Public));
        assembly.Write(path);
    }

    /// <summary>
    /// The patterns require an unknown option or bad enum value to print a single line naming the
    /// argument, and the two unimplemented options to report NotImplementedException under a
    /// fatal-error header.
    /// </summary>
    [Theory]
    [InlineData("--version", @"^Unity CIL Linker Version \d+\.\d+\.\d+")]
    [InlineData("--bogus=1", "^[^\n]*--bogus=1\n$")]
    [InlineData("--core-action=sideways", "^[^\n]*sideways\n$")]
    [InlineData("--additional-action=x", "^Fatal error in Unity CIL Linker\nSystem.NotImplementedException: Support for --additional-action")]
    [InlineData("--parameter=x", "^Fatal error in Unity CIL Linker\nSystem.NotImplementedException: Support for --parameter")]
    public void CommandLineFailsWithExitCodeOne(string arg, string expected)
    {
        // LinkGame supplies a root and search directories, so the exit code of 1 comes from the
        // argument under test.
        Assert.Matches(expected, LinkGame(arg));
        Assert.Equal(1, _code);
    }

    [Fact]
    public void NoRootPrintsErrorAndHelp()
    {
        // Link alone gives no root, so the linker must refuse and print its help.
        var output = Link();
        Assert.StartsWith("Unity CIL Linker\nError: No resolver was created (use --include-link-xml, --include-assembly or --include-x-api)", output);
        // The help must name every LinkerOptions field by its option name.
        Assert.All(typeof(LinkerOptions).GetFields(), field => Assert.Contains(LinkerOptions.NameFor(field.Name), output));
        Assert.Equal(1, _code);
    }

    [Fact]
    public void ReferenceMissingFromSearchDirectoriesIsFatal()
    {
        // Only Bin is searched, so Game's reference to System.Runtime cannot be found.
        Assert.Contains("Failed to resolve assembly: 'System.Runtime", Run("--include-assembly=" + Bin + "Game.dll", "--search-directory=" + Bin));
        Assert.Equal(1, _code);
    }

    [Fact]
    public void I18nAssembliesAreChosenByName()
    {
        foreach (var name in new[] { "I18N", "I18N.West", "I18N.Rare" })
            WriteAssembly(At(name + ".dll"));
        // I18N.CJK is never written and no check depends on it; I18N.West must be copied byte for
        // byte, I18N is output as well, and the unrequested I18N.Rare is not.
        LinkGame("--i18n=west,cjk", "--search-directory=" + _dir);
        Assert.Equal(File.ReadAllBytes(At("I18N.West.dll")), File.ReadAllBytes(At("out/I18N.West.dll")));
        Assert.True(File.Exists(At("out/I18N.dll")) && !File.Exists(At("out/I18N.Rare.dll")));
        Assert.Contains("'klingon' was not found", LinkGame("--i18n=klingon"));
    }

    [Fact]
    public void CustomStepsArePlacedInThePipeline()
    {
        // A spec is "type full name,assembly path"; a -Step: or +Step: prefix places it before or
        // after that step.
        var step = typeof(PrintingStep).FullName + "," + typeof(PrintingStep).Assembly.Location;
        // Before LoadReferencesStep only the root Game is loaded, and after it Lib too; separate
        // --out folders keep an earlier run's directory from showing as written.
        Assert.Contains("step: Game; written: False", LinkGame("--custom-step=-LoadReferencesStep:" + step, "--out=before"));
        Assert.Matches("step: Game .*Lib.*; written: False", LinkGame("--custom-step=+LoadReferencesStep:" + step, "--out=after"));
        // With no prefix the step is expected to run after the output is written.
        Assert.Contains("written: True", LinkGame("--custom-step=" + step));
    }

    [Fact]
    public void ResolverSearchesInOrderAndCaches()
    {
        // The unreadable Lib.exe in the first directory must be skipped, and in b, Lib.exe is
        // expected ahead of Lib.dll, so Lib resolves to the empty assembly that WriteAssembly
        // made.
        File.WriteAllText(At("Lib.exe"), "not an assembly");
        Directory.CreateDirectory(At("b"));
        File.Copy(Bin + "Lib.dll", At("b/Lib.dll"));
        foreach (var file in new[] { "b/Lib.exe", "b/Win.winmd", "b/Win.dll" })
            WriteAssembly(At(file));
        using var resolver = new UnityAssemblyResolver();
        resolver.AddSearchDirectory(_dir);
        resolver.AddSearchDirectory(At("b"));

        var lib = resolver.Resolve("Lib");
        Assert.Equal(At("b/Lib.exe"), lib.MainModule.FileName);
        // Caching another copy of Lib returns the one already cached under that name.
        Assert.Same(lib, resolver.CacheAssembly(AssemblyDefinition.ReadAssembly(Bin + "Lib.dll")));
        Assert.Same(lib, resolver.Resolve("Lib"));
        Assert.True(resolver.IsAssemblyCached(new AssemblyNameReference("Lib", null)));
        // ResolveName returns the cached assembly's name, so the requested version 9.0 comes back
        // as 1.0.0.0.
        Assert.Equal(lib.Name.Version, resolver.ResolveName(new AssemblyNameReference("Lib", new Version(9, 0))).Version);
        // For a Windows Runtime reference, .winmd is expected ahead of .dll.
        Assert.EndsWith(".winmd", resolver.Resolve(new AssemblyNameReference("Win", null) { IsWindowsRuntime = true }).MainModule.FileName);

        string asked = null;
        // A handler returning null still leaves resolution to throw, after it has been asked for
        // the name.
        resolver.ResolveFailure += (sender, name) => { asked = name.Name; return null; };
        Assert.Throws<AssemblyResolutionException>(() => resolver.Resolve("Nowhere"));
        Assert.Equal("Nowhere", asked);
    }

    [Fact]
    public void LoadCachesTheAssemblyAndSetsItsActionOnce()
    {
        // A new load gets Link as its action, and a second Load of the same path returns the
        // cached assembly and keeps the Copy set in between.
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
        // With no --out the linker writes to output/.
        Run("--include-assembly=" + Bin + "Game.dll", "--search-directory=" + Bin, "--search-directory=" + Framework);
        // The root comes out byte-identical, and framework assemblies such as System.Runtime are
        // not output by default.
        Assert.Equal(File.ReadAllBytes(Bin + "Game.dll"), File.ReadAllBytes(At("output/Game.dll")));
        Assert.False(File.Exists(At("output/System.Runtime.dll")));
        // Used keeps .ctor, Value and the Field it reads, plus Gone because the kept Game's
        // Missing calls it; Unread, NotCalled, Property and Event go, Helper keeps only Two and
        // Unused is removed.
        Assert.Equal(".ctor Field Gone Value|Two|none", Members("output/Lib.dll", "Lib.Used", "Lib.Helper", "Lib.Unused"));

        // The runtimeconfig lets dotnet run the linked Game, and exit code 0 means Value still
        // returned 42.
        File.Copy(Bin + "Game.runtimeconfig.json", At("output/Game.runtimeconfig.json"));
        using var game = Process.Start("dotnet", At("output/Game.dll"));
        game.WaitForExit();
        Assert.Equal(0, game.ExitCode);
    }

    [Fact]
    public void CoreActionCopiesOrLinksCoreAssemblies()
    {
        LinkGame("--core-action=copy", "--out=copy");
        Assert.Equal(File.ReadAllBytes(Path.Combine(Framework, "System.Private.CoreLib.dll")), File.ReadAllBytes(At("copy/System.Private.CoreLib.dll")));
        LinkGame("--core-action=link");
        // Linking must cut the core library to between 2 types and half the types of the running
        // one.
        Assert.InRange(Read("out/System.Private.CoreLib.dll").Types.Count, 2, typeof(object).Assembly.GetTypes().Length / 2);
    }

    [Fact]
    public void TypeForwarderOnlyAssembliesAreKeptUnlessDisabled()
    {
        LinkGame("--core-action=link");
        // System.Runtime only forwards types, and it is still output unless --disable-keep-facades
        // is given.
        Assert.True(Read("out/System.Runtime.dll").HasExportedTypes);
        LinkGame("--core-action=link", "--disable-keep-facades", "--out=gone");
        Assert.True(!File.Exists(At("gone/System.Runtime.dll")) && File.Exists(At("gone/Lib.dll")));
    }

    [Fact]
    public void LinkedAssembliesGetANewMvidUnlessDisabled()
    {
        var original = ModuleDefinition.ReadModule(Bin + "Lib.dll").Mvid;
        LinkGame();
        // Linking must give Lib a new Mvid, and --disable-regen-guid must keep the fixture's.
        Assert.NotEqual(original, Read().Mvid);
        LinkGame("--disable-regen-guid", "--out=same");
        Assert.Equal(original, Read("same/Lib.dll").Mvid);
    }

    [Fact]
    public void LinkXmlNamesRoots()
    {
        File.WriteAllText(At("link.xml"), "<linker><assembly fullname='Lib'><type fullname='Lib.A' preserve='fields'/><type fullname='Lib.B'><method name='M'/><field name='F'/></type>" +
            "<type fullname='Lib.Nope'/><namespace fullname='Lib.Extra'/></assembly><assembly fullname='Game'/></linker>");
        Link("--include-link-xml=link.xml");
        // A with preserve='fields' keeps only F, B keeps just the M and F it names, the namespace
        // entry keeps E whole, unnamed C is removed and the absent Lib.Nope still lets Lib be
        // written.
        Assert.Equal("F|F M|.ctor M|none", Members("out/Lib.dll", "Lib.A", "Lib.B", "Lib.Extra.E", "Lib.C"));
        // An assembly entry with no children keeps all of Game, including the uncalled Missing.
        Assert.Equal("Main Missing", Members("out/Game.dll", "Game.Program"));

        File.WriteAllText(At("link.xml"), "<linker><assembly fullname='Nowhere'/></linker>");
        // An assembly named in link.xml that cannot be found must be reported.
        Assert.Contains("Failed to resolve assembly: 'Nowhere", Link("--include-link-xml=link.xml"));
    }

    [Fact]
    public void XApiNamesClassesToKeep()
    {
        File.WriteAllText(At("api.xml"), "<assemblies><assembly name='Lib'><namespaces><namespace name='Lib'><classes><class name='C'/></classes></namespace></namespaces></assembly></assemblies>");
        Link("--include-x-api=api.xml");
        // The class named in the x-api file keeps all of its members, while A, named nowhere, is
        // removed.
        Assert.Equal(".ctor F M|none", Members("out/Lib.dll", "Lib.C", "Lib.A"));
    }

    [Fact]
    public void DescriptorDirectoryAddsRootsForEachAssembly()
    {
        Directory.CreateDirectory(At("descriptors"));
        // The descriptor is named after the assembly it roots.
        File.WriteAllText(At("descriptors/Lib.xml"), "<linker><assembly fullname='Lib'><type fullname='Lib.D'/></assembly></linker>");
        LinkGame("--descriptor-directory=descriptors");
        Assert.Equal(".ctor", Members("out/Lib.dll", "Lib.D"));
    }

    [Fact]
    public void EngineConventionsKeepTheirItems()
    {
        LinkGame();
        // In order: Player, a MonoBehaviour subclass, keeps its unused private Update and _health;
        // Boss keeps .ctor; Kept keeps the type but no members, hence the empty segment; NotKept
        // is gone; Holder keeps only [Preserve] members plus the property's accessors and backing
        // field; Native keeps Handle but not Other.
        Assert.Equal(".ctor Update _health|.ctor||none|<KeptProperty>k__BackingField KeptField KeptMethod KeptProperty get_KeptProperty set_KeptProperty|.ctor Handle",
            Members("out/Lib.dll", "Lib.Engine.Player", "Lib.Engine.Boss", "Lib.Engine.Kept", "Lib.Engine.NotKept", "Lib.Engine.Holder", "Lib.Native"));
    }

    [Theory]
    [InlineData("unity", "System.Net.HttpRequestCreator"), InlineData("net20", "System.Net.HttpRequestCreator System.UriTypeConverter"), InlineData("other", "")]
    public void ApiProfileKeepsItsWebRequestTypes(string api, string kept)
    {
        WriteAssembly(At("System.dll"), "System.Net.HttpRequestCreator", "System.UriTypeConverter", "System.Net.Other");
        // None is not a type in System, so the types that survive come from the --api profile.
        File.WriteAllText(At("link.xml"), "<linker><assembly fullname='System'><type fullname='None'/></assembly></linker>");
        Run("--api=" + api, "--include-link-xml=link.xml", "--search-directory=" + _dir, "--core-action=link");
        // Skip(1) drops <Module>, which Cecil lists first.
        Assert.Equal(kept, string.Join(" ", Read("output/System.dll").Types.Skip(1).Select(t => t.FullName).Order()));
    }

    [Fact]
    public void LinkSymbolsWritesMdbSymbols()
    {
        // Lib is written to in/ with Mdb symbols so that LinkGame links this copy, whose symbols
        // --link-symbols must carry to the output.
        CopyGameAndReadLib().Write(At("in/Lib.dll"), new WriterParameters { WriteSymbols = true, SymbolWriterProvider = new MdbWriterProvider() });
        LinkGame("--link-symbols");
        var linked = ModuleDefinition.ReadModule(At("out/Lib.dll"), new ReaderParameters { SymbolReaderProvider = new MdbReaderProvider() });
        Assert.NotEmpty(linked.GetType("Lib.Used").Methods.Single(m => m.Name == "Value").DebugInformation.SequencePoints);
        LinkGame("--out=plain");
        // Without the flag no .mdb is written beside the linked Lib.
        Assert.False(File.Exists(At("plain/Lib.dll.mdb")));
    }

    [Fact]
    public void ReportNamesWhyItemsAreKept()
    {
        Run("--enable-report", "--include-assembly=" + Bin + "Game.dll", "--search-directory=" + Bin, "--search-directory=" + Framework);
        var report = new StreamReader(new GZipStream(File.OpenRead(At("output/linkreport.xml.gz")), CompressionMode.Decompress)).ReadToEnd();
        // Each kept item names the member that caused it: Value because Main calls it, and Helper
        // because Value calls Two.
        Assert.Contains("<method name=\"System.Int32 Lib.Used::Value()\" cause=\"System.Int32 Game.Program::Main()\" />", report);
        Assert.Contains("<type name=\"Lib.Helper\" cause=\"System.Int32 Lib.Used::Value()\" />", report);
        LinkGame("--out=plain");
        Assert.False(File.Exists(At("plain/linkreport.xml.gz")));
    }

    [Fact]
    public void UnresolvedReferencesGetStubs()
    {
        // Removing MissingType and Used.Gone leaves Game's Missing referring to members that Lib
        // no longer has.
        var lib = CopyGameAndReadLib();
        lib.Types.Remove(lib.GetType("Lib.MissingType"));
        lib.GetType("Lib.Used").Methods.Remove(lib.GetType("Lib.Used").Methods.Single(m => m.Name == "Gone"));
        lib.Write(At("in/Lib.dll"));
        LinkGame();
        // The linker must add stubs: MissingType with Run and Used with Gone, each once although
        // Missing calls both twice.
        Assert.Equal("Run|.ctor Field Gone Value", Members("out/Lib.dll", "Lib.MissingType", "Lib.Used"));

        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(At("out"));
        var game = ModuleDefinition.ReadModule(At("out/Game.dll"), new ReaderParameters { AssemblyResolver = resolver });
        // Read against out/, every member reference from Game into Lib must resolve to the stubbed
        // or kept members.
        Assert.All(game.GetMemberReferences().Where(m => m.DeclaringType.Scope.Name == "Lib"), m => Assert.NotNull(m.Resolve()));
    }
}
