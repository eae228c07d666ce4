using System;
using System.IO;

using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// Moves the saves that earlier builds of the app left under their old
    /// names into the current save folder, and keeps saves out of Documents.
    /// </summary>
    public static class LegacySaves
    {
        /// <summary>
        /// The product names earlier builds saved under.
        /// </summary>
        public static readonly string[] LegacyNames = { "Calterix", "Puppet Atelier", "Doll Atelier" };
        /// <summary>
        /// MacIdentifier is null, so LegacyFolder gives null and only the name folders are tried.
        /// </summary>
        public static int Adopt(string current) => Adopt(current, LegacyPrefs.MacIdentifier);

        /// <summary>
        /// Moves saves from the folder named after the earlier preferences domain, then from
        /// each earlier product name's folder.
        /// </summary>
        public static int Adopt(string current, string identifier)
        {
            var moved = 0;
            // The domain folder goes first. Since nothing already present is replaced, earlier
            // sources win every name clash.
            var folder = LegacyPrefs.LegacyFolder(current, identifier);
            if (folder != null)
            {
                moved += Adopt(current, Path.GetFileName(folder), folder);
            }
            foreach (var name in LegacyNames)
            {
                moved += Adopt(current, name, null);
            }
            return moved;
        }

        static int Adopt(string current, string name, string old)
        {
            var moved = 0;
            try
            {
                if (old == null)
                {
                    // Two levels above the current folder, then <name>/<name>:
                    // "/h/.config/unity3d/A/B" gives "/h/.config/unity3d/Calterix/Calterix".
                    var parent = Directory.GetParent(Path.GetFullPath(current))?.Parent;
                    if (parent == null)
                    {
                        return 0;
                    }
                    old = Path.Combine(parent.FullName, name, name);
                }
                // Case is ignored here: a folder is never moved into itself.
                if (!Directory.Exists(old)
                    || string.Equals(Path.GetFullPath(old), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }
                // Created only once a source folder is known to exist.
                Directory.CreateDirectory(current);
                // Items move one at a time. A failure stops the loop, items already moved stay
                // where they went, and the count so far is returned.
                foreach (var entry in Directory.GetFileSystemEntries(old))
                {
                    var target = Path.Combine(current, Path.GetFileName(entry));
                    // Unity's own files in this folder are never taken, and nothing
                    // already present in the current folder is replaced.
                    bool engine = Array.IndexOf(EngineFiles, Path.GetFileName(entry)) >= 0;
                    // A skipped item stays in the old folder.
                    if (engine || File.Exists(target) || Directory.Exists(target))
                    {
                        continue;
                    }
                    if (Directory.Exists(entry))
                    {
                        Directory.Move(entry, target);
                    }
                    else
                    {
                        File.Move(entry, target);
                    }
                    // Counts top-level items, not the files inside a moved folder.
                    moved++;
                }
                if (moved > 0)
                {
                    Debug.Log($"Moved {moved} saved items from {old}");
                }
            }
            catch (Exception error)
            {
                Debug.LogWarning($"Could not move saves from {name}: {error.Message}");
            }
            return moved;
        }

        /// <summary>
        /// Unity's engine files, which never belong to
        /// saves - including prefs and a log this very process
        /// may be writing.
        /// </summary>
        static readonly string[] EngineFiles = { "prefs", "Player.log", "Player-prev.log" };

        /// <summary>
        /// The save files and folders that are kept out of Documents.
        /// </summary>
        public static readonly string[] Hidden = { "Creations", "Palette.json", "Palette.json.damaged" };

        /// <summary>Where moved saves go: Library/Application Support beside Documents.</summary>
        public static string HiddenRoot(string documents)
        {
            // The trailing separator is trimmed so the parent of Documents is taken:
            // "/Users/u/Documents/" gives "/Users/u/Library/Application Support".
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(documents).TrimEnd('/', '\\')),
                "Library", "Application Support");
        }

        /// <summary>Moves what saves live in out of Documents; nothing already moved is replaced, a failure stays put.</summary>
        public static string Hide(string documents, out int moved)
        {
            var root = HiddenRoot(documents);
            moved = 0;
            try
            {
                foreach (var name in Hidden)
                {
                    var from = Path.Combine(documents, name);
                    var to = Path.Combine(root, name);
                    if (File.Exists(from))
                    {
                        // A file moves only when nothing of either kind holds its name; otherwise
                        // it stays in Documents.
                        if (!File.Exists(to) && !Directory.Exists(to))
                        {
                            Directory.CreateDirectory(root);
                            File.Move(from, to);
                            moved++;
                        }
                    }
                    else if (Directory.Exists(from))
                    {
                        // A folder moves whole when its name is free; otherwise its entries are
                        // merged in one by one.
                        if (!Directory.Exists(to) && !File.Exists(to))
                        {
                            Directory.CreateDirectory(root);
                            Directory.Move(from, to);
                            moved++;
                        }
                        else
                        {
                            foreach (var entry in Directory.GetFileSystemEntries(from))
                            {
                                var target = Path.Combine(to, Path.GetFileName(entry));
                                if (File.Exists(target) || Directory.Exists(target))
                                {
                                    // A clashing last-creation.txt is deleted from Documents and
                                    // the moved one kept; any other clash stays in Documents.
                                    if (Path.GetFileName(entry) == "last-creation.txt")
                                    {
                                        File.Delete(entry);
                                    }
                                    continue;
                                }
                                if (Directory.Exists(entry)) Directory.Move(entry, target);
                                else File.Move(entry, target);
                                moved++;
                            }
                            // Removed only once every entry has moved out.
                            if (Directory.GetFileSystemEntries(from).Length == 0)
                            {
                                Directory.Delete(from);
                            }
                        }
                    }
                }
                if (moved > 0)
                {
                    Debug.Log($"Moved {moved} saved items out of Documents");
                }
                // Returned on success even when nothing moved.
                return root;
            }
            catch (Exception error)
            {
                // Falls back to root unless Creations is still in Documents and not yet in root.
                Debug.LogWarning($"Could not move saves out of Documents: {error.Message}");
                // Creations that stayed put keep Documents as their home.
                return Directory.Exists(Path.Combine(root, "Creations"))
                    || !Directory.Exists(Path.Combine(documents, "Creations")) ? root : documents;
            }
        }

        /// <summary>
        /// Brings saves from the shared folder into the internal one. Nothing
        /// already there is overwritten, and a source is removed only once
        /// its copy is in place.
        /// </summary>
        public static int Carry(string shared, string files)
        {
            var moved = 0;
            // Compared after trimming separators and ordinally, so paths differing only in case
            // count as different folders.
            if (string.Equals(Path.GetFullPath(shared).TrimEnd('/', '\\'),
                Path.GetFullPath(files).TrimEnd('/', '\\'), StringComparison.Ordinal))
            {
                return 0;
            }
            // Created before any name is carried, even if the shared folder holds none of them.
            Directory.CreateDirectory(files);
            foreach (var name in Hidden)
            {
                Carry(Path.Combine(shared, name), Path.Combine(files, name), ref moved);
            }
            if (moved > 0)
            {
                Debug.Log($"Moved {moved} saved items from {shared} to {files}");
            }
            return moved;
        }

        /// <summary>
        /// Copies before removing, through a staging name, and renames a whole
        /// folder into place only while nothing already lives there. Nothing is
        /// deleted when copying goes wrong, and a failed removal is logged.
        /// </summary>
        static void Carry(string from, string to, ref int moved)
        {
            // The staging name sits beside the target: "/f/Creations" stages as
            // "/f/.moving-Creations".
            var stage = Path.Combine(Path.GetDirectoryName(to), ".moving-" + Path.GetFileName(to));
            try
            {
                if (Directory.Exists(from))
                {
                    if (File.Exists(to))
                    {
                        return; // a file where a folder belongs: never substituted for it
                    }
                    // Only a flat folder with no target takes the staged path; a folder with
                    // subfolders, or one whose target exists, is merged by recursion.
                    if (!Directory.Exists(to) && Directory.GetDirectories(from).Length == 0)
                    {
                        // Copy into a staging folder, then rename it into place.
                        Clear(stage);
                        // The stage was cleared just above, so copies left by an interrupted run
                        // are never renamed in.
                        Directory.CreateDirectory(stage);
                        foreach (var old in Directory.GetFiles(from))
                        {
                            Copy(old, Path.Combine(stage, Path.GetFileName(old)));
                        }
                        // Until this rename the target does not exist, so a partial copy never
                        // appears under the real name.
                        Directory.Move(stage, to);
                        moved++;
                        // The source goes only after the rename has succeeded.
                        Drop(from);
                        return;
                    }
                    // Each entry is carried on its own, and each carried entry removes its own
                    // source.
                    Directory.CreateDirectory(to);
                    foreach (var entry in Directory.GetFileSystemEntries(from))
                    {
                        Carry(entry, Path.Combine(to, Path.GetFileName(entry)), ref moved);
                    }
                    // Anything left behind, a clash for instance, keeps the source folder.
                    if (Directory.GetFileSystemEntries(from).Length == 0)
                    {
                        Drop(from);
                    }
                }
                else if (File.Exists(from) && !Directory.Exists(to))
                {
                    // Where the file already exists at home, the stray copy is removed
                    // only if it is the marker file or identical to it.
                    if (!File.Exists(to))
                    {
                        // FileMode.Create in Copy replaces a stale stage file; the move then
                        // succeeds because the target is absent.
                        Copy(from, stage);
                        File.Move(stage, to);
                        moved++;
                        Drop(from);
                    }
                    else if (Path.GetFileName(from) == "last-creation.txt" || Same(from, to))
                    {
                        // A differing file is kept in both places.
                        Drop(from);
                    }
                }
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                try { Clear(stage); } catch (Exception clearError) when (clearError is IOException || clearError is UnauthorizedAccessException) { } // leave nothing half-copied behind
                Debug.LogWarning($"Could not move {from}: {error.Message}");
            }
        }

        static void Drop(string from)
        {
            try
            {
                // Folders are removed with their contents.
                if (Directory.Exists(from)) Directory.Delete(from, true);
                else File.Delete(from);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                // Content now exists in both places.
                Debug.LogWarning($"Copied, but could not delete {from}: {error.Message}");
            }
        }

        /// <summary>
        /// A staging folder is this code's own to delete: it holds only the
        /// copies it made.
        /// </summary>
        static void Clear(string stage)
        {
            // Handles a stage left behind as a folder or as a file.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            else if (File.Exists(stage)) File.Delete(stage);
        }

        /// <summary>
        /// Writes through so a completed copy is on disk before the caller
        /// removes the old one.
        /// </summary>
        static void Copy(string from, string to)
        {
            // FileShare.None keeps others from opening the target mid-copy.
            using (var source = File.OpenRead(from))
            using (var target = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(target);
                // Flushed to disk, not just to the OS buffer, before the caller deletes the
                // source.
                target.Flush(flushToDisk: true);
            }
        }

        /// <summary>
        /// Same length and bytes: the only basis for discarding
        /// whichever copy is left behind.
        /// </summary>
        static bool Same(string a, string b)
        {
            var first = new FileInfo(a);
            var second = new FileInfo(b);
            // Lengths are compared first, so files of differing size are never read.
            return first.Length == second.Length
                && File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));
        }
    }
}
