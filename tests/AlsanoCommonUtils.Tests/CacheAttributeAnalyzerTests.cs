/*
 * Compiles a small class holding each given member, runs CacheAttributeAnalyzer over it and checks
 * that the distinct diagnostic ids equal the one expected, or none at all. The rows pair each
 * misuse of Cache or CacheKeyIgnore with its id. They range from unsupported parameter and return
 * types to a missing name and a CacheKeyIgnore outside a cached method.
 */
using System.Collections.Immutable;
using Alsano.CommonUtils.Analyzers;
using Alsano.CommonUtils.AOP;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;

namespace Alsano.CommonUtils.Tests;

public class CacheAttributeAnalyzerTests
{
    /// <summary>
    /// The final row uses a value parameter, a string, a list of a plain DTO, an ignored object
    /// parameter and ExpirySeconds = -1, and none of these draws a diagnostic. ExpirySeconds = 0
    /// does draw one.
    /// </summary>
    [Theory]
    [InlineData("CACHE001", "[Cache(Name = \"n\")] public int M(System.IO.Stream s) => 1;")]
    [InlineData("CACHE002", "[Cache(Name = \"n\")] public int M(IEnumerable<int> items) => 1;")]
    [InlineData("CACHE003", "[Cache(Name = \"n\")] public ValueTask<int> M() => default;")]
    [InlineData("CACHE004", "[Cache] public int M() => 1;")]
    [InlineData("CACHE004", "[Cache(Name = \"n\", ExpirySeconds = 0)] public int M() => 1;")]
    [InlineData("CACHE005", "[Cache(Name = \"n\")] public int M(object o) => 1;")]
    [InlineData("CACHE006", "[Cache(Name = \"n\")] public int M(out int x) { x = 1; return 1; }")]
    [InlineData("CACHE006", "[Cache(Name = \"n\")] public void M() { }")]
    [InlineData("CACHE007", "public int M([CacheKeyIgnore(\"trace\")] int x) => 1;")]
    [InlineData("CACHE008", "[Cache(Name = \"n\")] public int M([CacheKeyIgnore(\" \")] int x) => 1;")]
    [InlineData("CACHE009", "[Cache(Name = \"n\")] public IEnumerable<int> M() => null;")]
    [InlineData("CACHE009", "[Cache(Name = \"n\")] public Task<System.IO.MemoryStream> M() => null;")]
    [InlineData(null, "public class Dto { public int A { get; set; } public List<string> B { get; set; } }\n" +
        "[Cache(Name = \"n\", ExpirySeconds = -1)] public Task<int> M(int a, string b, List<Dto> c, [CacheKeyIgnore(\"trace\")] object d) => null;")]
    public async Task ReportsEachMisuseAndNothingOnAWellFormedMethod(string? expectedId, string member)
    {
        var source = "using System.Collections.Generic; using System.Threading.Tasks; using Alsano.CommonUtils.AOP;\n" +
            "public class C {\n" + member + "\n}";
        // The runtime's own assemblies plus the one defining CacheAttribute are what the snippet
        // needs to bind.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
            .Append(typeof(CacheAttribute).Assembly.Location)
            .Select(path => MetadataReference.CreateFromFile(path));
        var compilation = CSharpCompilation.Create("Probe", new[] { CSharpSyntaxTree.ParseText(source) }, references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        // A snippet that failed to compile would make the diagnostic check meaningless, so compile
        // errors fail the row first.
        Assert.Empty(compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));

        var diagnostics = await compilation.WithAnalyzers(ImmutableArray.Create<DiagnosticAnalyzer>(new CacheAttributeAnalyzer()))
            .GetAnalyzerDiagnosticsAsync();

        // Distinct lets one rule fire more than once on a member, while still requiring that no
        // other id appears.
        Assert.Equal(expectedId == null ? Array.Empty<string>() : new[] { expectedId }, diagnostics.Select(d => d.Id).Distinct());
    }
}
