using System.Collections.Generic;

namespace Pelvarel.CustomAssembly
{
    public static class CaffeinePlusReferences
    {
        /// <summary>
        /// The assembly definitions that CaffeinePlus.asmdef must reference.
        /// </summary>
        public static readonly List<string> References = new List<string>
        {
            "Unity.TextMeshPro",
            "Unity.InputSystem"
        };
    }
}
