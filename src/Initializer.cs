using Pelvarel.CustomAssembly;
using UnityEditor;
using UnityEngine;

namespace Pelvarel
{
    /// <summary>
    /// Runs when the editor loads this code and brings the CaffeinePlus assembly definition in step.
    /// </summary>
    [InitializeOnLoad]
    public static class Initializer
    {
        static Initializer()
        {
            CustomAssemblyProvider.Init();
        }

        /// <summary>
        /// The full path of the open project's Assets folder.
        /// </summary>
        public static string ProjectAssetsPath => Application.dataPath;
    }
}
