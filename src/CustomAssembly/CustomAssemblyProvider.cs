/*
 * Keeps a CaffeinePlus assembly definition file in the Unity project in step with the reference
 * list from CaffeinePlusReferences, and lets callers read, find or delete that file. Init first
 * looks for an existing CaffeinePlus.asmdef through the asset database. If it finds none, it
 * writes a new one under Assets. Otherwise it rewrites the file only when the references differ,
 * and then it refreshes the asset database. The path that Init finds or chooses is kept in a
 * static field, which CustomAssembly, AssetPath, RemoveCustomAssembly and
 * AreScriptsAssociatedWithAsmdef all read, so they give useful results only after Init has run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEditor;
using UnityEditor.Compilation;

namespace Pelvarel.CustomAssembly
{
    public static class CustomAssemblyProvider
    {
        /// <summary>
        /// Stays empty until Init runs; every other member treats a missing file at this path as
        /// having no assembly definition.
        /// </summary>
        private static string AsmdefPath = "";

        /// <summary>
        /// Filled on the first CustomAssembly call that finds the file, and then returned as is, so
        /// later rewrites of the file by Init are not picked up once it is set.
        /// </summary>
        private static AssemblyDefinition _customAssembly;
        public static void Init()
        {
            // Batch mode runs skip all file work and the asset refresh.
            if (Application.isBatchMode) return;

            SetCaffeinePlusAsmdefPath();
            // A failed search and a found path whose file no longer exists both lead to creating a
            // fresh file at the default location.
            if (string.IsNullOrEmpty(AsmdefPath) || !File.Exists(AsmdefPath))
            {
                try
                {
                    // The default location becomes the stored path even if the write below fails.
                    AsmdefPath = "Assets/CaffeinePlus.asmdef";

                    var def = new AssemblyDefinition
                    {
                        name = "CaffeinePlus",
                        references = CaffeinePlusReferences.References.ToArray(),
                        includePlatforms = Array.Empty<string>(),
                        excludePlatforms = Array.Empty<string>(),
                        allowUnsafeCode = false,
                        overrideReferences = false,
                        precompiledReferences = Array.Empty<string>(),
                        autoReferenced = true,
                        defineConstraints = Array.Empty<string>(),
                        versionDefines = Array.Empty<AssemblyDefinitionVersionDefine>()
                    };
                    // The second argument pretty-prints the JSON.
                    var defJson = JsonUtility.ToJson(def, true);
                    File.WriteAllText(AsmdefPath, defJson);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.Log($"Exception Creating CaffeinePlus Assembly Definition: {e.Message}");
                }
            }
            else
            {
                try
                {
                    var existingJson = File.ReadAllText(AsmdefPath);
                    var def = JsonUtility.FromJson<AssemblyDefinition>(existingJson);
                    if (def != null)
                    {
                        // Only a change in the references, where duplicates count but order does
                        // not, triggers a rewrite; every other field is written back as it was
                        // parsed.
                        if (!CompareListsIgnoringOrder(def.references.ToList(), CaffeinePlusReferences.References))
                        {
                            def.references = CaffeinePlusReferences.References.ToArray();
                            string defJson = JsonUtility.ToJson(def, true);
                            File.WriteAllText(AsmdefPath, defJson);
                        }
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError($"Exception Modifying CaffeinePlus Assembly Definition: {e.Message}");
                }
            }

            // Runs on every path through Init so that Unity imports a new or changed file.
            AssetDatabase.Refresh();
        }

        private static void SetCaffeinePlusAsmdefPath()
        {
            // The filter can also match other asmdefs whose names only contain CaffeinePlus, so
            // the loop below keeps only an exact file name.
            var foundAssets = AssetDatabase.FindAssets("CaffeinePlus t:asmdef");
            // When nothing is found, the stored path is left as it was.
            if (foundAssets.Length < 1)
                return;

            foreach (var guid in foundAssets)
            {
                var assetPath = AssetDatabase.GUIDToAssetPath(guid);

                var fileName = Path.GetFileName(assetPath);
                if (fileName == "CaffeinePlus.asmdef" && File.Exists(assetPath))
                {
                    AsmdefPath = assetPath;
                    break;
                }
            }
        }

        public static AssemblyDefinition CustomAssembly()
        {
            // Returns null while the file is missing or empty, and keeps returning the first
            // parsed value after that.
            if (_customAssembly == null && File.Exists(AsmdefPath))
            {
                var jsonString = File.ReadAllText(AsmdefPath);
                if (!string.IsNullOrEmpty(jsonString))
                {
                    _customAssembly = JsonUtility.FromJson<AssemblyDefinition>(jsonString);
                }
            }

            return _customAssembly;
        }

        public static string AssetPath()
        {
            return AsmdefPath;
        }

        /// <summary>
        /// Lists are equal when each item occurs as often in both, in any order.
        /// </summary>
        public static bool CompareListsIgnoringOrder(List<string> list1, List<string> list2)
        {
            // Check if both lists have the same number of elements
            bool listsHaveSameCount = list1.Count == list2.Count;

            // Check that both lists hold each element as often, by comparing them sorted
            bool listsContainSameElements = list1.OrderBy(item => item, StringComparer.Ordinal).SequenceEqual(list2.OrderBy(item => item, StringComparer.Ordinal));

            // Return true if both conditions are met, indicating that the lists are the same
            return listsHaveSameCount && listsContainSameElements;
        }

        public static void RemoveCustomAssembly()
        {
            // Check for Asmdef's existence
            if (File.Exists(AsmdefPath))
            {
                // Only the file is removed; the stored path and the cached definition stay
                // unchanged.
                File.Delete(AsmdefPath);
            }
        }

        public static bool AreScriptsAssociatedWithAsmdef()
        {
            if (!File.Exists(AsmdefPath))
                return false;
            
            // Scans every .cs file under Assets, relative to the project folder as the working
            // directory.
            string[] allScriptFiles = Directory.GetFiles("Assets", "*.cs", SearchOption.AllDirectories);

            // Unity reports an assembly name with its .dll extension, hence the suffix.
            string assemblyNameToCheck = "CaffeinePlus.dll";
            // Paths that do not load as a MonoScript are dropped before the compilation pipeline
            // is asked; the check stops at the first script that belongs to the CaffeinePlus
            // assembly.
            return allScriptFiles
                .Select(path => new { path, monoScript = AssetDatabase.LoadAssetAtPath<MonoScript>(path) })
                .Where(a => a.monoScript != null)
                .Select(a => CompilationPipeline.GetAssemblyNameFromScriptPath(a.path))
                .Where(assemblyName => !string.IsNullOrEmpty(assemblyName))
                .Any(assemblyName => assemblyName == assemblyNameToCheck);
        }
    }
}
