using System;
using System.Collections.Generic;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>One mark on one puppet slice.</summary>
    [Serializable]
    public class StampDefinition
    {
        public string id;
        public string displayName;
        public string group;
        public int slice;
        public float depth;
        /// <summary>Smallest activation height in world units at the reference resolution.</summary>
        public float minRadius;
        /// <summary>Actual mark alpha. The whole texture is the overlay, so the icon stays crisp.</summary>
        public Texture2D icon;
        /// <summary>The intended colour of an uncoloured mark.</summary>
        public Color ink;
        /// <summary>Normalised mass centre of the icon's own alpha. The bundled marks
        /// are not uniformly drawn into their tiles, so their grab point is a
        /// property of the shape rather than of the tile.</summary>
        public Vector2 iconCentre;
        /// <summary>Normalised radius of a circle containing the icon's mass.</summary>
        public float iconHalf = 1f;

        /// <summary>minRadius is authored for the reference resolution. The square's
        /// side in texels therefore scales inversely with texture resolution; this is
        /// the activation height in world units at that resolution.</summary>
        public float MinRadiusOn(int resolution) =>
            minRadius * (resolution > 0 ? StampCatalog.ReferenceResolution / (float)resolution : 1);
    }

    [CreateAssetMenu(menuName = "Briromex/Stamps")]
    public sealed class StampCatalog : ScriptableObject
    {
        public StampDefinition[] stamps;

        public Texture2DArray shapes;

        public const string Default = "heart";

        /// <summary>
        /// Short saves named stamps by number. Those numbers are
        /// frozen where they are written; the names live here, where the catalogue is.
        /// </summary>
        static readonly string[] LegacyIds = { null, "heart", "star", "flower", "eyes", "smile" };
        public const string Flower = "flower";

        /// <summary>
        /// Numbers out of range give null rather than throwing.
        /// </summary>
        public static string Legacy(int number) =>
            number > 0 && number < LegacyIds.Length ? LegacyIds[number] : null;

        /// <summary>Beyond this the puppet reads as a figure, below it as paint.</summary>
        public const float Low = -0.6f, High = 0.4f;

        /// <summary>Minimum sizes assume this texture resolution.</summary>
        public const int ReferenceResolution = 2048;

        /// <summary>The id may have been removed by a newer catalog; never lose the work.</summary>
        public StampDefinition Find(string id) => Array.Find(stamps, s => s.id == id);
        /// <summary>
        /// Falls back to the default and then the first stamp; the catalogue needs at least one
        /// stamp.
        /// </summary>
        public StampDefinition Resolve(string id) => Find(id) ?? Find(Default) ?? stamps[0];
        public List<string> Groups()
        {
            var groups = new List<string>();
            // Groups keep the order in which they first appear.
            foreach (var stamp in stamps) if (!groups.Contains(stamp.group)) groups.Add(stamp.group);
            return groups;
        }

        static StampCatalog shared;
        /// <summary>
        /// Loaded once from Resources and cached; Unity's null check reloads it if the asset was
        /// destroyed.
        /// </summary>
        public static StampCatalog Shared => shared != null
            ? shared : shared = Resources.Load<StampCatalog>("StampCatalog");
    }
}
