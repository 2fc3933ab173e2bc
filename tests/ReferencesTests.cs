/*
 * Checks References.CollectScriptDependenciesFromActiveScene on sample scenes. The result should
 * hold the scripts a scene uses plus the scripts those depend on, and willCompile tells whether
 * they build. The cases are the sample scene, an empty scene, a script that names an undeclared
 * type, and a class that implements a generic interface with a type argument from another file.
 */
using System;
using System.Linq;
using Example;
using Pelvarel.CustomAssembly;
using Pelvarel.Scripts;
using UnityEditor.SceneManagement;
using Xunit;

namespace Pelvarel.Tests
{
    public class ReferencesTests
    {
        /// <summary>
        /// Runs the steps in the same order as the example host: asmdef brought in step, content
        /// assembly built, scene opened, then scripts collected.
        /// </summary>
        private static SceneScriptReferences CollectFromScene(string scenePath)
        {
            CustomAssemblyProvider.Init();
            EditorHost.BuildContentAssembly();
            EditorSceneManager.OpenScene(scenePath);
            return References.CollectScriptDependenciesFromActiveScene();
        }

        private static string SceneWithScript(string guid)
        {
            // Builds minimal scene YAML with one MonoBehaviour whose m_Script names the script by
            // guid; the doubled braces give literal braces in the interpolated string.
            return $"--- !u!114 &200\nMonoBehaviour:\n  m_Script: {{fileID: 11500000, guid: {guid}, type: 3}}\n";
        }

        [Fact]
        public void SceneScripts_AreTheSceneScriptAndTheTwoItNeeds()
        {
            SampleProject.Open();

            var result = CollectFromScene("Assets/Scenes/Main.unity");

            // Expected are Player, Weapon and Damage, whose code refers each to the next; Unused,
            // which nothing refers to, is absent.
            Assert.Equal(new[] { "Assets/Scripts/Damage.cs", "Assets/Scripts/Player.cs", "Assets/Scripts/Weapon.cs" }, result.scriptReferences.OrderBy(path => path));
            Assert.True(result.willCompile);
            Assert.False(result.exceededMaxAttempts);
        }

        [Fact]
        public void SceneScripts_WillNotCompileWithUndeclaredType_EmptySceneWill()
        {
            SampleProject.Open();
            SampleProject.Write("Assets/Scenes/Empty.unity", "%YAML 1.1\n");
            // An empty scene yields no scripts, and an empty set still counts as compiling.
            Assert.True(CollectFromScene("Assets/Scenes/Empty.unity").willCompile);

            // Written after the content assembly is built, as that build would fail on it.
            SampleProject.Write("Assets/Ghost/Ghost.cs", "public class Ghost { public Phantom phantom; }", "9a0b1c2d3e4f5a6b7c8d9e0f1a2b3c4d");
            SampleProject.Write("Assets/Scenes/Ghost.unity", SceneWithScript("9a0b1c2d3e4f5a6b7c8d9e0f1a2b3c4d"));
            EditorSceneManager.OpenScene("Assets/Scenes/Ghost.unity");

            var result = References.CollectScriptDependenciesFromActiveScene();

            // Only Ghost.cs is found because Phantom is declared nowhere, and that unresolved type
            // makes willCompile false.
            Assert.Equal(new[] { "Assets/Ghost/Ghost.cs" }, result.scriptReferences);
            Assert.False(result.willCompile);
        }

        [Fact]
        public void SceneScripts_HoldTheFileOfAGenericInterface()
        {
            SampleProject.Open();
            SampleProject.Write("Assets/Store/IStore.cs", "public interface IStore<T> { void Add(T item); }");
            SampleProject.Write("Assets/Store/Item.cs", "public class Item { }");
            // Only Inventory gets a known guid, so the scene can name it directly; IStore and Item
            // have to be reached through its base list and type argument.
            SampleProject.Write("Assets/Store/Inventory.cs", "public class Inventory : IStore<Item> { public void Add(Item item) { } }", "1f2e3d4c5b6a79880a1b2c3d4e5f6a7b");
            SampleProject.Write("Assets/Scenes/Store.unity", SceneWithScript("1f2e3d4c5b6a79880a1b2c3d4e5f6a7b"));

            var result = CollectFromScene("Assets/Scenes/Store.unity");

            // Ordinal ordering puts IStore before Inventory because uppercase S sorts before
            // lowercase n; a culture-aware comparison would order them the other way.
            Assert.Equal(new[] { "Assets/Store/IStore.cs", "Assets/Store/Inventory.cs", "Assets/Store/Item.cs" }, result.scriptReferences.OrderBy(path => path, StringComparer.Ordinal));
            Assert.True(result.willCompile);
        }
    }
}
