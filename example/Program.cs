/*
 * Command-line demonstration that opens a Unity project folder and one of its scenes through
 * EditorHost, rebuilds the content assembly, and prints what each collector finds. It prints the
 * scene's script dependencies and whether they compile, then resources, scripts, shader includes,
 * streaming assets, the scene's asset dependencies and the custom asmdef with its references. Show
 * sorts each list before printing, so the output does not follow file system order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using Pelvarel.CustomAssembly;
using Pelvarel.Scripts;
using Pelvarel.Utils;
using UnityEditor.SceneManagement;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <unity project folder> <scene path>");
    return 1;
}

// Load makes the project folder the current directory, so the relative scene path and every later
// relative path resolve inside the project.
EditorHost.Load(args[0]);
var scene = EditorSceneManager.OpenScene(args[1]);
EditorHost.BuildContentAssembly();

var sceneScripts = References.CollectScriptDependenciesFromActiveScene();
Show("Scene scripts", sceneScripts.scriptReferences);
Console.WriteLine($"willCompile: {sceneScripts.willCompile}, exceededMaxAttempts: {sceneScripts.exceededMaxAttempts}");
Console.WriteLine($"Compiled scene scripts: {Compiler.CompileScripts(sceneScripts.scriptReferences)}");
Show("Resources", Assets.CollectAllResources());
Show("Scripts", Assets.CollectAllScripts());
Show("Shader includes", Assets.CollectAllShaderIncludes());
Show("Streaming assets", Assets.CollectStreamingAssets());
Show("Scene dependencies", Assets.CollectDependenciesOfAssets(new List<string> { scene.path }));
Console.WriteLine($"Asmdef: {CustomAssemblyProvider.AssetPath()}");
Show("Asmdef references", CustomAssemblyProvider.CustomAssembly().references);
Console.WriteLine($"Scripts associated with asmdef: {CustomAssemblyProvider.AreScriptsAssociatedWithAsmdef()}");
return 0;

static void Show(string label, IEnumerable<string> items)
{
    Console.WriteLine($"{label}: {string.Join(", ", items.OrderBy(item => item))}");
}
