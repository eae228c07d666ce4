using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// The field names are the stored keys, so renaming one stops existing records from reading it.
    /// </summary>
    [Serializable]
    public sealed class CreationMetadata
    {
        public int schemaVersion = 1;
        public string id;
        public string name;
        public string dollId;
        public int modelVersion = 1;
        public int uvVersion = 1;
        public int resolution = 2048;
        public string colorEncoding = "linear-premultiplied-rgba8";
        public string createdUtc;
        public string modifiedUtc;
        public string paintSHA256;
        public string thumbnailSHA256;
        public UnityEngine.Color baseColor;
        public List<string> usedColors = new List<string>();
        public int strokes;
        public int stampCount;
        public int frontMarks;
        public int backMarks;
        public int flowerStamps;
        // How the painted surface catches the light: bisque / satin / gloss
        // (CreationFinish). A record without the field reads back as satin.
        public string finish = CreationFinish.Satin;
        // The pose this creation was styled for. A record without the field
        // reads back as the neutral pose.
        public string pose = "neutral";

        public CreationMetadata Copy()
        {
            // The clone is shallow. The strings and the Color are safe to share, so only the list
            // needs its own copy, and a null list becomes empty.
            var copy = (CreationMetadata)MemberwiseClone();
            copy.usedColors = new List<string>(usedColors ?? new List<string>());
            return copy;
        }
    }

    // One creation exactly as the store holds the pair in memory.
    public sealed class StoredCreation
    {
        public CreationMetadata metadata;
        public string directory;
        public bool recovered;
        internal byte[] thumbnail;
        /// <summary>
        /// Read from disk on every access and never cached, with a limit of 32 MiB (33554432
        /// bytes).
        /// </summary>
        public byte[] Paint => CreationStore.ReadBounded(
            Path.Combine(directory, "paint.png"), 33554432L);
        /// <summary>
        /// Cached after the first read, with a limit of 8 MiB. A null result is not cached, so the
        /// next access reads the file again.
        /// </summary>
        public byte[] Thumbnail => thumbnail ?? (thumbnail = CreationStore.ReadBounded(
            Path.Combine(directory, "thumbnail.png"), 8388608L));

        // Copies the record and gives the copy its own metadata; the cached
        // thumbnail stays shared.
        internal StoredCreation Copy() => new StoredCreation
        {
            metadata = metadata.Copy(), directory = directory,
            recovered = recovered, thumbnail = thumbnail
        };
    }
}
