/*
 * Bundles a list of script reference strings with two boolean status flags.
 */
using System.Collections.Generic;

namespace Pelvarel.Scripts
{
    public record SceneScriptReferences
    {
        public List<string> scriptReferences;
        public bool willCompile;
        public bool exceededMaxAttempts;
    }
}
