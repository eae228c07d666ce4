/*
 * Runs an end-to-end check of painting on the first catalog puppet and reports the outcome in a
 * VerificationReport. Run places the puppet and a camera near x = 10 and paints one dab on a
 * PaintCanvas. It then checks back-face leakage, holes across UV charts, independent canvases and
 * regions, undo and redo, the eraser, a save and reload through CreationStore, recovery from a
 * damaged save, and the history budget. The readback after the first dab is the reference for
 * later comparisons, so the steps depend on this order. A failed check throws and is caught into
 * error, and the finally block destroys what was created.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace PuppetAtelier
{
/// <summary>
/// Filled step by step by PaintVerification.Run; passed is set only when every check succeeds,
/// otherwise error holds the exception text.
/// </summary>
[Serializable]
public sealed class VerificationReport
{
    public bool passed;
    public string error;
    public string device;
    public string backend;
    public string unity;
    public int paintedPixels;
    public int backsidePixels;
    public int erasedPixels;
    public int roundTripDifferentBytes;
    public int seamSamples;
    public int seamHoles;
    public bool independentRegions;
    public bool independentCanvases;
    public long historyBytes;
    public float dabMilliseconds;
}
public static class PaintVerification
{
    /// <summary>
    /// The first failed check throws out of Run's try block, so later fields keep their defaults.
    /// </summary>
    private static void Require(bool condition, string message) { if (!condition) throw new Exception(message); }
    /// <summary>
    /// Alpha above 10 of 255 counts as painted, so faint residue is ignored.
    /// </summary>
    private static int AlphaPixels(Texture2D tex)
    {
        int count = 0;
        Color32[] pixels = tex.GetPixels32();
        for (int i = 0; i < pixels.Length; i++) if (pixels[i].a > 10) count++;
        return count;
    }
    private static int Differences(byte[] a, byte[] b)
    {
        Require(a.Length == b.Length, "Image sizes differ");
        int count = 0;
        // A difference of 1 is tolerated as rounding: 200 against 201 is not counted, 200 against
        // 202 is.
        for (int i = 0; i < a.Length; i++) if (Math.Abs(a[i] - b[i]) > 1) count++;
        return count;
    }
    public static VerificationReport Run(PuppetCatalog catalog, string directory, bool capture = false)
    {
        // Device fields are filled before the try block, so a failed run still records them.
        VerificationReport report = new VerificationReport { device = SystemInfo.graphicsDeviceName, backend = SystemInfo.graphicsDeviceType.ToString(), unity = Application.unityVersion };
        GameObject subject = null, cameraObject = null;
        PaintCanvas canvas = null;
        Texture2D snapshot = null;
        try
        {
            PuppetDefinition def = catalog.puppets[0];
            subject = UnityEngine.Object.Instantiate(def.prefab);
            subject.transform.position = new Vector3(10f, 0f, 0f);
            MeshFilter filter = subject.GetComponentInChildren<MeshFilter>();
            MeshCollider collider = filter.GetComponent<MeshCollider>();
            // Moving the transform does not update colliders until the next simulation step, so
            // the sync is needed before the raycasts below.
            Physics.SyncTransforms();
            Bounds bounds = filter.GetComponent<Renderer>().bounds;
            // A height between 1.6 and 2.3 units catches a wrong import scale or orientation.
            Require(bounds.size.y > 1.6f && bounds.size.y < 2.3f, "Imported size/orientation incorrect: " + bounds);
            UnityEngine.Debug.Log("PAINT_RENDER_DIAGNOSTIC enabled=" + filter.GetComponent<Renderer>().enabled + " active=" + filter.gameObject.activeInHierarchy + " forceOff=" + filter.GetComponent<Renderer>().forceRenderingOff + " bounds=" + bounds + " shader=" + catalog.ceramic.name + " supported=" + catalog.ceramic.isSupported);
            cameraObject = new GameObject("Verification camera");
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.transform.position = new Vector3(10f, 1.2f, -3.7f);
            camera.transform.LookAt(new Vector3(10f, 1.0f, 0f));
            camera.fieldOfView = 38f; camera.aspect = 1f;
            canvas = new PaintCanvas(filter, def.regions, catalog.ceramic, catalog.brush, catalog.maps, 1024);
            filter.GetComponent<Renderer>().sharedMaterial = canvas.Display;
            // Both rays are at the same height but start from z = -3 and z = +3, so they hit
            // opposite faces of the body.
            RaycastHit front; Require(collider.Raycast(new Ray(new Vector3(10f, 1.42f, -3f), Vector3.forward), out front, 10f), "No front collision");
            RaycastHit back; Require(collider.Raycast(new Ray(new Vector3(10f, 1.42f, 3f), Vector3.back), out back, 10f), "No back collision");
            BrushSettings brush = new BrushSettings { color = new Color(0.8f, 0.12f, 0.08f), radius = 0.19f, hardness = 0.8f };
            canvas.PrepareVisibility(camera, false);
            canvas.BeginOperation();
            // Only the Dab call is timed.
            Stopwatch dabTime = Stopwatch.StartNew();
            canvas.Dab(front.point, front.normal, camera, brush, 1f);
            dabTime.Stop(); report.dabMilliseconds = (float)dabTime.Elapsed.TotalMilliseconds;
            canvas.EndOperation();
            snapshot = canvas.Readback();
            File.WriteAllBytes(Path.Combine(directory, "slice-paint.png"), snapshot.EncodeToPNG());
            report.paintedPixels = AlphaPixels(snapshot);
            Require(report.paintedPixels > 30, "Brush produced no paint");
            // The back hit's UV must stay transparent after painting only the front.
            Color backside = snapshot.GetPixelBilinear(back.textureCoord.x, back.textureCoord.y);
            report.backsidePixels = backside.a > 0.01f ? 1 : 0;
            Require(backside.a < 0.01f, "Front paint leaked to back");
            // Samples the integer points with x² + z² ≤ 16, 49 in all, spaced 0.024 apart, so they
            // lie within 0.096 of the dab centre, about half the 0.19 brush radius; each point
            // that hits the mesh must read alpha of at least 0.8.
            for (int z = -4; z <= 4; z++) for (int x = -4; x <= 4; x++)
            {
                if (x * x + z * z > 16) continue;
                RaycastHit hit;
                if (collider.Raycast(new Ray(new Vector3(10f + x * 0.024f, 1.42f + z * 0.024f, -3f), Vector3.forward), out hit, 10f))
                {
                    report.seamSamples++;
                    Color value = snapshot.GetPixelBilinear(hit.textureCoord.x, hit.textureCoord.y);
                    if (value.a < 0.8f) report.seamHoles++;
                }
            }
            Require(report.seamHoles == 0, "Discontinuity inside brush footprint across face UV charts");
            // These bytes are the reference for the independence, redo and reload comparisons
            // below.
            byte[] beforeOtherCanvas = snapshot.GetRawTextureData();
            byte[] png = snapshot.EncodeToPNG();
            // Overwrites the earlier file; the same png bytes are later saved as the artwork.
            File.WriteAllBytes(Path.Combine(directory, "slice-paint.png"), png);
            using (PaintCanvas clean = new PaintCanvas(filter, def.regions, catalog.ceramic, catalog.brush, catalog.maps, 1024))
            {
                Texture2D check = clean.Readback();
                // A fresh canvas on the same mesh must read back empty, or the two share state.
                try { Require(AlphaPixels(check) == 0, "Two canvases share mutable state"); } finally { UnityEngine.Object.DestroyImmediate(check); }
                report.independentCanvases = true;
                RaycastHit leftArm, rightArm;
                Require(collider.Raycast(new Ray(new Vector3(9.570f, 0.65f, -3f), Vector3.forward), out leftArm, 10f), "Left arm miss");
                Require(collider.Raycast(new Ray(new Vector3(10.430f, 0.65f, -3f), Vector3.forward), out rightArm, 10f), "Right arm miss");
                // The rays at x = 9.57 and 10.43 hit the left and right arm; their regions must be
                // nonzero and differ before the fill.
                int region = clean.RegionAt(leftArm.textureCoord);
                Require(region > 0 && region != clean.RegionAt(rightArm.textureCoord), "Arms share a region mask");
                clean.Fill(region, brush);
                Texture2D regionCheck = clean.Readback();
                // After the left arm's region is filled, the left hit must be painted and the
                // right one untouched.
                try { Require(regionCheck.GetPixelBilinear(leftArm.textureCoord.x, leftArm.textureCoord.y).a > .8f && regionCheck.GetPixelBilinear(rightArm.textureCoord.x, rightArm.textureCoord.y).a < .01f, "Region fill leaked between arms"); } finally { UnityEngine.Object.DestroyImmediate(regionCheck); }
                report.independentRegions = true;
                Texture2D after = canvas.Readback();
                // Filling the second canvas must leave the first one's pixels unchanged.
                try { Require(Differences(beforeOtherCanvas, after.GetRawTextureData()) == 0, "Filling another canvas changed the first"); } finally { UnityEngine.Object.DestroyImmediate(after); }
            }
            // Undo must remove the only dab, and Redo must restore it within the byte tolerance.
            canvas.History.Undo();
            Texture2D erased = canvas.Readback();
            try { Require(AlphaPixels(erased) == 0, "Undo failed"); } finally { UnityEngine.Object.DestroyImmediate(erased); }
            canvas.History.Redo();
            Texture2D redone = canvas.Readback();
            try { Require(Differences(beforeOtherCanvas, redone.GetRawTextureData()) == 0, "Redo failed"); } finally { UnityEngine.Object.DestroyImmediate(redone); }
            // An eraser dab at the same spot must leave fewer painted pixels; it is then undone,
            // so the canvas holds the dab again.
            brush.tool = PaintTool.Eraser;
            canvas.BeginOperation();
            canvas.Dab(front.point, front.normal, camera, brush, 1f);
            canvas.EndOperation();
            Texture2D afterEraser = canvas.Readback();
            report.erasedPixels = AlphaPixels(afterEraser);
            UnityEngine.Object.DestroyImmediate(afterEraser);
            Require(report.erasedPixels < report.paintedPixels, "Eraser did not remove alpha");
            canvas.History.Undo();
            canvas.BaseColor = new Color(0.6f, 0.8f, 0.7f);
            string dir = Path.Combine(directory, "test-saves");
            CreationStore store = new CreationStore(dir, null);
            CreationMetadata meta = CreationStore.New(def, 1024);
            meta.baseColor = canvas.BaseColor;
            store.Save(meta, png, png);
            StoredCreation saved = store.Load(meta.id, true, null);
            // A fresh canvas loaded from the saved paint and base color must read back matching
            // the reference.
            canvas.Dispose();
            canvas = new PaintCanvas(filter, def.regions, catalog.ceramic, catalog.brush, catalog.maps, 1024);
            filter.GetComponent<Renderer>().sharedMaterial = canvas.Display;
            canvas.Load(saved.Paint, saved.metadata.baseColor);
            Texture2D roundTrip = canvas.Readback();
            report.roundTripDifferentBytes = Differences(beforeOtherCanvas, roundTrip.GetRawTextureData());
            UnityEngine.Object.DestroyImmediate(roundTrip);
            Require(report.roundTripDifferentBytes == 0, "Saved colors/details changed");
            store.Save(meta, png, png);
            // Replacing the loaded save's paint.png with text simulates a damaged file; the next
            // Load must report recovered.
            File.WriteAllText(Path.Combine(store.Load(meta.id, true, null).directory, "paint.png"), "interrupted/corrupt");
            Require(store.Load(meta.id, true, null).recovered, "Corrupt generation did not recover");
            // Resetting the live canvas must not change the stored paint, compared by hash against
            // the saved bytes.
            canvas.Reset(); Require(CreationStore.Hash(store.Load(meta.id, true, null).Paint) == CreationStore.Hash(png), "Reset modified saved artwork");
            canvas.History.Undo();
            report.historyBytes = canvas.History.AllocatedBytes;
            // The limit is 96 × 1024 × 1024 bytes, 96 MiB.
            Require(report.historyBytes <= 100663296L, "History budget exceeded");
            if (capture)
            {
                // Renders one frame through URP's single-camera request into a 768 × 768 target
                // and reads it back.
                RenderTexture target = new RenderTexture(768, 768, 24);
                camera.targetTexture = target; camera.backgroundColor = new Color(0.75f, 0.8f, 0.72f); camera.clearFlags = CameraClearFlags.SolidColor;
                UniversalRenderPipeline.SingleCameraRequest request = new UniversalRenderPipeline.SingleCameraRequest();
                request.destination = target;
                UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(camera, request);
                RenderTexture previous = RenderTexture.active; RenderTexture.active = target;
                Texture2D photo = new Texture2D(768, 768, TextureFormat.RGB24, false);
                photo.ReadPixels(new Rect(0, 0, 768, 768), 0, 0); photo.Apply();
                File.WriteAllBytes(Path.Combine(directory, "slice-reloaded.png"), photo.EncodeToPNG());
                // The pixel at (384, 460) must differ from the background corner by more than 0.05
                // in RGB distance, showing the puppet was drawn.
                Color centre = photo.GetPixel(384, 460), corner = photo.GetPixel(0, 0);
                RenderTexture.active = previous; camera.targetTexture = null; PaintCanvas.Release(target); UnityEngine.Object.DestroyImmediate(photo);
                Require(Vector3.Distance(new Vector3(centre.r, centre.g, centre.b), new Vector3(corner.r, corner.g, corner.b)) > .05f, "Photo contains only background");
                UnityEngine.Object.DestroyImmediate(snapshot);
            }
            else UnityEngine.Object.DestroyImmediate(snapshot);
            // Removes only this test creation's save folder.
            Directory.Delete(Path.Combine(dir, meta.id), true);
            report.passed = true;
        }
        catch (Exception error)
        {
            report.error = error.ToString();
            UnityEngine.Debug.LogException(error);
        }
        finally
        {
            // Runs whether the checks passed or failed, so no test object outlives Run.
            if (canvas != null) canvas.Dispose();
            if (subject != null) UnityEngine.Object.DestroyImmediate(subject);
            if (cameraObject != null) UnityEngine.Object.DestroyImmediate(cameraObject);
            if (snapshot != null) UnityEngine.Object.DestroyImmediate(snapshot);
        }
        return report;
    }
}
}
