/*
 * Checks Compiler.CompileScripts against the sample project. A successful build writes
 * CaffeinePlus.dll and its .pdb under the project's Temporary folder with the host's defines
 * applied. A broken script or an empty list gives null, and the compiler's errors go to standard
 * error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Pelvarel.CustomAssembly;
using Pelvarel.Scripts;
using Xunit;

namespace Pelvarel.Tests
{
    public class CompilerTests
    {
        [Fact]
        public void CompileScripts_WritesDllAndPdbWithHostDefines()
        {
            SampleProject.Open();
            CustomAssemblyProvider.Init();
            // The #error fires only when UNITY_5_3_OR_NEWER is undefined, so a successful build
            // proves the stub's host defines reached the compiler.
            SampleProject.Write("Assets/Hosted.cs", "#if !UNITY_5_3_OR_NEWER\n#error compiled without the host's defines\n#endif\npublic class Hosted { }");

            var dllPath = Compiler.CompileScripts(new List<string> { "Assets/Hosted.cs" });

            Assert.Equal(Path.Combine(SampleProject.Root, "Temporary", "CaffeinePlus.dll"), dllPath);
            Assert.True(File.Exists(dllPath));
            Assert.True(File.Exists(Path.ChangeExtension(dllPath, ".pdb")));
        }

        [Fact]
        public void CompileScripts_GivesNullForBrokenScriptOrNoScripts()
        {
            SampleProject.Open();
            CustomAssemblyProvider.Init();
            SampleProject.Write("Assets/Broken.cs", "public class Broken { Missing field; }");
            var errors = new StringWriter();
            var standardError = Console.Error;
            // Standard error is captured to check the error text, then restored in finally so
            // later tests write to the real stream even if the assertion fails.
            Console.SetError(errors);
            try
            {
                Assert.Null(Compiler.CompileScripts(new List<string> { "Assets/Broken.cs" }));
            }
            finally
            {
                Console.SetError(standardError);
            }

            Assert.Contains("Missing", errors.ToString());
            Assert.Null(Compiler.CompileScripts(new List<string>()));
        }
    }
}
