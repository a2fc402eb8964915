/*
 * Compiles the fixture assemblies with Roslyn once, before the first test, into a temp folder that
 * the tests share. Each test then builds a fresh PlugInAnalyzer over a test environment that reads
 * the real file system and treats only System.Private.CoreLib and System.Runtime as framework
 * assemblies. The tests check three results: what a plug-in bundle reports (its components, types,
 * checksums, the strong named reference and the reference that cannot be found), how an interface
 * bundle reports a forwarded type, and how a file that is not an assembly is reported.
 */
using System.Collections.Immutable;
using System.IO.Abstractions;
using System.Reflection;
using ELREVIA.APPlugInAnalyzer;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using TypeKind = ELREVIA.APPlugInAnalyzer.TypeKind;

public class PlugInAnalyzerTests
{
    // Plug-in fixtures compiled with Roslyn: Itf (interface assembly declaring the host attributes),
    // Gac (strong named), Fwd (forwards Itf.IFoo) and P.plugin, which references Itf, Gac and a
    // Missing assembly that is never written.
    private static readonly string Dir = Directory.CreateTempSubdirectory("plugins").FullName;

    /// <summary>
    /// The static constructor runs before the first test uses the class, so every test finds all
    /// fixture files already written to Dir.
    /// </summary>
    static PlugInAnalyzerTests() => BuildFixtures();

    /// <summary>
    /// GacSearchPaths is empty and IsAssemblyInGac answers false for every name, so no assembly is
    /// ever reported as found in a GAC, and FoundInGac is expected to be false.
    /// </summary>
    private class Environment : IPlugInAnalyzerEnvironment
    {
        public IFileSystem FileSystem { get; } = new FileSystem();
        public IEnumerable<string> GacSearchPaths { get; } = Array.Empty<string>();
        public bool IsFrameworkAssembly(AssemblyName n) => n.Name is "System.Private.CoreLib" or "System.Runtime";
        public bool IsAssemblyInGac(AssemblyName n) => false;
    }

    private static PlugInAnalyzer Analyzer() => new(new Environment(), NullLogger.Instance);

    /// <summary>
    /// Emits into memory and fails the test with the compiler diagnostics if the compilation fails.
    /// It writes every assembly except Missing to Dir as name.dll, so Missing exists only as a
    /// reference. The returned image reference lets later fixtures compile against this one.
    /// </summary>
    private static MetadataReference Compile(string name, string code, bool strongName = false, params MetadataReference[] refs)
    {
        var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary);
        // Public signing borrows the real public key of the assembly that declares ILogger, with
        // no private key, so the assembly gets a strong name. The PublicKeyToken expected for Gac
        // in the first test is the token of that key.
        if (strongName)
            options = options.WithPublicSign(true).WithCryptoPublicKey(typeof(ILogger).Assembly.GetName().GetPublicKey()!.ToImmutableArray());
        // Only the core library is added next to the given references, so the fixtures can use
        // nothing else from the framework.
        var compilation = CSharpCompilation.Create(name, [CSharpSyntaxTree.ParseText(code)], refs.Append(MetadataReference.CreateFromFile(typeof(object).Assembly.Location)), options);
        using var stream = new MemoryStream();
        var result = compilation.Emit(stream);
        Assert.True(result.Success, string.Join("\n", result.Diagnostics));
        if (name != "Missing")
            File.WriteAllBytes(Path.Combine(Dir, name + ".dll"), stream.ToArray());
        return MetadataReference.CreateFromImage(stream.ToArray());
    }

    private static void BuildFixtures()
    {
        // The five attribute classes are declared in Itf under this namespace, and P.plugin names
        // them by this full prefix.
        const string C = "PELTELOR.ElreVia.Core.Components.";
        // Each attribute has a constructor with an optional string, so both the bare form
        // [ReleasedClass] and the form with an argument, such as [TypeGuid("...")], compile.
        var itf = Compile("Itf", "namespace PELTELOR.ElreVia.Core.Components { " +
            string.Concat(new[] { "PlugInGuid", "TypeGuid", "SystemInterface", "ReleasedClass", "ReleasedInterface" }.Select(n => $"public class {n}Attribute : System.Attribute {{ public {n}Attribute(string s = null) {{}} }} ")) +
            "} namespace Itf { [" + C + "ReleasedInterface] public interface IFoo { int Run(string s); } }");
        // Base implements IDisposable, so Foo gets that interface only through a base type that
        // lives in another assembly.
        var gac = Compile("Gac", "namespace Gac { public class Base : System.IDisposable { public void Dispose() {} } }", strongName: true);
        var missing = Compile("Missing", "namespace Missing { public class M {} }");
        // Fwd declares no types of its own; it only forwards Itf.IFoo to Itf.
        Compile("Fwd", "[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(Itf.IFoo))]", false, itf);
        // Foo references all three assemblies: it derives from Gac.Base, implements Itf.IFoo and
        // has a field of type Missing.M, which can never be resolved from Dir.
        Compile("P.plugin", $"[assembly: {C}PlugInGuid(\"6f1d1a0e-5f0b-4a57-9d3c-1f2e3d4c5b6a\")] [assembly: System.Reflection.AssemblyCompany(\"ACME\")] " +
            $"namespace P {{ [{C}TypeGuid(\"2c9e8f3a-1b4d-4e5f-8a7b-6c5d4e3f2a1b\"), {C}SystemInterface(\"Itf.IFoo\"), {C}ReleasedClass] " +
            "public class Foo : Gac.Base, Itf.IFoo { public Missing.M Dependency; public int Run(string s) => 0; " +
            $"[{C}TypeGuid(\"9b2f6e1c-4d3a-4b8e-a5f7-0c1d2e3f4a5b\")] public class Inner {{}} }} }}", false, itf, gac, missing);
    }

    [Fact]
    public void AnalyzePlugInBundle_ReportsComponentsTypesAndFailedDependency()
    {
        var bundle = Analyzer().AnalyzePlugInBundle([Path.Combine(Dir, "P.plugin.dll")]);

        var plugIn = Assert.Single(bundle.PlugInComponents);
        Assert.Equal(Guid.Parse("6f1d1a0e-5f0b-4a57-9d3c-1f2e3d4c5b6a"), plugIn.Guid);
        Assert.Equal("ACME", plugIn.Company);
        // The nested type is reported once, as Outer+Inner.
        Assert.Equal(["P.Foo", "P.Foo+Inner"], plugIn.TypeInfos.Select(t => t.TypeName).Order());
        var foo = plugIn.TypeInfos.Single(t => t.TypeName == "P.Foo");
        Assert.Equal(("P.Foo", TypeKind.Class, Guid.Parse("2c9e8f3a-1b4d-4e5f-8a7b-6c5d4e3f2a1b"), "Itf.IFoo"), (foo.TypeName, foo.Kind, foo.TypeGuid, foo.SystemItf));
        // The checksum is expected as exactly eight uppercase hex digits.
        Assert.Matches("^[0-9A-F]{8}$", foo.Checksum);
        // System.IDisposable is inherited from Gac.Base, found by the base type resolver.
        Assert.Equal(["Itf.IFoo", "System.IDisposable"], foo.ItfTypes.Order());

        var itf = Assert.Single(bundle.InterfaceComponents);
        // No fixture sets an assembly version, so every fixture's name carries Version=0.0.0.0.
        Assert.StartsWith("Itf, Version=0.0.0.0", itf.AssemblyName);
        var iFoo = Assert.Single(itf.TypeInfos, t => t.TypeName == "Itf.IFoo");
        Assert.Equal(TypeKind.Interface, iFoo.Kind);
        Assert.NotNull(iFoo.Checksum);
        Assert.Equal("Gac, Version=0.0.0.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", Assert.Single(bundle.GacComponents).Name);
        // Missing is the only failed dependency because Compile never wrote it to disk.
        var failed = Assert.Single(bundle.FailedDependencies);
        Assert.Equal("Missing, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null", failed.Name);
        Assert.False(failed.FoundInGac);
    }

    [Fact]
    public void AnalyzeInterfaceBundle_ReportsForwardedTypes()
    {
        var components = Analyzer().AnalyzeInterfaceBundle([Path.Combine(Dir, "Fwd.dll")]);

        var fwd = Assert.Single(components, c => c.AssemblyName.StartsWith("Fwd,"));
        var iFoo = Assert.Single(fwd.TypeInfos);
        Assert.Equal(("Itf.IFoo", TypeKind.Interface), (iFoo.TypeName, iFoo.Kind));
        Assert.StartsWith("Itf, Version=0.0.0.0", iFoo.TypeForwardedTo);
        // Only Fwd.dll was passed, yet the result must also hold Itf, and the checksum reported
        // for the forward must equal that of IFoo in Itf.
        Assert.Equal(iFoo.Checksum, Assert.Single(components, c => c.AssemblyName.StartsWith("Itf,")).TypeInfos.Single(t => t.TypeName == "Itf.IFoo").Checksum);
    }

    [Fact]
    public void AnalyzePlugInBundle_ReportsFileThatIsNoAssembly()
    {
        // A separate temp folder keeps the broken file out of the shared Dir.
        var file = Path.Combine(Directory.CreateTempSubdirectory("plugins").FullName, "Broken.plugin.dll");
        File.WriteAllText(file, "not an assembly");

        var bundle = Analyzer().AnalyzePlugInBundle([file]);

        Assert.Empty(bundle.PlugInComponents);
        // A file that cannot be read as an assembly gives no component and is reported as a failed
        // dependency under its full path.
        Assert.Equal(file, Assert.Single(bundle.FailedDependencies).Name);
    }
}
