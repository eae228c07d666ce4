using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace PuppetAtelier
{
    /// <summary>
    /// The light OF the studio: a lamp over the bench, the window, and dust in the lamp's beam.
    /// The weather (StudioClock) falls through the real room as shader globals, applied before a
    /// scene draws, so every studio shader reads the same lamp, window and reflection probe.
    /// </summary>
    public sealed class StudioLights : IDisposable
    {
        // Globals, NOT .mat overrides: a Material override only reaches renderers that bind THAT
        // instance, while a global is the one value every draw of the studio shader sees.
        static readonly int LampId = Shader.PropertyToID("_AtelierLamp");
        static readonly int LampColorId = Shader.PropertyToID("_AtelierLampColor");
        static readonly int WindowId = Shader.PropertyToID("_AtelierWindow");
        static readonly int WindowColorId = Shader.PropertyToID("_AtelierWindowColor");
        static readonly int WindowRectId = Shader.PropertyToID("_AtelierWindowRect");
        static readonly int ShelfFacesId = Shader.PropertyToID("_AtelierShelfFaces");
        static readonly int ShelfDepthId = Shader.PropertyToID("_AtelierShelfDepth");
        static readonly int ProbeId = Shader.PropertyToID("_AtelierProbe");
        static readonly int ProbeCentreId = Shader.PropertyToID("_AtelierProbeCentre");
        static readonly int ProbeMinId = Shader.PropertyToID("_AtelierProbeMin");
        static readonly int ProbeMaxId = Shader.PropertyToID("_AtelierProbeMax");
        static readonly int MotesId = Shader.PropertyToID("_AtelierMotes");

        /// <summary>
        /// The state written when the lights are disabled or cleared: noon hour, lamp and window
        /// both at zero level.
        /// </summary>
        public static readonly StudioClock.State Off =
            new StudioClock.State(12f, StudioClock.EveningKelvin, 0f, StudioClock.DaylightKelvin, 0f);

        readonly AtelierApp app;
        readonly Texture probe;

        public float? FixedHour { get; set; }
        public bool Enabled { get; set; } = true;
        public StudioClock.State Now { get; private set; }
        public bool ProbeAvailable => probe != null;

        public bool MotesAvailable => motes != null;
        public bool MotesShown => motes != null && motes.activeInHierarchy;

        public StudioLights(AtelierApp app, bool mobile)
        {
            this.app = app;
            Mobile = mobile;

            // Measured from the parts BEFORE the first Apply: the motes are built from it.
            Rig = StudioRig.Measure(app.studio);

            // Mobile gets neither the reflection probe nor the motes.
            if (!mobile)
            {
                probe = app.catalog.studioReflection;                // the room from inside it
                if (app.catalog.motes != null && app.studio != null)
                    BuildMotes(app.catalog.motes);
            }
            Tick();
        }

        /// <summary>
        /// Where the parts ARE: where the shader does its math, where the motes live.
        /// </summary>
        public StudioRig Rig { get; }

        public bool Mobile { get; }

        float nextRead = -1f;

        public void Tick()
        {
            // With no fixed hour the wall clock drives the light, as fractional hours from 0 up to
            // 24.
            float hour = FixedHour
                ?? (float)DateTime.Now.TimeOfDay.TotalHours;

            // Nothing is written while held; otherwise once a second, or at once when the
            // fixed hour changes.
            if (!held && (Time.unscaledTime >= nextRead || FixedHour != appliedHour))
            {
                // Remembered so a change of FixedHour, including back to null, forces a write
                // before the second is up.
                appliedHour = FixedHour;
                nextRead = Time.unscaledTime + 1f;                 // a second is sunlight scale
                Now = StudioClock.At(hour);
                Apply(Rig, Enabled ? Now : Off, Enabled ? probe : null);
            }

            // Visible only while the lamp is lit, motion is not reduced and no shot holds the lights.
            bool visible = !held && Enabled && !app.ReducedMotion && Now.lampLevel > 0.05f;
            // Toggled only on a change, so SetActive is not called every frame.
            if (motes != null && motes.activeSelf != visible)
                motes.SetActive(visible);
            // The drift clock runs only while the motes show, so they resume where they stopped
            // instead of jumping ahead.
            if (visible)
                moteTime += Time.unscaledDeltaTime;
            // Written every Tick, even while held or disabled, so the mote shader always sees the
            // current beam size.
            Shader.SetGlobalVector(MotesId, new Vector4(moteTime, MoteLength, MoteRadius, MoteSize));
        }

        /// <summary>
        /// Hold writes the thumbnail hour and stops Tick from writing until Release.
        /// </summary>
        bool held;

        public void Hold()
        {
            held = true;
            // The thumbnail state ignores Enabled, so shots always look the same; the probe still
            // follows Enabled.
            Apply(Rig, StudioClock.At(ThumbnailHour), Enabled ? probe : null);
            if (motes != null)
                motes.SetActive(false);            // nothing crosses a shot
        }

        public void Release()
        {
            held = false;
            // Both resets together make the next Tick write at once, whatever the timer or the
            // fixed hour.
            nextRead = -1f;                        // the next Tick snaps to the real hour
            appliedHour = null;
            Tick();
        }

        float? appliedHour;

        /// <summary>The fixed hour the thumbnail shots look at.</summary>
        public const float ThumbnailHour = 13f;

        /// <summary>
        /// Writes the lamp, window, shelf and probe globals for the given rig and clock state.
        /// </summary>
        public static void Apply(StudioRig rig, StudioClock.State state, Texture probe)
        {
            Color lampColor = state.LampColor;
            Color windowColor = state.WindowColor;
            Shader.SetGlobalVector(LampId, new Vector4(
                rig.bulb.x, rig.bulb.y, rig.bulb.z, state.lampLevel));
            Shader.SetGlobalVector(LampColorId, new Vector4(
                lampColor.r, lampColor.g, lampColor.b, rig.reach));
            Shader.SetGlobalVector(WindowId, new Vector4(
                StudioRig.WindowFrom.x, StudioRig.WindowFrom.y, StudioRig.WindowFrom.z,
                state.windowLevel));
            Shader.SetGlobalVector(WindowColorId, new Vector4(
                windowColor.r, windowColor.g, windowColor.b, StudioRig.WindowPlane));
            Shader.SetGlobalVector(WindowRectId, StudioRig.WindowRect);
            Shader.SetGlobalVector(ShelfFacesId, rig.shelfFaces);
            Shader.SetGlobalVector(ShelfDepthId, rig.shelfDepth);
            // With no probe, whatever texture was bound before stays bound; the w of 0 below tells
            // the shader not to read it.
            if (probe != null)
                // only over a probe that EXISTS; the centre's w flags it for the shader
                Shader.SetGlobalTexture(ProbeId, probe);
            Vector3 centre = StudioRig.ProbeCentre;
            Shader.SetGlobalVector(ProbeCentreId, new Vector4(
                centre.x, centre.y, centre.z, probe != null ? 1 : 0));
            Shader.SetGlobalVector(ProbeMinId, rig.boxMin);
            Shader.SetGlobalVector(ProbeMaxId, rig.boxMax);
        }

        /// <summary>
        /// Writes the default rig with the Off state and stops the motes, until Apply runs with
        /// the real clock again.
        /// </summary>
        public static void Clear()
        {
            Apply(StudioRig.Default, Off, null);
            Shader.SetGlobalVector(MotesId, Vector4.zero);
        }

        /// <summary>48 quads drifting in the lamp's beam.</summary>
        public const int MoteCount = 48;
        public const float MoteSize = 0.007f;

        GameObject motes;
        Mesh moteMesh;
        Material moteMaterial;
        float moteTime;

        // The beam rides the lamp's measured height: it runs from the bulb down to the bench top.
        float MoteLength => Mathf.Max(0.2f, Rig.bulb.y - Rig.benchTop);
        float MoteRadius => MoteLength * 0.55f;

        void BuildMotes(Shader shader)
        {
            var verts = new Vector3[MoteCount * 4];
            var coords = new Vector2[MoteCount * 4];
            var rand = new Vector2[MoteCount * 4];
            var tris = new int[MoteCount * 6];
            // A fixed seed gives the same mote layout on every run.
            var rng = new System.Random(132);
            for (int m = 0; m < MoteCount; m++)
            {
                var seed = new Vector3(
                    (float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble());
                var r = new Vector2((float)rng.NextDouble(), (float)rng.NextDouble());
                for (int k = 0; k < 4; k++)
                {
                    // All four corners share one seed point; the shader spreads them apart using
                    // the ±1 corner coords.
                    verts[m * 4 + k] = seed;
                    coords[m * 4 + k] = new Vector2(k == 1 || k == 2 ? 1 : -1, k >= 2 ? 1 : -1);
                    rand[m * 4 + k] = r;
                }
                // Corners run (-1,-1), (1,-1), (1,1), (-1,1); the quad is split into triangles
                // 0-2-1 and 0-3-2.
                tris[m * 6 + 0] = m * 4;     tris[m * 6 + 1] = m * 4 + 2;
                tris[m * 6 + 2] = m * 4 + 1; tris[m * 6 + 3] = m * 4;
                tris[m * 6 + 4] = m * 4 + 3; tris[m * 6 + 5] = m * 4 + 2;
            }
            moteMesh = new Mesh { name = "Dust motes" };
            moteMesh.vertices = verts;
            moteMesh.uv = coords;
            moteMesh.uv2 = rand;
            moteMesh.triangles = tris;
            // Bounds are set by hand because the stored vertices all sit inside a unit cube, not
            // where the shader draws them.
            float length = MoteLength, radius = MoteRadius + 0.1f;
            // Centred halfway down the beam; e.g. a length of 1.0 gives a radius of 0.65 and a box
            // of 1.3 × 1.2 × 1.3.
            moteMesh.bounds = new Bounds(Rig.bulb + Vector3.down * length / 2f,
                new Vector3(radius * 2f, length + 0.2f, radius * 2f));

            motes = new GameObject("Dust motes",
                typeof(MeshFilter), typeof(MeshRenderer));
            // Parented to the studio at its origin, unscaled.
            motes.transform.SetParent(app.studio.transform, false);
            motes.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            motes.transform.localScale = Vector3.one;
            motes.GetComponent<MeshFilter>().sharedMesh = moteMesh;
            var rend = motes.GetComponent<MeshRenderer>();
            moteMaterial = new Material(shader) { name = "Dust motes" };
            rend.sharedMaterial = moteMaterial;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.lightProbeUsage = LightProbeUsage.Off;
            rend.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        public void Dispose()
        {
            // The globals are reset first, so studio shaders see the Off state once this instance
            // is gone.
            Clear();
            PaintCanvas.DestroyOwned(motes);
            PaintCanvas.DestroyOwned(moteMesh);
            PaintCanvas.DestroyOwned(moteMaterial);
            motes = null;
        }
    }
}
