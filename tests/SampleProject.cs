using System;
using System.IO;
using Xunit;

// The tests share the current directory and the editor code's static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelvarel.Tests
{
    /// <summary>
    /// A fresh copy of example/SampleProject made the current directory, as the editor runs in the
    /// project's root. Its parent folder is named "assets", so a path rooted at any other Assets
    /// folder than the project's own goes wrong.
    /// </summary>
    internal static class SampleProject
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "caffeineplus-tests", "assets", "SampleProject");

        public static void Open()
        {
            Directory.SetCurrentDirectory(Path.GetTempPath());
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            var source = Path.Combine(AppContext.BaseDirectory, "SampleProject");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                Write(Path.Combine(Root, Path.GetRelativePath(source, file)), File.ReadAllText(file));
            Directory.SetCurrentDirectory(Root);
        }

        /// <summary>
        /// Writes a file, and its .meta file when a guid is given.
        /// </summary>
        public static void Write(string path, string text, string guid = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text);
            if (guid != null)
                File.WriteAllText(path + ".meta", $"guid: {guid}\n");
        }
    }
}
