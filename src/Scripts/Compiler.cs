/*
 * Compiles a list of C# source files into CaffeinePlus.dll with a portable PDB, calling Roslyn
 * directly rather than going through Unity's own build. It borrows its settings from the player
 * assembly named CaffeinePlus that Unity's compilation pipeline reports. That assembly's define
 * symbols drive parsing, and its compiled references, plus the outputs of the assemblies it
 * references, become metadata references. Output goes to a Temporary folder beside Assets, and the
 * method returns the DLL path on success or null on any failure, logging the cause.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;
using UnityEditor;
using UnityEditor.Compilation;

namespace Pelvarel.Scripts
{
    public static class Compiler
    {
        public static string CompileScripts(List<string> scripts)
        {
            // Null or empty input returns null without logging anything.
            if (scripts == null || scripts.Count <= 0)
                return null;
            try
            {
                const string asmdefName = "CaffeinePlus";

                // Find and configure CSharp Parse Options for our target DLL
                var assemblies = CompilationPipeline.GetAssemblies(AssembliesType.Player);
                // If Unity reports no such assembly, there are no defines or references to borrow,
                // so the process stops.
                var asmdefAsm = assemblies.FirstOrDefault(a => a.name == asmdefName);
                if (asmdefAsm == null)
                {
                    UnityEngine.Debug.Log("Unable to locate CaffeinePlus.asmdef.  Aborting process");
                    return null;
                }

                // Passing the asmdef's defines makes #if blocks resolve as they would in Unity's
                // player build.
                var parseOptions = new CSharpParseOptions(languageVersion: LanguageVersion.Default,
                    documentationMode: DocumentationMode.Parse, kind: SourceCodeKind.Regular, preprocessorSymbols: asmdefAsm.defines);

                // Parse Scripts
                var syntaxTrees = scripts.Select(scriptPath =>
                {
                    var code = File.ReadAllText(scriptPath);
                    var sourceText = SourceText.From(code, Encoding.UTF8);
                    // Keeping the file path on each tree lets diagnostics name the source file.
                    return CSharpSyntaxTree.ParseText(sourceText, parseOptions, path: scriptPath);
                }).ToList();

                if (syntaxTrees == null || syntaxTrees.Count <= 0)
                {
                    UnityEngine.Debug.LogError("Error attempting to parse C# scripts. Aborting process");
                    return null;
                }

                // Compile DLL
                var references = new HashSet<string>(asmdefAsm.compiledAssemblyReferences);
                // The HashSet removes duplicate paths; an empty set aborts, since no type could be
                // resolved without references.
                if (references == null || references.Count <= 0)
                {
                    UnityEngine.Debug.LogError("Error auto-detecting assembly references. Aborting process");
                    return null;
                }

                // Each project assembly that the asmdef references adds its built DLL path;
                // entries without an output path are skipped.
                var referenceAssemblies = asmdefAsm.assemblyReferences
                    .Where(a => a != null && !string.IsNullOrEmpty(a.outputPath))
                    .Select(a => a.outputPath).ToList();
                if (referenceAssemblies != null && referenceAssemblies.Count > 0)
                {
                    references.UnionWith(referenceAssemblies);
                }

                // Resolves to a Temporary folder in the project root, one level above Assets.
                var tempPath = Path.GetFullPath(Path.Combine(UnityEngine.Application.dataPath, "..", "Temporary"));

                // Does nothing if the folder already exists, so repeated runs reuse it.
                Directory.CreateDirectory(tempPath);

                // FileMode.Create truncates, so each run overwrites the previous DLL and PDB.
                var dllPath = Path.Combine(tempPath, $"{asmdefName}.dll");
                var pdbPath = Path.Combine(tempPath, $"{asmdefName}.pdb");

                var compilation = CSharpCompilation.Create(
                    asmdefName,
                    syntaxTrees: syntaxTrees,
                    references: references.Select(r => MetadataReference.CreateFromFile(r)),
                    options: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

                // compile our DLL
                using var outputStream = new FileStream(dllPath, FileMode.Create, FileAccess.Write, FileShare.None);
                // Both streams are declared with using, so they close when the try block exits,
                // including on the early return after a failed emit; FileShare.None keeps other
                // readers out while writing.
                using var pdbStream = new FileStream(pdbPath, FileMode.Create, FileAccess.Write, FileShare.None);
                var emitOpts = new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb);
                var emitResult = compilation.Emit(outputStream, pdbStream, options: emitOpts);
                if (!emitResult.Success)
                {
                    // Warnings are left out of the log; only error diagnostics are reported.
                    var failures = emitResult.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error);
                    foreach (var diagnostic in failures)
                    {
                        UnityEngine.Debug.LogError($"Compilation Error: {diagnostic.GetMessage()}");
                    }

                    UnityEngine.Debug.LogError("DLL Compilation Failed.");
                    return null;
                }

                // The streams are disposed as the method returns, so the caller gets a path to a
                // closed file.
                return dllPath;
            }
            catch (Exception e)
            {
                // Any exception, for example from a script that cannot be read, ends up here, and
                // the method then falls through to return null.
                UnityEngine.Debug.Log($"Inner Exception: {e.Message}");
            }

            return null;
        }
    }
}
