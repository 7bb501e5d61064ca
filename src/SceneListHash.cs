using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.SceneManagement;

namespace chronicle
{
    // Identity for the scene list a build carries: two builds with the same
    // buildVersion but different scenes still tell apart. Compared across
    // processes, so the digest is a byte-exact definition.
    public static class SceneListHash
    {
        // excluded from the list before hashing: the server's own boot scene.
        public const string SERVER_BOOT_PATH = "Assets/Scenes/ServerBoot.unity";

        // dev/test-only scene folders: scenes under these at the end of the list
        // are dropped before hashing, so an image that differs only in trailing
        // test scenes sends the same sceneHash an unchanged one does.
        public static readonly string[] DEV_ONLY_FOLDERS = new string[]
        {
            "Assets/Scenes/Maps/Singleplayer/",
            "Assets/Scenes/Maps/Test/"
        };

        // True when the scene sits under one of the dev/test-only folders.
        public static bool IsDevOnly(string _path)
        {
            if (string.IsNullOrEmpty(_path)) { return false; }
            // Backslashes are treated as slashes and case is ignored, so
            // "assets\Scenes\Maps\Test\x" counts as dev-only.
            string path = _path.Replace('\\', '/');
            foreach (string folder in DEV_ONLY_FOLDERS)
            {
                if (path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        // SHA-256 over the newline-joined scene paths, lower-case hex, with the
        // server boot scene removed wherever it appears and the trailing
        // dev/test-only scenes dropped.
        public static string Of(IEnumerable<string> _paths)
        {
            List<string> parts = new List<string>();
            // A null _paths throws here.
            foreach (string path in _paths)
            {
                // The match is exact and case-sensitive, with no slash normalization, unlike
                // IsDevOnly.
                if (path == SERVER_BOOT_PATH) { continue; }
                parts.Add(path);
            }
            // the tail rule: a build's list may still end in test scenes
            while (parts.Count > 0 && IsDevOnly(parts[parts.Count - 1]))
            {
                // Only the tail is trimmed. A dev-only scene in the middle of the list stays in
                // the hash.
                parts.RemoveAt(parts.Count - 1);
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", parts)));
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                // "x2" writes two lower-case hex digits per byte, 64 characters in all, and is the
                // same in every process.
                foreach (byte b in hash) { hex.Append(b.ToString("x2")); }
                return hex.ToString();
            }
        }

        // The running build's own scene list.
        public static string OfRunningBuild()
        {
            List<string> paths = new List<string>();
            int count = UnityEngine.SceneManagement.SceneManager.sceneCountInBuildSettings;
            for (int index = 0; index < count; ++index)
            {
                // Paths are taken in build index order, so reordering scenes in build settings
                // changes the hash.
                paths.Add(SceneUtility.GetScenePathByBuildIndex(index));
            }
            return Of(paths);
        }
    }
}
