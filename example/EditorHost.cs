using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Pelvarel;
using Pelvarel.Scripts;
using Pelvarel.Utils;
using UnityEditor;

namespace Example
{
    /// <summary>
    /// Plays the Unity editor's part around the editor code, and no more.
    /// </summary>
    public static class EditorHost
    {
        public const string ContentAssemblyPath = "Library/ScriptAssemblies/CaffeinePlus.dll";

        /// <summary>
        /// Opens the project and runs the static constructor of each [InitializeOnLoad] class.
        /// </summary>
        public static void Load(string projectFolder)
        {
            Directory.SetCurrentDirectory(projectFolder);
            foreach (var type in typeof(Initializer).Assembly.GetTypes().Where(type => type.IsDefined(typeof(InitializeOnLoadAttribute), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        /// <summary>
        /// Compiles the CaffeinePlus scripts into the content assembly; when that fails, the
        /// assembly from before stays.
        /// </summary>
        public static void BuildContentAssembly()
        {
            var dllPath = Compiler.CompileScripts(Assets.CollectAllScriptsForCaffeinePlus());
            if (dllPath == null)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(ContentAssemblyPath));
            File.Copy(dllPath, ContentAssemblyPath, true);
        }
    }
}
