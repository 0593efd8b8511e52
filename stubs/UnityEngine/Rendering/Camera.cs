// Stand-in for the Unity engine (UnityEngine.dll): Camera (projection computed from its transform, Screen or target size; nothing rendered), Graphics and the render settings.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public sealed class Camera : Behaviour
    {
        float m_Aspect = -1f;

        /// <summary>The first enabled camera tagged MainCamera on an active object, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in allCameras)
                {
                    if (camera.gameObject.tag == "MainCamera")
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        /// <summary>The enabled cameras on active objects.</summary>
        public static Camera[] allCameras
        {
            get
            {
                List<Camera> cameras = new List<Camera>();
                foreach (GameObject go in PlayerLoop.Objects)
                {
                    foreach (Camera camera in go.GetComponents<Camera>())
                    {
                        if (camera.isActiveAndEnabled)
                        {
                            cameras.Add(camera);
                        }
                    }
                }
                return cameras.ToArray();
            }
        }

        public static int allCamerasCount => allCameras.Length;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public float depth { get; set; }

        int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Width over height of the target (Screen or targetTexture) until set.</summary>
        public float aspect
        {
            get => m_Aspect > 0f ? m_Aspect : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
            set => m_Aspect = value;
        }

        /// <summary>Nothing is drawn here.</summary>
        public void Render()
        {
        }

        /// <summary>Pixels from the bottom-left of the target, and z the distance in front of the camera along its view.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 view = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = HalfHeightAt(view.z);
            float ndcX = halfHeight != 0f ? view.x / (halfHeight * aspect) : 0f;
            float ndcY = halfHeight != 0f ? view.y / halfHeight : 0f;
            return new Vector3((ndcX + 1f) * 0.5f * pixelWidth, (ndcY + 1f) * 0.5f * pixelHeight, view.z);
        }

        /// <summary>As WorldToScreenPoint, in 0..1 of the target instead of pixels.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 screen = WorldToScreenPoint(position);
            return new Vector3(screen.x / pixelWidth, screen.y / pixelHeight, screen.z);
        }

        /// <summary>Where z (the distance in front of the camera) falls, from a pixel.</summary>
        Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float halfHeight = HalfHeightAt(position.z);
            float ndcX = position.x / pixelWidth * 2f - 1f;
            float ndcY = position.y / pixelHeight * 2f - 1f;
            Vector3 view = new Vector3(ndcX * halfHeight * aspect, ndcY * halfHeight, position.z);
            return transform.position + transform.rotation * view;
        }

        /// <summary>The ray from the near plane through a pixel (bottom-left origin): parallel to the view when orthographic.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            if (orthographic)
            {
                return new Ray(near, transform.forward);
            }
            return new Ray(near, near - transform.position);
        }

        /// <summary>Half the view's height at that distance: fixed when orthographic, growing with distance otherwise.</summary>
        float HalfHeightAt(float distance) =>
            orthographic ? orthographicSize : distance * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point,
        Area
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public static class RenderSettings
    {
        /// <summary>The scene's sun; none unless a scene sets one.</summary>
        public static Light sun { get; set; }
    }

    public static class QualitySettings
    {
        /// <summary>Multisampling samples: 0 (off), 2, 4 or 8.</summary>
        public static int antiAliasing { get; set; }

        /// <summary>One quality level here, the first.</summary>
        public static int GetQualityLevel() => 0;
    }

    public static class Graphics
    {
        /// <summary>Nothing is drawn here.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
        }
    }
}
