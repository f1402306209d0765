// Stand-in for the engine's input, screen, cursor and camera (UnityEngine), fed by the driver's
// input device instead of real hardware. A plain replacement; the real engine is not rebuilt here.
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, while the engine reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> queuedDown = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> queuedUp = new HashSet<KeyCode>();
        internal static float queuedScroll, scroll;
        /// <summary>Where the pointer is, in GUI coordinates (top left origin).</summary>
        internal static Vector2 pointer = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        /// <summary>A GUI click (left button) to be consumed by this frame's OnGUI pass.</summary>
        internal static bool clickThisFrame;

        internal static void BeginFrame()
        {
            down.Clear();
            foreach (var k in queuedDown) { down.Add(k); held.Add(k); }
            foreach (var k in queuedUp) held.Remove(k);
            clickThisFrame = down.Contains(KeyCode.Mouse0);
            queuedDown.Clear(); queuedUp.Clear();
            scroll = queuedScroll;
            queuedScroll = 0f;
        }

        internal static readonly HashSet<KeyCode> releaseAfterFrame = new HashSet<KeyCode>();

        internal static void EndFrame()
        {
            foreach (var k in releaseAfterFrame) queuedUp.Add(k);
            releaseAfterFrame.Clear();
        }

        internal static void Reset()
        {
            held.Clear(); down.Clear(); queuedDown.Clear(); queuedUp.Clear(); releaseAfterFrame.Clear();
            queuedScroll = scroll = 0f;
            clickThisFrame = false;
            pointer = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        /// <summary>
        /// Only the scroll wheel axis gives a value; any other axis name reads 0 here, unlike the
        /// engine, which reads the configured axis.
        /// </summary>
        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? scroll : 0f;
    }

    /// <summary>A plain perspective camera at the local player's aim origin, looking along its aim.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        private static Camera mainCamera;

        /// <summary>
        /// Made on first read and moved to the local player's aim on every read; the engine instead
        /// returns the enabled camera tagged MainCamera, or null when there is none.
        /// </summary>
        public static Camera main
        {
            get
            {
                if (mainCamera == null)
                {
                    var go = new GameObject("Main Camera");
                    Object.DontDestroyOnLoad(go);
                    mainCamera = go.AddComponent<Camera>();
                }
                Driver.PlaceCameraAtLocalAim(mainCamera.transform);
                return mainCamera;
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float f = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(local.z) < 1e-5f) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, local.z);
            return new Vector3(Screen.width * 0.5f + local.x / local.z * f, Screen.height * 0.5f + local.y / local.z * f, local.z);
        }
    }
}
