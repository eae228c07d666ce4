using System;
using UnityEngine;

namespace PuppetAtelier
{
    [Serializable]
    public class BrushSettings : ISerializationCallbackReceiver
    {
        public PaintTool tool;
        public Color color = new Color(0.73f, 0.25f, 0.20f);
        public float radius = 0.07f;
        public float opacity = 1f;
        public float hardness = 0.85f;
        public float rotation = 0f;
        public bool mirror;
        public bool lockRegion = false;
        public int lockedRegion;
        public string stampId = "heart";
        // Decoded by OnAfterDeserialize and never written back. It stays declared so that
        // older saves that still carry it are migrated on load.
        [SerializeField] [HideInInspector] int stamp = 0;

        public const float MinHardness = 0.05f;
        public const float MaxHardness = 0.98f;
        public const float SoftHardness = 0.6f;
        public const float MinRadius = 0.008f;
        public const float MaxRadius = 0.24f;

        // The resolution of the surface being painted. Set by the caller, never serialized.
        [NonSerialized] public int canvasResolution = 0;
        [NonSerialized] public bool exact = false;

        public void OnBeforeSerialize() { }

        public void OnAfterDeserialize()
        {
            // Zero means there is nothing to migrate, so stampId is left exactly as loaded.
            if (stamp == 0) return;
            // A stamp the catalog has never heard of must not orphan the setting.
            stampId = StampCatalog.Legacy(stamp) ?? stampId;
            // Clearing the field means the next save writes zero, so a later load cannot
            // re-migrate over a stampId chosen since.
            stamp = 0;
        }

        /// <summary>The smallest radius this stamp paints usefully on a given surface, capped at
        /// MaxRadius; 0 when there is no such limit.</summary>
        public float FloorOn(int resolution)
        {
            // Only the stamp tool has a floor. Setting exact, or having no shared catalog, turns
            // it off.
            if (tool != PaintTool.Stamp || exact || StampCatalog.Shared == null) return 0f;
            return Mathf.Min(MaxRadius, StampCatalog.Shared.Resolve(stampId).MinRadiusOn(resolution));
        }

        /// <summary>
        /// Uses canvasResolution, which is zero until the caller sets it.
        /// </summary>
        public float Floor => FloorOn(canvasResolution);

        /// <summary>What actually paints, which is the slider unless the stamp's floor is
        /// larger than it.</summary>
        public float EffectiveRadius => Mathf.Max(radius, Floor);

        public float EffectiveRadiusOn(int resolution) => Mathf.Max(radius, FloorOn(resolution));

        // A soft brush maps the hardness range onto the softer range between MinHardness and
        // SoftHardness; every other tool uses the hardness as it is.
        public static float Edge(PaintTool tool, float hardness)
        {
            if (tool != PaintTool.SoftBrush) return hardness;
            // For example, hardness 0.98 gives 0.6, 0.05 gives 0.05, and 0.515 gives 0.325. Both
            // steps clamp, so values outside the range stay within 0.05 to 0.6.
            return Mathf.Lerp(MinHardness, SoftHardness, Mathf.InverseLerp(MinHardness, MaxHardness, hardness));
        }
    }
}
