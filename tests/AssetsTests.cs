/*
 * xUnit checks of the asset collectors against a fresh copy of the sample project. They cover each
 * collector's list of resources, scripts, shader includes and streaming assets, a Resources folder
 * nested in another, and the assets a scene depends on. Every test calls SampleProject.Open first,
 * since it resets the current directory and the files the collectors read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelvarel.CustomAssembly;
using Pelvarel.Utils;
using Xunit;

namespace Pelvarel.Tests
{
    public class AssetsTests
    {
        /// <summary>
        /// Held in sorted order, so collector results are sorted the same way before being
        /// compared.
        /// </summary>
        private static readonly string[] SampleScripts = { "Assets/Scripts/Damage.cs", "Assets/Scripts/Player.cs", "Assets/Scripts/Unused.cs", "Assets/Scripts/Weapon.cs" };

        [Fact]
        public void Collectors_ListTheProjectsFiles()
        {
            SampleProject.Open();
            // Init is called before the collectors, as the Initializer static constructor does
            // when the editor loads this code.
            CustomAssemblyProvider.Init();

            Assert.Equal(new[] { "Assets/Resources/Greeting.txt" }, Assets.CollectAllResources());
            Assert.Equal(SampleScripts, Assets.CollectAllScripts().OrderBy(path => path));
            Assert.Equal(SampleScripts, Assets.CollectAllScriptsForCaffeinePlus().OrderBy(path => path));
            Assert.Equal(new[] { "Assets/Shaders/Common.cginc" }, Assets.CollectAllShaderIncludes());
            Assert.Equal(new[] { "Assets/StreamingAssets/config.json" }, Assets.CollectStreamingAssets());

            // Once the StreamingAssets folder is gone the collector must give an empty result
            // rather than fail.
            Directory.Delete("Assets/StreamingAssets", true);
            Assert.Empty(Assets.CollectStreamingAssets());
        }

        [Fact]
        public void CollectAllResources_ListsNestedResourcesOnce()
        {
            SampleProject.Open();
            // A Resources folder inside another Resources folder must not make icon.txt appear
            // twice.
            SampleProject.Write("Assets/Resources/Icons/Resources/icon.txt", "icon");

            Assert.Equal(new[] { "Assets/Resources/Greeting.txt", "Assets/Resources/Icons/Resources/icon.txt" }, Assets.CollectAllResources().OrderBy(path => path));
        }

        [Fact]
        public void CollectDependenciesOfAssets_GivesPrefabAndMaterialOfScene()
        {
            SampleProject.Open();

            var dependencies = Assets.CollectDependenciesOfAssets(new List<string> { "Assets/Scenes/Main.unity" });

            // Exactly the prefab and the material are expected, so the scene itself is not part of
            // its own dependencies.
            Assert.Equal(new[] { "Assets/Materials/Crate.mat", "Assets/Prefabs/Crate.prefab" }, dependencies.OrderBy(path => path));
        }
    }
}
