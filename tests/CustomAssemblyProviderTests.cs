/*
 * Checks how CustomAssemblyProvider maintains the CaffeinePlus assembly definition. When the
 * editor code loads, it is created with the required references. On Init its references are
 * rewritten only when they differ as a multiset, and other keys keep their values. The tests also
 * cover finding it away from the Assets root, comparing lists with repeats counted, deleting it,
 * and needing it before scripts count as associated.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text.Json;
using Pelvarel.CustomAssembly;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace Pelvarel.Tests
{
    public class CustomAssemblyProviderTests
    {
        private const string AsmdefPath = "Assets/CaffeinePlus.asmdef";

        /// <summary>
        /// Reads through the JsonUtility stub, which uses System.Text.Json, so keys missing from
        /// the file leave their fields at default values.
        /// </summary>
        private static AssemblyDefinition ReadAsmdef()
        {
            return JsonUtility.FromJson<AssemblyDefinition>(File.ReadAllText(AsmdefPath));
        }

        [Fact]
        public void Load_CreatesAsmdefWithRequiredReferences()
        {
            SampleProject.Open();

            // The editor loads its code afresh on each domain reload, then runs the
            // [InitializeOnLoad] static constructors.
            var editorCode = new AssemblyLoadContext("domain reload").LoadFromAssemblyPath(typeof(Initializer).Assembly.Location);
            // The separate load context gives a copy of Initializer whose static constructor has
            // not run yet, so RunClassConstructor really runs it here and calls Init, unlike in
            // the default context, where it may already have run.
            RuntimeHelpers.RunClassConstructor(editorCode.GetType("Pelvarel.Initializer").TypeHandle);

            var created = ReadAsmdef();
            Assert.Equal("CaffeinePlus", created.name);
            Assert.Equal(CaffeinePlusReferences.References, created.references);
            // The .meta file shows the new asmdef was imported with a guid, which the
            // AssetDatabase stub needs to find it.
            Assert.True(File.Exists(AsmdefPath + ".meta"));
        }

        [Fact]
        public void Init_RewritesOnlyDifferingReferences()
        {
            SampleProject.Open();
            // Starts with a wrong reference plus allowUnsafeCode and defineConstraints, which Init
            // must keep while replacing the references.
            SampleProject.Write(AsmdefPath, "{\"name\":\"CaffeinePlus\",\"references\":[\"Old\"],\"allowUnsafeCode\":true,\"defineConstraints\":[\"KEEP\"]}");
            // Refresh gives the hand-written asmdef its .meta file, so the AssetDatabase stub can
            // find it.
            AssetDatabase.Refresh();

            CustomAssemblyProvider.Init();

            var rewritten = ReadAsmdef();
            Assert.Equal(CaffeinePlusReferences.References, rewritten.references);
            Assert.True(rewritten.allowUnsafeCode);
            Assert.Equal(new[] { "KEEP" }, rewritten.defineConstraints);

            // Holds the required references in reverse order and none of the other keys; because
            // order alone is no difference, Init must leave the file's text exactly as written.
            var matching = JsonSerializer.Serialize(new { name = "CaffeinePlus", references = Enumerable.Reverse(CaffeinePlusReferences.References) });
            File.WriteAllText(AsmdefPath, matching);

            CustomAssemblyProvider.Init();

            Assert.Equal(matching, File.ReadAllText(AsmdefPath));
        }

        [Fact]
        public void CustomAssemblyAndAssetPath_GiveWhatInitFound()
        {
            SampleProject.Open();
            // The decoy's file name also contains CaffeinePlus, so a file-name search finds both
            // asmdefs; Init must still settle on the one under Code.
            SampleProject.Write("Assets/Extras/CaffeinePlusExtras.asmdef", "{\"name\":\"CaffeinePlusExtras\"}", "7e0c3a1b9d2f4e6a8b5c4d3e2f1a0b9c");
            // Already holds the required references, so Init has nothing to rewrite and must
            // report this file rather than create one at the default path.
            SampleProject.Write("Assets/Code/CaffeinePlus.asmdef", JsonUtility.ToJson(new AssemblyDefinition { name = "CaffeinePlus", references = CaffeinePlusReferences.References.ToArray() }, false));
            AssetDatabase.Refresh();

            CustomAssemblyProvider.Init();

            Assert.Equal("Assets/Code/CaffeinePlus.asmdef", CustomAssemblyProvider.AssetPath());
            Assert.Equal(CaffeinePlusReferences.References, CustomAssemblyProvider.CustomAssembly().references);
        }

        [Fact]
        public void CompareListsIgnoringOrder_MatchesSameItemsOnly()
        {
            Assert.True(CustomAssemblyProvider.CompareListsIgnoringOrder(new List<string> { "a", "b" }, new List<string> { "b", "a" }));
            // A list that lacks one of the other's items does not match.
            Assert.False(CustomAssemblyProvider.CompareListsIgnoringOrder(new List<string> { "a", "b" }, new List<string> { "a" }));
        }

        [Fact]
        public void CompareListsIgnoringOrder_CountsRepeats()
        {
            // Repeats are counted: two a's and one b differ from one a and two b's, even though
            // both hold the same distinct items.
            Assert.False(CustomAssemblyProvider.CompareListsIgnoringOrder(new List<string> { "a", "a", "b" }, new List<string> { "a", "b", "b" }));
        }

        [Fact]
        public void RemoveCustomAssembly_DeletesAsmdef()
        {
            SampleProject.Open();
            CustomAssemblyProvider.Init();

            CustomAssemblyProvider.RemoveCustomAssembly();

            Assert.False(File.Exists(AsmdefPath));
        }

        [Fact]
        public void AreScriptsAssociatedWithAsmdef_NeedsTheAsmdef()
        {
            SampleProject.Open();
            CustomAssemblyProvider.Init();
            Assert.True(CustomAssemblyProvider.AreScriptsAssociatedWithAsmdef());

            // Deleting the file directly, without telling the provider, must make the check false.
            File.Delete(AsmdefPath);
            Assert.False(CustomAssemblyProvider.AreScriptsAssociatedWithAsmdef());
        }
    }
}
