/*
 * Creates its folder on construction and writes files with Create at paths relative to it. Dispose
 * deletes the whole tree, so a using block around a test cleans up after it.
 */
using System;
using System.IO;

namespace MediaManager.Tests
{
    /// <summary>
    /// A folder of its own for each test, removed afterwards.
    /// </summary>
    public sealed class TestFiles : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so the name is unique per instance.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "MediaManagerTests_" + Guid.NewGuid().ToString("N"));

        public TestFiles()
        {
            Directory.CreateDirectory(Folder);
        }

        public string Create(string strRelativePath, string strContent = "data")
        {
            string strPath = Path.Combine(Folder, strRelativePath);
            // Creates any missing parent folders, so a nested relative path works in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(strPath));
            File.WriteAllText(strPath, strContent);
            return strPath;
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
