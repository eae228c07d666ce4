using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// Serialized by Unity; the field initializers give new entries their defaults.
    /// </summary>
    [System.Serializable]
    public class PuppetDefinition
    {
        public string id;
        public string displayName;
        public string description;
        public string shelf;
        public string[] regionNames;
        public float portraitYaw;

        /// <summary>
        /// The region's own name, or "Region" followed by its number where it has none.
        /// </summary>
        public string RegionName(int region)
            => regionNames != null && region >= 0 && region < regionNames.Length
               && !string.IsNullOrEmpty(regionNames[region]) ? regionNames[region] : $"Region {region}";
        public float frontPitch = 8f;
        public float portraitPitch = 8f;
        public GameObject prefab;
        public Texture2D portrait;
        /// <summary>
        /// Matched against a LegacyModel's versions when an earlier mesh is picked.
        /// </summary>
        public int modelVersion = 1;
        public int uvVersion = 1;

        /// <summary>The regions this puppet has, loaded by its id.</summary>
        public RegionMask regions => RegionMask.Load(id);

        /// <summary>Earlier model and UV versions' meshes.</summary>
        public LegacyModel[] legacy;

        /// <summary>The earlier mesh matching the given model and UV versions, if there is one.</summary>
        public LegacyModel Legacy(int model, int uv)
        {
            // Both versions must match exactly and an entry without a mesh never counts. The first
            // match wins, and a null list gives null.
            return legacy == null ? null : System.Array.Find(legacy,
                l => l.modelVersion == model && l.uvVersion == uv && l.mesh != null);
        }
    }

    [System.Serializable]
    public class LegacyModel
    {
        public Mesh mesh;
        public int modelVersion = 1;
        public int uvVersion = 1;
    }

    [CreateAssetMenu(menuName = "Briromex/Catalog")]
    public sealed class PuppetCatalog : ScriptableObject
    {
        public PuppetDefinition[] puppets;
        public Shader ceramic, brush, maps, uiComposite, photoFloor;
        public Cubemap studioReflection;
        /// <summary>Shader for floating dust motes.</summary>
        public Shader motes;
        /// <summary>
        /// The first definition with that id, or null. puppets must be assigned, since Array.Find
        /// throws on a null array.
        /// </summary>
        public PuppetDefinition Find(string id) => System.Array.Find(puppets, d => d.id == id);
    }
}
