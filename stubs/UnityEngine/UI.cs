// Stand-in for Unity's UI (RectTransform, Canvas, UnityEngine.UI graphics and selectables): plain state,
// with world corners from position, size and pivot, and Canvas.willRenderCanvases raised by the frame step.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public Vector2 sizeDelta = new Vector2(100, 100);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        /// <summary>Bottom-left, top-left, top-right, bottom-right, as the engine orders them.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Vector3 p = position;
            float x0 = p.x - pivot.x * sizeDelta.x, y0 = p.y - pivot.y * sizeDelta.y;
            float x1 = x0 + sizeDelta.x, y1 = y0 + sizeDelta.y;
            corners[0] = new Vector3(x0, y0, p.z);
            corners[1] = new Vector3(x0, y1, p.z);
            corners[2] = new Vector3(x1, y1, p.z);
            corners[3] = new Vector3(x1, y0, p.z);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        internal static void SendWillRenderCanvases() => willRenderCanvases?.Invoke();
    }

    public partial class CanvasRenderer : Component
    {
        public bool cull;
        /// <summary>Alpha inherited from the groups above; no groups are modelled, so it is set directly.</summary>
        public float inheritedAlpha = 1f;
        public float GetInheritedAlpha() => inheritedAlpha;
    }

    public static partial class RectTransformUtility
    {
        /// <summary>An overlay canvas draws in screen pixels, so world and screen coordinates agree.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : Behaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }
    public partial class Image : Graphic { public Sprite sprite; }
    public partial class Selectable : Behaviour { }
    public partial class Button : Selectable { }
}
