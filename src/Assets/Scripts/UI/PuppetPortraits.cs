/*
 * Supplies portrait images for puppet definitions. For returns the authored portrait when there is
 * one, otherwise a 256-pixel render from Get, which caches one RenderTexture per definition id.
 * Render places a temporary copy of the prefab away from the origin, tints it with a copy of the
 * catalogue ceramic, frames a disabled camera on its bounds and submits a single URP render. It
 * then blits the result and destroys everything it made in a finally block. Release destroys and
 * forgets all cached textures.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    public static class PuppetPortraits
    {
        public const int Size = 256;
        private static readonly Dictionary<string, RenderTexture> cache = new Dictionary<string, RenderTexture>();

        public static Background For(PuppetCatalog catalog, PuppetDefinition definition)
        {
            if (definition.portrait != null) return Background.FromTexture2D(definition.portrait);
            return Background.FromRenderTexture(Get(catalog, definition));
        }

        public static RenderTexture Get(PuppetCatalog catalog, PuppetDefinition definition)
        {
            // A cached texture is reused only while it still exists and its GPU storage is
            // created; otherwise it is rendered again and replaced.
            if (cache.TryGetValue(definition.id, out var cached) && cached != null && cached.IsCreated()) return cached;
            var texture = new RenderTexture(Size, Size, 0, RenderTextureFormat.ARGB32) { name = "Portrait " + definition.id };
            // Each new render sits further along x so renders stay apart: with two textures
            // cached, the third is placed at x = 240.
            Render(catalog, definition, texture, new Vector3(200f + cache.Count * 20f, 0f, 0f));
            cache[definition.id] = texture;
            return texture;
        }

        // Renders the piece as it sits, in the catalogue's ceramic.
        public static void Render(PuppetCatalog catalog, PuppetDefinition definition, RenderTexture result, Vector3 origin)
        {
            var puppet = Object.Instantiate(definition.prefab);
            puppet.transform.position += origin;
            // Colliders are switched off so the temporary copy does not take part in physics.
            foreach (var collider in puppet.GetComponentsInChildren<Collider>()) collider.enabled = false;
            // Only the first MeshRenderer gets the material, and its bounds alone decide the
            // framing.
            var body = puppet.GetComponentInChildren<MeshRenderer>();

            var material = new Material(catalog.ceramic);
            // .linear converts the grey from gamma to linear space before it is set as the shader
            // colour.
            material.SetVector("_BaseColor", new Color(0.58f, 0.57f, 0.54f).linear);
            body.sharedMaterial = material;

            // Objects on these shelves are photographed from their own pitch and yaw.
            var everyday = definition.shelf == "everyday-objects" || definition.shelf == "little-wonders" || definition.shelf == "curious-things" || definition.shelf == "folk-pottery";
            var lens = new GameObject("Portrait camera").AddComponent<Camera>();
            lens.enabled = false;
            lens.clearFlags = CameraClearFlags.SolidColor;
            lens.backgroundColor = new Color(1f, 1f, 1f, 0f);
            lens.fieldOfView = 30f;
            lens.nearClipPlane = 0.1f;
            lens.farClipPlane = 20f;
            // Only the body's layer is drawn.
            lens.cullingMask = 1 << body.gameObject.layer;
            var bounds = body.bounds;
            var height = bounds.size.y;
            // Tan(15°) is half the 30° field of view, so at this distance 1.12 times the larger of
            // height and width fills the view, plus the depth half-extent; 1 m tall and 0.5 m wide
            // gives 0.56 / 0.268 ≈ 2.09 m plus extents.z.
            var distance = Mathf.Max(height, bounds.size.x) * 0.56f / Mathf.Tan(15f * Mathf.Deg2Rad) + bounds.extents.z;
            // Other shelves get a fixed front view, raised by 9% of the height, at a distance
            // where 1.04 times the height fills the frame, whatever the width.
            lens.transform.position = bounds.center + (everyday ? Quaternion.Euler(definition.portraitPitch, definition.portraitYaw, 0f) * new Vector3(0f, 0f, -distance) : new Vector3(0f, height * 0.09f, -height * 0.52f / Mathf.Tan(15f * Mathf.Deg2Rad)));
            lens.transform.LookAt(bounds.center);

            // The intermediate target has a 24-bit depth buffer and 4x MSAA; Blit resolves it into
            // result, which has neither.
            var colour = new RenderTexture(result.width, result.height, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
            try
            {
                lens.targetTexture = colour;
                // The disabled camera renders once, on request, into colour.
                RenderPipeline.SubmitRenderRequest(lens, new UniversalRenderPipeline.SingleCameraRequest { destination = colour });
                Graphics.Blit(colour, result);
            }
            finally
            {
                // Cleanup runs even when rendering throws; the instance is deactivated first
                // because Destroy in play mode is deferred to the end of the frame.
                lens.targetTexture = null;
                colour.Release();
                Discard(colour);
                puppet.SetActive(false);
                Discard(puppet);
                Discard(lens.gameObject);
                Discard(material);
            }
        }

        private static void Discard(Object o)
        {
            // Outside play mode DestroyImmediate is used, since Destroy is not allowed there.
            if (Application.isPlaying) Object.Destroy(o); else Object.DestroyImmediate(o);
        }

        public static void Release()
        {
            // Null entries are skipped; emptying the dictionary makes later Get calls render fresh
            // textures.
            foreach (var texture in cache.Values) if (texture != null) { texture.Release(); Object.Destroy(texture); }
            cache.Clear();
        }
    }
}
