// Stand-in for Unity's UI, input, scene and event types (UnityEngine.UI, UnityEngine.InputSystem,
// UnityEngine.SceneManagement, UnityEngine.Events) and asset loading: they hold what is set on them;
// keys are pressed by the host; AssetBundle reads the plain-text placeholder format (AssetBundle.cs).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A fixed 1920x1080 screen.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>Immediate-mode drawing: OnGUI is never run here, so it keeps its settings and draws nothing.</summary>
    public static class GUI
    {
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; } = Vector2.one;
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        /// <summary>The size from the parent's rect, the anchors and sizeDelta; the root is a 1920x1080 screen.</summary>
        public Rect rect
        {
            get
            {
                Rect p = parent is RectTransform r ? r.rect : new Rect(0f, 0f, Screen.width, Screen.height);
                float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-w * 0.5f, -h * 0.5f, w, h);
            }
        }
        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(Mathf.Clamp(index, 0, parent.children.Count), this);
        }
    }

    public class Canvas : Behaviour
    {
        public Canvas rootCanvas { get { Canvas top = this; for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) top = c; } return top; } }
        public int sortingOrder { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
    public class RawImage : Graphic { public Texture texture { get; set; } public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f); }
    public class Image : Graphic { }
}

namespace UnityEngine.InputSystem
{
    namespace Controls
    {
        /// <summary>A key the host presses: isPressed while held, wasPressedThisFrame on the frame it went down.</summary>
        public class KeyControl
        {
            private int pressedFrame = -1;
            private bool held;
            public bool isPressed => held;
            public bool wasPressedThisFrame => held && pressedFrame == Time.frameCount;
            /// <summary>Host side: press (for the coming frame) or release the key.</summary>
            public void Set(bool down)
            {
                if (down && !held) pressedFrame = Time.frameCount + 1;
                held = down;
            }
        }
    }

    public class Keyboard
    {
        public static Keyboard current { get; set; } = new Keyboard();
        private readonly Dictionary<string, Controls.KeyControl> keys = new Dictionary<string, Controls.KeyControl>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The key by its control name without "Key" ("f3", "digit1", "leftShift").</summary>
        public Controls.KeyControl this[string name] { get { if (!keys.TryGetValue(name, out var k)) keys[name] = k = new Controls.KeyControl(); return k; } }
        public Controls.KeyControl f1Key => this["f1"]; public Controls.KeyControl f2Key => this["f2"];
        public Controls.KeyControl f3Key => this["f3"]; public Controls.KeyControl f4Key => this["f4"];
        public Controls.KeyControl f5Key => this["f5"]; public Controls.KeyControl f6Key => this["f6"];
        public Controls.KeyControl f7Key => this["f7"]; public Controls.KeyControl f8Key => this["f8"];
        public Controls.KeyControl f9Key => this["f9"]; public Controls.KeyControl f10Key => this["f10"];
        public Controls.KeyControl f11Key => this["f11"];
        public Controls.KeyControl digit0Key => this["digit0"]; public Controls.KeyControl digit1Key => this["digit1"];
        public Controls.KeyControl digit2Key => this["digit2"]; public Controls.KeyControl digit3Key => this["digit3"];
        public Controls.KeyControl digit4Key => this["digit4"]; public Controls.KeyControl digit5Key => this["digit5"];
        public Controls.KeyControl digit6Key => this["digit6"]; public Controls.KeyControl digit7Key => this["digit7"];
        public Controls.KeyControl digit8Key => this["digit8"];
        public Controls.KeyControl leftShiftKey => this["leftShift"]; public Controls.KeyControl rightShiftKey => this["rightShift"];
        public Controls.KeyControl leftAltKey => this["leftAlt"]; public Controls.KeyControl rightAltKey => this["rightAlt"];
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; set; } }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
