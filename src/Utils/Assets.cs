/*
 * Gathers project-relative asset paths under Initializer.ProjectAssetsPath. The file-system scans
 * turn absolute paths into forward-slash paths that start with Assets, and the Resources and
 * StreamingAssets scans drop .meta and code files through IsCodeFile. Dependency collection asks
 * the AssetDatabase only for direct dependencies and walks them recursively, sharing one set
 * across all starting assets. The CaffeinePlus lookup reads Unity's player assemblies and returns
 * their source paths as Unity reports them, or null.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEditor.Compilation;
using UnityEngine;

namespace Pelvarel.Utils
{
    public static class Assets
    {
        public static List<string> CollectAllResources()
        {
            // Every folder named Resources at any depth counts; a file in nested Resources folders
            // is found through each of them, so the list is made distinct.
            var directories = Directory.GetDirectories(Initializer.ProjectAssetsPath, "Resources", SearchOption.AllDirectories);
            var filesWithDirectory = directories.SelectMany(directory => Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories).Select(file => (directory, file)));
            var filteredFiles = filesWithDirectory.Where(tuple => !tuple.file.EndsWith(".meta") && !IsCodeFile(tuple.file));
            // Stripping the assets root and prefixing Assets gives the relative form; for example,
            // with root C:\P\Assets the file C:\P\Assets\Resources\a.png becomes
            // Assets/Resources/a.png.
            var resourcePaths = filteredFiles.Select(tuple => "Assets" + tuple.file.Replace(Initializer.ProjectAssetsPath, "").Replace('\\', '/')).Distinct().ToList();
            return resourcePaths;
        }
        
        
        
        /// <summary>
        /// Collects all C# scripts in the Assets folder.
        /// </summary>
        public static List<string> CollectAllScripts()
        {
            var files = Directory.GetFiles(Initializer.ProjectAssetsPath, "*.cs", SearchOption.AllDirectories).Where(file => file.EndsWith(".cs", System.StringComparison.OrdinalIgnoreCase)).ToList();
            return files.Select(file => "Assets" + file.Replace(Initializer.ProjectAssetsPath, "").Replace("\\", "/")).ToList();
        }
        
        /// <summary>
        /// Collects all C# scripts in the CaffeinePlus assembly.
        /// </summary>
        public static List<string> CollectAllScriptsForCaffeinePlus()
        {
            //Fetch scripts for CaffeinePlus, as it is not a part of the Assets folder.
            const string asmdefName = "CaffeinePlus";
            
            // Only Player assemblies are searched and the name must match exactly; source paths
            // are returned unchanged, not rewritten into Assets-relative form.
            UnityEditor.Compilation.Assembly[] assemblies = CompilationPipeline.GetAssemblies(AssembliesType.Player);
            var caffeinePlusAssembly = assemblies.FirstOrDefault(a => a.name == asmdefName);
            if (caffeinePlusAssembly != null)
            {
                return caffeinePlusAssembly.sourceFiles.ToList();
            }
            else
            {
                // Callers get null rather than an empty list when no such assembly exists.
                return null;
            }
        }
        
        public static List<string> CollectAllShaderIncludes()
        {
            // Every file is listed first, then only .cginc names are kept, in any letter case.
            var files = Directory.GetFiles(Initializer.ProjectAssetsPath, "*.*", SearchOption.AllDirectories).Where(file => file.EndsWith(".cginc", System.StringComparison.OrdinalIgnoreCase)).ToList();
            return files.Select(file => "Assets" + file.Replace(Initializer.ProjectAssetsPath, "").Replace("\\", "/")).ToList();
        }

        public static List<string> CollectStreamingAssets()
        {
            var streamingAssetsPath = Path.Combine(Initializer.ProjectAssetsPath, "StreamingAssets");
            // A project without a StreamingAssets folder yields an empty list instead of a
            // directory exception.
            var files = Directory.Exists(streamingAssetsPath) ? Directory.GetFiles(streamingAssetsPath, "*.*", SearchOption.AllDirectories).Where(file => !file.EndsWith(".meta") && !IsCodeFile(file)).ToList() : new List<string>();
            return files.Select(file => "Assets" + file.Replace(Initializer.ProjectAssetsPath, "").Replace("\\", "/")).ToList();
        }
        
        
        public static List<string> CollectDependenciesOfAssets(List<string> assets)
        {
            // One set serves every root, so a dependency reached from several assets is listed
            // once; the roots themselves appear only if another walked asset depends on them.
            var collectedDependencies = new HashSet<string>();
            foreach (var assetPath in assets)
                CollectDependenciesRecursive(assetPath, collectedDependencies);
            
            return new List<string>(collectedDependencies);
        }
        
        private static void CollectDependenciesRecursive(string assetPath, HashSet<string> collectedDependencies)
        {
            // Passing false returns direct dependencies only; the recursion below supplies the
            // transitive ones.
            var dependencies = AssetDatabase.GetDependencies(assetPath, false);
            foreach (var dependency in dependencies)
            {
                // Skip assets outside the Assets folder and code dependencies
                if (!dependency.StartsWith("Assets/") || IsCodeFile(dependency))
                {
                    continue;
                }
                
                // Avoid duplicates and circular references
                if (collectedDependencies.Contains(dependency) || dependency == assetPath)
                {
                    continue;
                }

                // Adding before recursing is what lets a later cycle back to this asset be caught.
                collectedDependencies.Add(dependency);
                CollectDependenciesRecursive(dependency, collectedDependencies);
            }
        }
        
        private static bool IsCodeFile(string path)
        {
            // Exclude code-related files by extension
            var extension = Path.GetExtension(path).ToLowerInvariant();
            // The extension was lowercased, so .CS or .DLL are excluded too.
            return extension is ".cs" or ".dll" or ".asmdef" or ".asmref";
        }
    }
}
