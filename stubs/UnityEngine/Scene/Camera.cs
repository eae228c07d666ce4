// Stand-in for part of the Unity engine (not the engine): Camera, its projection and screen mapping (it draws nothing).
namespace UnityEngine
{
    public enum CameraClearFlags { SolidColor = 2 }

    /// <summary>
    /// Unity's conventions: the camera looks down +Z of its transform; the view matrix flips Z (OpenGL style);
    /// screen pixels start bottom-left and span the target texture, else the screen.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        float? aspectSet;
        Matrix4x4? projectionSet;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public CameraClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Follows the pixel size until set; set, it stays until ResetAspect.</summary>
        public float aspect { get => aspectSet ?? pixelWidth / (float)Mathf.Max(1, pixelHeight); set => aspectSet = value; }
        public void ResetAspect() => aspectSet = null;

        public Matrix4x4 projectionMatrix
        {
            get => projectionSet ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => projectionSet = value;
        }
        public void ResetProjectionMatrix() => projectionSet = null;

        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        /// <summary>Pixels x and y from the bottom-left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * pixelWidth, viewport.y * pixelHeight, viewport.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(position);
            var ndc = projectionMatrix.MultiplyPoint(view);
            return new Vector3((ndc.x + 1f) * 0.5f, (ndc.y + 1f) * 0.5f, -view.z);
        }

        /// <summary>The ray from the near plane through the pixel.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float x = 2f * pos.x / pixelWidth - 1f, y = 2f * pos.y / pixelHeight - 1f;
            var unproject = projectionMatrix.inverse;
            var toWorld = worldToCameraMatrix.inverse;
            var near = toWorld.MultiplyPoint3x4(unproject.MultiplyPoint(new Vector3(x, y, -1f)));
            var deeper = toWorld.MultiplyPoint3x4(unproject.MultiplyPoint(new Vector3(x, y, 0f)));
            return new Ray(near, deeper - near);
        }
    }
}
