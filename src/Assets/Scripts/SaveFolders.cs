using System.IO;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// One fixed answer for where saves, photos and exports live.
    /// </summary>
    public static class SaveFolders
    {
        /// <summary>
        /// The internal save folder, Unity's persistent data path, and the shared one:
        /// the app's own folder on Android's shared storage, while it is mounted.
        /// </summary>
        static string files, shared;

        /// <summary>Resolves both folders, once.</summary>
        static void Ask()
        {
            // files doubles as the resolved flag; shared can still be null after resolving, so it
            // cannot serve.
            if (files != null)
            {
                return;
            }
            files = Application.persistentDataPath;
            // Built from Application.identifier and checked once per process, so shared storage
            // mounted later is not seen until restart.
            shared = Path.Combine("/storage/emulated/0/Android/data", Application.identifier, "files");
            if (!Directory.Exists(shared)) shared = null;
        }

        /// <summary>The folder saves live in.</summary>
        public static string Internal { get { Ask(); return files; } }

        /// <summary>The shared folder, where there is one.</summary>
        public static string Shared { get { Ask(); return shared; } }

        /// <summary>
        /// Photos and exports go where the player can reach them.
        /// </summary>
        public static string Visible => Choose(Internal, Shared);

        /// <summary>
        /// The shared folder when there is one, otherwise the internal one.
        /// </summary>
        public static string Choose(string files, string shared)
            => string.IsNullOrEmpty(shared) ? files : shared;

        /// <summary>Brings saves in from the shared folder and logs the decision once.</summary>
        public static string Settle()
        {
            // Carrying is skipped when there is no shared folder.
            if (Shared != null)
            {
                LegacySaves.Carry(Shared, Internal);
            }
            Debug.Log($"Saves in {Internal}; photos and exports in {Visible}"
                + (Shared == null ? " (shared storage is not mounted)" : ""));
            // Saves always stay in the internal folder; only photos and exports follow Visible.
            return Internal;
        }
    }
}
