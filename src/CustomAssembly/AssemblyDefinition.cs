using System;

namespace Pelvarel.CustomAssembly
{
    /// <summary>
    /// The serializable form of an .asmdef file; the field names are its JSON keys.
    /// </summary>
    [Serializable]
    public class AssemblyDefinition
    {
        public string name;
        public string[] references;
        public string[] includePlatforms;
        public string[] excludePlatforms;
        public bool allowUnsafeCode;
        public bool overrideReferences;
        public string[] precompiledReferences;
        public bool autoReferenced;
        public string[] defineConstraints;
        public AssemblyDefinitionVersionDefine[] versionDefines;
    }

    [Serializable]
    public class AssemblyDefinitionVersionDefine
    {
        public string name;
        public string expression;
        public string define;
    }
}
