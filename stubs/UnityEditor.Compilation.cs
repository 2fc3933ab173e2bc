// A stand-in for the Unity editor (UnityEditor.Compilation): one player assembly for each .asmdef
// under Assets, holding the scripts in its folder and below that no nearer .asmdef holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEditor.Compilation
{
    public enum AssembliesType
    {
        Player
    }

    public class Assembly
    {
        public string name { get; internal set; }
        public string[] sourceFiles { get; internal set; }
        public string[] defines { get; internal set; }
        public string[] compiledAssemblyReferences { get; internal set; }
        public Assembly[] assemblyReferences { get; internal set; }
        public string outputPath { get; internal set; }
    }

    public static class CompilationPipeline
    {
        /// <summary>
        /// Every assembly here gets these three fixed defines, whereas Unity gives each assembly
        /// the full set of scripting defines for its build.
        /// </summary>
        private static readonly string[] HostDefines = { "UNITY_5_3_OR_NEWER", "UNITY_EDITOR", "UNITY_STANDALONE" };

        public static Assembly[] GetAssemblies(AssembliesType assembliesType)
        {
            var scripts = Directory.GetFiles("Assets", "*.cs", SearchOption.AllDirectories).Select(path => path.Replace('\\', '/')).ToList();
            // Only folders with an .asmdef become assemblies here, so scripts with no .asmdef
            // above them belong to none, whereas Unity also lists Assembly-CSharp for them.
            var asmdefs = Directory.GetFiles("Assets", "*.asmdef", SearchOption.AllDirectories);
            var definitions = asmdefs.Select(ReadAsmdef).ToArray();
            var frameworkAssemblies = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator);
            var scriptsByAsmdef = scripts.ToLookup(NearestAsmdef);
            var assemblies = asmdefs.Select((asmdef, i) => new Assembly
            {
                name = definitions[i].GetProperty("name").GetString(),
                sourceFiles = scriptsByAsmdef[asmdef].ToArray(),
                defines = HostDefines,
                compiledAssemblyReferences = frameworkAssemblies.Append(typeof(CompilationPipeline).Assembly.Location).ToArray()
            }).ToArray();

            // References name other assemblies of the project; names not in the project are skipped.
            for (var i = 0; i < assemblies.Length; i++)
            {
                assemblies[i].outputPath = $"Library/ScriptAssemblies/{assemblies[i].name}.dll";
                var referenceNames = definitions[i].TryGetProperty("references", out var references)
                    ? references.EnumerateArray().Select(reference => reference.GetString()).ToList()
                    : new List<string>();
                assemblies[i].assemblyReferences = assemblies.Where(assembly => referenceNames.Contains(assembly.name)).ToArray();
            }
            return assemblies;
        }

        public static string GetAssemblyNameFromScriptPath(string sourceFilePath)
        {
            var asmdef = NearestAsmdef(sourceFilePath);
            return asmdef == null ? "Assembly-CSharp.dll" : AssemblyName(asmdef) + ".dll";
        }

        public static string[] GetDefinesFromAssemblyName(string assemblyName)
        {
            return GetAssemblies(AssembliesType.Player).FirstOrDefault(assembly => assembly.name == assemblyName)?.defines;
        }

        private static string NearestAsmdef(string scriptPath)
        {
            for (var folder = Path.GetDirectoryName(scriptPath); !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
            {
                var asmdef = Directory.GetFiles(folder, "*.asmdef").FirstOrDefault();
                if (asmdef != null)
                    return asmdef;
            }
            return null;
        }

        private static string AssemblyName(string asmdefPath) => ReadAsmdef(asmdefPath).GetProperty("name").GetString();

        private static JsonElement ReadAsmdef(string asmdefPath)
        {
            return JsonDocument.Parse(File.ReadAllText(asmdefPath)).RootElement;
        }
    }
}
