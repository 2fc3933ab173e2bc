// A stand-in for the Unity editor (UnityEngine): only the members that src/ calls. The current
// directory is the Unity project's root, as in the editor.
using System;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public static class Application
    {
        public static string dataPath => Environment.CurrentDirectory.Replace('\\', '/') + "/Assets";

        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// Unity's JsonUtility writes only serializable fields, while this stub, through
        /// System.Text.Json, also writes public properties.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            return JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions(Options) { WriteIndented = prettyPrint });
        }

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string path { get; internal set; }
    }

    public static class SceneManager
    {
        internal static Scene ActiveScene;

        public static Scene GetActiveScene() => ActiveScene;
    }
}
