/*
 * Turns a paint texture and a thumbnail into PNG bytes and passes them, with the metadata, to a
 * write callback, and tracks when work needs saving. With async GPU readback, each request reports
 * to Take, and the second image read calls Begin, which hands Write to PlatformRuntime.Run.
 * Otherwise, with PlatformRuntime.Threads, pixels are copied at once and Begin follows
 * immediately; without it, the constructor encodes and writes everything itself. SaveTracker
 * counts versions, remembers the one being written and spaces retries.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace PuppetAtelier
{
    public sealed class SaveJob
    {
        public readonly CreationMetadata Metadata;
        public readonly int Version;
        readonly Action<CreationMetadata, byte[], byte[]> write;
        readonly int paintSize, thumbWidth, thumbHeight;
        RenderTexture thumbnail;
        AsyncGPUReadbackRequest paintRequest, thumbRequest;
        Unity.Collections.NativeArray<byte> paintPixels, thumbPixels;
        /// <summary>
        /// Each read flag is set once its image is handled, even on error, so Take ignores a
        /// repeat; started keeps Begin to one run.
        /// </summary>
        bool paintRead, thumbRead, started;
        /// <summary>
        /// Volatile so the value set at the end of Write is seen by readers of Finished without
        /// locking.
        /// </summary>
        volatile bool finished;
        System.Threading.Tasks.Task work;
        public string Error { get; private set; }
        public Phrase Problem { get; private set; }
        public bool Finished => finished;

        public SaveJob(CreationMetadata metadata, int version, RenderTexture paint, RenderTexture thumbnail,
            Action<CreationMetadata, byte[], byte[]> write, bool allowAsyncReadback = true)
        {
            Metadata = metadata;
            Version = version;
            this.write = write;
            this.thumbnail = thumbnail;
            // Only the width is kept; the paint is encoded as square.
            paintSize = paint.width;
            thumbWidth = thumbnail.width;
            thumbHeight = thumbnail.height;

            if (allowAsyncReadback && SystemInfo.supportsAsyncGPUReadback)
            {
                // Both readbacks run side by side; each callback reports through Take with a flag
                // saying which image arrived.
                paintRequest = AsyncGPUReadback.Request(paint, 0, Raw(paint), r => Take(r, true));
                thumbRequest = AsyncGPUReadback.Request(thumbnail, 0, Raw(thumbnail), r => Take(r, false));
            }
            else if (PlatformRuntime.Threads)
            {
                // If either copy throws, any pixels already copied and the thumbnail are released
                // and the exception leaves the constructor.
                try
                {
                    paintPixels = ReadNow(paint);
                    paintRead = true;
                    thumbPixels = ReadNow(thumbnail);
                    thumbRead = true;
                    ReleaseThumbnail();
                    Begin();
                }
                catch
                {
                    Dispose();
                    ReleaseThumbnail();
                    throw;
                }
            }
            else
            {
                // Setting every flag first makes a later Complete skip the never-issued requests;
                // work stays null, so nothing is awaited.
                paintRead = thumbRead = started = true;
                try
                {
                    var paintPNG = ReadPNG(paint, false);
                    var thumbnailPNG = ReadPNG(thumbnail, true);
                    write(Metadata, paintPNG, thumbnailPNG);
                }
                catch (Exception exception) { Error = exception.Message; Problem = Loc.Problem(exception); }
                finally { ReleaseThumbnail(); finished = true; }
            }
        }

        static GraphicsFormat Raw(RenderTexture source) =>
            source.sRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;

        void Take(AsyncGPUReadbackRequest request, bool paint)
        {
            if (paint ? paintRead : thumbRead) return;
            // Only the first error message is kept; the image still counts as read so the job can
            // end through Begin.
            if (request.hasError)
            {
                if (Error == null) Error = "The painting could not be read back from the graphics card.";
                if (Problem == null) Problem = Phrase.Of("error.readback");
            }
            else if (paint) paintPixels = new Unity.Collections.NativeArray<byte>(request.GetData<byte>(), Unity.Collections.Allocator.Persistent);
            else thumbPixels = new Unity.Collections.NativeArray<byte>(request.GetData<byte>(), Unity.Collections.Allocator.Persistent);
            if (paint) paintRead = true; else { thumbRead = true; ReleaseThumbnail(); }
            if (paintRead && thumbRead) Begin();
        }

        void Begin()
        {
            if (started) return;
            started = true;
            // On a readback error the copied pixels are freed and write is never called.
            if (Error != null) { Dispose(); finished = true; return; }
            work = PlatformRuntime.Run(Write);
        }

        /// <summary>
        /// Exceptions from encoding or the callback become Error and Problem; the native pixels are
        /// freed before finished is set.
        /// </summary>
        void Write()
        {
            try
            {
                var paintPNG = Encode(paintPixels, paintSize, paintSize, false);
                var thumbnailPNG = Encode(thumbPixels, thumbWidth, thumbHeight, true);
                write(Metadata, paintPNG, thumbnailPNG);
            }
            catch (Exception exception) { Error = exception.Message; Problem = Loc.Problem(exception); }
            finally { Dispose(); finished = true; }
        }

        static byte[] Encode(Unity.Collections.NativeArray<byte> pixels, int width, int height, bool opaque)
        {
            // Sets every fourth byte, the alpha of each RGBA texel, to 255 in the caller's array:
            // for a 2×1 image, bytes 3 and 7.
            if (opaque)
                for (int b = 3; b < pixels.Length; b += 4) pixels[b] = 255;
            var encoded = ImageConversion.EncodeNativeArrayToPNG(pixels, GraphicsFormat.R8G8B8A8_UNorm, (uint)width, (uint)height);
            // The native PNG buffer is copied to a managed array, then always disposed.
            try { return encoded.ToArray(); }
            finally { encoded.Dispose(); }
        }

        /// <summary>Finishes the job here, on the main thread, waiting for any readback
        /// that is still pending and then for the write.</summary>
        public void Complete()
        {
            // Waiting, then calling Take directly, covers requests whose callback has not run yet;
            // Take may start Write, which is then awaited.
            if (!paintRead) { paintRequest.WaitForCompletion(); Take(paintRequest, true); }
            if (!thumbRead) { thumbRequest.WaitForCompletion(); Take(thumbRequest, false); }
            work?.Wait();
        }

        void ReleaseThumbnail()
        {
            // Clearing the field turns later calls into no-ops, so the texture is released once.
            if (thumbnail != null) PaintCanvas.Release(thumbnail);
            thumbnail = null;
        }

        void Dispose()
        {
            if (paintPixels.IsCreated) paintPixels.Dispose();
            if (thumbPixels.IsCreated) thumbPixels.Dispose();
        }

        static byte[] ReadPNG(RenderTexture source, bool opaque)
        {
            // Copies through a temporary Texture2D whose linear flag mirrors the source; the
            // active target is restored and the texture destroyed even on failure.
            var previous = RenderTexture.active;
            var texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, !source.sRGB);
            try
            {
                RenderTexture.active = source;
                texture.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                return Encode(texture.GetRawTextureData<byte>(), source.width, source.height, opaque);
            }
            finally { RenderTexture.active = previous; PaintCanvas.DestroyOwned(texture); }
        }

        /// <summary>
        /// Same copy as ReadPNG, but the raw bytes go to a persistent array that Dispose frees.
        /// </summary>
        static Unity.Collections.NativeArray<byte> ReadNow(RenderTexture source)
        {
            var previous = RenderTexture.active;
            var texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, !source.sRGB);
            try
            {
                RenderTexture.active = source;
                texture.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                return new Unity.Collections.NativeArray<byte>(texture.GetRawTextureData<byte>(), Unity.Collections.Allocator.Persistent);
            }
            finally { RenderTexture.active = previous; PaintCanvas.DestroyOwned(texture); }
        }
    }
    /// <summary>The author's intent separated from the current work.</summary>
    public sealed class SaveTracker
    {
        public const float Idle = 15f, Longest = 60f, FirstRetry = 30f, LongestRetry = 240f;
        /// <summary>
        /// Time of the first change after the last Capture; it becomes DirtySince again if that
        /// captured version saves.
        /// </summary>
        float firstAfterCapture;
        public SaveState State { get; private set; }
        public int Failures { get; private set; }
        public int Version { get; private set; }
        public int SavedVersion { get; private set; }
        public bool Dirty => Version != SavedVersion;
        public float ChangedAt { get; private set; }
        public float DirtySince { get; private set; }
        public float RetryAt { get; private set; }
        public string Error { get; private set; }

        /// <summary>
        /// Backoff doubles from FirstRetry up to LongestRetry: one failure gives 30, two 60, three
        /// 120, four and beyond 240.
        /// </summary>
        public static float Delay(int failures) => failures <= 0
            ? 0 : Mathf.Min(LongestRetry, FirstRetry * Mathf.Pow(2, failures - 1));

        public void Changed(float now)
        {
            // DirtySince moves only when clean work first becomes dirty.
            if (!Dirty) DirtySince = now;
            // True only for the first change after Capture, since Version then grows past
            // captured.
            if (Version == captured) firstAfterCapture = now;
            Version += 1;
            ChangedAt = now;
            if (State != SaveState.Failed) State = SaveState.Unsaved;
        }

        /// <summary>
        /// Due after a pause longer than idle or after Longest of unsaved work, never before
        /// RetryAt; with defaults, changes at 10 and 20 are due at 36.
        /// </summary>
        public bool Due(float now, float idle = Idle) =>
            Dirty && (now - ChangedAt > idle || now - DirtySince >= Longest) && now >= RetryAt;

        public int Capture()
        {
            captured = Version;
            return Version;
        }

        public void Failed(float now, string error)
        {
            Failures += 1;
            RetryAt = now + Delay(Failures);
            Error = error;
            State = SaveState.Failed;
            captured = -1;
        }

        public void Saved(int version)
        {
            // SavedVersion never moves back; capturing 3, editing to 5, then Saved(3) leaves work
            // dirty since the change that made 4.
            if (version > SavedVersion) SavedVersion = version;
            // Work made while this version was being written keeps its own history.
            if (Dirty) DirtySince = version == captured ? firstAfterCapture : ChangedAt;
            captured = -1;
            Failures = 0;
            RetryAt = 0;
            Error = null;
            State = Dirty ? SaveState.Unsaved : SaveState.Saved;
        }

        public void Saved() => Saved(Version);
        /// <summary>
        /// -1 means no version is being written.
        /// </summary>
        int captured = -1;
    }
}
