// A stand-in for the Unity editor (UnityEditor): only the members that src/ calls, plus OpenScene
// for the host. Assets are the real files under Assets/, each known by the guid in its .meta file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.SceneManagement;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializeOnLoadAttribute : Attribute
    {
    }

    public class MonoScript
    {
    }

    public static class AssetDatabase
    {
        private static readonly Regex GuidPattern = new Regex("guid: ([0-9a-fA-F]{32})");

        /// <summary>
        /// Imports new files: each file under Assets without a .meta file gets one with a new guid.
        /// </summary>
        public static void Refresh()
        {
            foreach (var file in Directory.GetFiles("Assets", "*", SearchOption.AllDirectories))
            {
                if (!file.EndsWith(".meta") && !File.Exists(file + ".meta"))
                    File.WriteAllText(file + ".meta", $"guid: {Guid.NewGuid():N}\n");
            }
        }

        /// <summary>
        /// Plain words must appear in the file name (case ignored); each "t:X" asks for extension X.
        /// </summary>
        public static string[] FindAssets(string filter)
        {
            var words = filter.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return AssetPathsByGuid()
                .Where(asset => words.All(word => word.StartsWith("t:")
                    ? Path.GetExtension(asset.Value).Equals("." + word.Substring(2), StringComparison.OrdinalIgnoreCase)
                    : Path.GetFileName(asset.Value).Contains(word, StringComparison.OrdinalIgnoreCase)))
                .Select(asset => asset.Key)
                .ToArray();
        }

        public static string GUIDToAssetPath(string guid)
        {
            return AssetPathsByGuid().TryGetValue(guid, out var path) ? path : "";
        }

        public static T LoadAssetAtPath<T>(string assetPath) where T : class
        {
            return assetPath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) && File.Exists(assetPath) ? new MonoScript() as T : null;
        }

        /// <summary>
        /// The assets whose guid appears in the asset's text; with recursive, theirs too and the
        /// asset itself.
        /// </summary>
        public static string[] GetDependencies(string pathName, bool recursive)
        {
            var dependencies = new HashSet<string>();
            CollectDependencies(pathName, recursive, AssetPathsByGuid(), dependencies);
            if (recursive)
                dependencies.Add(pathName);
            return dependencies.ToArray();
        }

        private static void CollectDependencies(string assetPath, bool recursive, Dictionary<string, string> assetPaths, HashSet<string> dependencies)
        {
            if (!File.Exists(assetPath))
                return;

            foreach (Match match in GuidPattern.Matches(File.ReadAllText(assetPath)))
            {
                if (assetPaths.TryGetValue(match.Groups[1].Value, out var dependency) && dependencies.Add(dependency) && recursive)
                    CollectDependencies(dependency, true, assetPaths, dependencies);
            }
        }

        private static Dictionary<string, string> AssetPathsByGuid()
        {
            var assetPaths = new Dictionary<string, string>();
            foreach (var meta in Directory.GetFiles("Assets", "*.meta", SearchOption.AllDirectories))
            {
                var match = GuidPattern.Match(File.ReadAllText(meta));
                if (match.Success)
                    assetPaths[match.Groups[1].Value] = meta.Substring(0, meta.Length - ".meta".Length).Replace('\\', '/');
            }
            return assetPaths;
        }
    }
}

namespace UnityEditor.SceneManagement
{
    public static class EditorSceneManager
    {
        public static Scene OpenScene(string scenePath)
        {
            SceneManager.ActiveScene = new Scene { path = scenePath };
            return SceneManager.ActiveScene;
        }
    }
}
