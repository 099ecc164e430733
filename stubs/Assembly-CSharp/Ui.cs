// A plain stand-in of the game's camera, cursor, language and unit editor, for building and testing the
// plug-in: the camera behaviours that move and turn the view, the cursor check that tells whether the
// pointer is over the interface, the language setting, and the unit editor in its own scene. Only the
// members the plug-in uses, plus what the host needs to drive them.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TFBGames
{
    /// <summary>The game's cursor.</summary>
    public class CursorController
    {
        /// <summary>True when the pointer is over the interface; the game ignores clicks then.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsPointerOverGameObject()
        {
            return false;
        }
    }
}

namespace Landfall.TABS
{
    /// <summary>Turns the camera by the host's mouse movement (GameHost.MoveMouse).</summary>
    public class MouseLook : MonoBehaviour
    {
        public float sensitivity = 1f;
        internal static Vector2 s_delta;
        float m_yaw, m_pitch;

        void Start()
        {
            Vector3 e = transform.eulerAngles;
            m_yaw = e.y; m_pitch = e.x > 180f ? e.x - 360f : e.x;
        }

        void Update()
        {
            if (s_delta == Vector2.zero) return;
            m_yaw += s_delta.x * sensitivity;
            m_pitch = Mathf.Clamp(m_pitch - s_delta.y * sensitivity, -89f, 89f);
            transform.rotation = Quaternion.Euler(m_pitch, m_yaw, 0f);
        }

        void LateUpdate() => s_delta = Vector2.zero;
    }
}

/// <summary>Flies the camera: WASD (and Q/E down and up) push its velocity, which fades.</summary>
public class CameraMovement : MonoBehaviour
{
    public Vector3 Velocity;
    public float acceleration = 40f;
    public float damping = 4f;

    void Update()
    {
        float dt = Time.unscaledDeltaTime;
        Vector3 push = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) push += transform.forward;
        if (Input.GetKey(KeyCode.S)) push -= transform.forward;
        if (Input.GetKey(KeyCode.D)) push += transform.right;
        if (Input.GetKey(KeyCode.A)) push -= transform.right;
        if (Input.GetKey(KeyCode.E)) push += Vector3.up;
        if (Input.GetKey(KeyCode.Q)) push -= Vector3.up;
        Velocity += push * (acceleration * dt);
        Velocity *= Mathf.Max(0f, 1f - damping * dt);
        transform.position += Velocity * dt;
    }
}

/// <summary>The game's main camera.</summary>
public class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Camera m_camera;

    void Awake()
    {
        instance = this;
        if (m_camera == null) m_camera = GetComponent<Camera>();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>The game's texts: the language it shows them in.</summary>
public class Localizer
{
    public enum Language { English = 0, Russian = 1, German = 2, French = 3, Spanish = 4, Chinese = 5, Japanese = 6 }

    /// <summary>The language the game is set to.</summary>
    public static Language language = Language.English;
}

/// <summary>The unit editor; it lives in a scene of its own while it is open.</summary>
public class UnitEditorHandler : MonoBehaviour
{
    public static UnitEditorHandler Instance { get; private set; }

    void Awake() => Instance = this;

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}
