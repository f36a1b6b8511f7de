// leftout: finds which of the game's files compile against the engine stand-in, by compiling them
// all, leaving out every file with an error and compiling again until what is left builds. Prints
// the files left out, one a line, for the game project's list.
//
//   dotnet run --project tools/leftout -- STANDIN_DIR GAME_SRC_DIR
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

var opts = new CSharpParseOptions(LanguageVersion.Latest);
var copts = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, allowUnsafe: true);
IEnumerable<SyntaxTree> Parse(string dir) => Directory.GetFiles(dir, "*.cs", SearchOption.AllDirectories)
    .Where(f => !f.Split(Path.DirectorySeparatorChar).Any(p => p == "bin" || p == "obj"))
    .OrderBy(f => f, StringComparer.Ordinal)
    .Select(f => CSharpSyntaxTree.ParseText(File.ReadAllText(f), opts, f));
var platform = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
    .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p)).ToList();
var engine = CSharpCompilation.Create("UnityEngine", Parse(args[0]), platform, copts);
var engineErrors = engine.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
foreach (var d in engineErrors.Take(20)) Console.Error.WriteLine("stand-in: " + d);
if (engineErrors.Count > 0) return 1;
// The engine goes in as a built image, as the real build sees it (an empty namespace, say, is
// not seen from another assembly).
var image = new MemoryStream();
engine.Emit(image);
var refs = platform.Append(MetadataReference.CreateFromImage(image.ToArray())).ToList();
var trees = Parse(args[1]).ToList();
var left = new List<string>();
while (true)
{
    var game = CSharpCompilation.Create("SwingUnityPort", trees, refs, copts);
    var bad = game.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error)
        .Select(d => d.Location.SourceTree).Where(t => t != null).Distinct().ToList();
    Console.Error.WriteLine($"{trees.Count} files, {bad.Count} with errors");
    if (bad.Count == 0) break;
    left.AddRange(bad.Select(t => Path.GetFileName(t.FilePath)));
    trees = trees.Except(bad).ToList();
}
foreach (var f in left.OrderBy(f => f, StringComparer.Ordinal)) Console.WriteLine(f);
return 0;
