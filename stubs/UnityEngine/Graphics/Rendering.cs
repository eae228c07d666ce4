// Stand-in for part of the Unity engine (not the engine): render pipeline, command buffers and readback, over the CPU targets.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8_UNorm, R8G8B8A8_UNorm, R8G8B8A8_SRGB }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
    public enum LightProbeUsage { Off }
    public enum ReflectionProbeUsage { Off }
    public enum IndexFormat { UInt32 }

    public struct ScriptableRenderContext { }

    public struct RenderTargetIdentifier
    {
        internal RenderTexture target;
        public static implicit operator RenderTargetIdentifier(RenderTexture rt) => new RenderTargetIdentifier { target = rt };
    }

    /// <summary>Records its commands; targets and clears run for real, mesh draws (shader passes) do nothing.</summary>
    public class CommandBuffer : IDisposable
    {
        readonly List<Action> commands = new List<Action>();

        public string name { get; set; }

        public void SetRenderTarget(RenderTargetIdentifier rt)
        {
            var target = rt.target;
            commands.Add(() => RenderTexture.active = target);
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) =>
            commands.Add(() => GL.Clear(clearDepth, clearColor, backgroundColor));

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { }

        internal void Execute() { foreach (var command in commands) command(); }

        public void Dispose() => commands.Clear();
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;

        internal static void Begin(Camera camera) => beginContextRendering?.Invoke(default, new List<Camera> { camera });
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>No pipeline asset is loaded, so the game takes its defaults (no MSAA).</summary>
        public static RenderPipelineAsset currentRenderPipeline => null;
    }

    public abstract class RenderPipeline
    {
        /// <summary>Nothing is drawn: the destination (else the camera's target) takes the camera's background colour.</summary>
        public static void SubmitRenderRequest(Camera camera, UniversalRenderPipeline.SingleCameraRequest data)
        {
            RenderPipelineManager.Begin(camera);
            var target = data.destination != null ? data.destination : camera.targetTexture;
            if (target == null) return;
            var background = camera.backgroundColor;
            target.Fill(target.sRGB ? background : background.linear);
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] data;

        public bool hasError => data == null;
        /// <summary>
        /// Does nothing here because Request has already finished before it returns, whereas in
        /// Unity this call blocks until the GPU readback is done.
        /// </summary>
        public void WaitForCompletion() { }
        public NativeArray<T> GetData<T>() where T : unmanaged =>
            new NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(data).ToArray());
    }

    /// <summary>Completes at once: RGBA bytes (R alone for R8_UNorm), row 0 at the bottom, then the callback runs.</summary>
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, GraphicsFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var request = new AsyncGPUReadbackRequest();
            if (src != null)
            {
                int channels = dstFormat == GraphicsFormat.R8_UNorm ? 1 : 4;
                request.data = new byte[src.width * src.height * channels];
                for (int y = 0, i = 0; y < src.height; y++)
                    for (int x = 0; x < src.width; x++, i += channels)
                    {
                        Color32 c = src.Texel(x, y);
                        request.data[i] = c.r;
                        if (channels == 4) { request.data[i + 1] = c.g; request.data[i + 2] = c.b; request.data[i + 3] = c.a; }
                    }
            }
            callback?.Invoke(request);
            return request;
        }
    }

    /// <summary>Nine coefficients for each of r, g, b.</summary>
    public unsafe struct SphericalHarmonicsL2
    {
        fixed float coefficients[27];

        public float this[int rgb, int coefficient]
        {
            get => coefficients[rgb * 9 + coefficient];
            set => coefficients[rgb * 9 + coefficient] = value;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipeline : RenderPipeline
    {
        public class SingleCameraRequest
        {
            public RenderTexture destination { get; set; }
        }
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        /// <summary>
        /// Always 1 in this stub, while Unity's asset returns the MSAA sample count set on it.
        /// </summary>
        public int msaaSampleCount => 1;
    }
}
