// Plain stand-in for the game engine's camera, lights, particle colours and textures, for building
// and testing the plug-in: only what the plug-in reads, with a real pinhole camera projection.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Particle modules here are views that read and write fields on their ParticleSystem, so a
    /// colour set through main or colorOverLifetime is what later reads return. The camera projects
    /// points through its own transform and the screen size.
    /// </summary>
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        /// <summary>Called by the frame loop for every enabled camera after LateUpdate.</summary>
        public static CameraCallback onPreCull;
        /// <summary>Called by the frame loop for every enabled camera after OnGUI.</summary>
        public static CameraCallback onPostRender;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;

        /// <summary>The enabled camera tagged "MainCamera", else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Object o in Engine.Live())
                {
                    if (!(o is Camera c) || !c.isActiveAndEnabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    if (first == null) first = c;
                }
                // With no enabled camera tagged MainCamera, this stub returns the first enabled
                // camera, unlike Unity, which returns null.
                return first;
            }
        }

        float Focal => Screen.height * 0.5f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);

        /// <summary>Pixels from the bottom-left corner; z is the depth in front of the camera (negative behind it).</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float z = l.z, f = Focal;
            if (Math.Abs(z) < 1e-6f) z = z < 0f ? -1e-6f : 1e-6f;
            // The projection is centred on the full Screen, where Unity uses the camera's pixel
            // rect. A depth within 1e-6 of zero is nudged so the division stays finite.
            return new Vector3(Screen.width * 0.5f + l.x / z * f, Screen.height * 0.5f + l.y / z * f, l.z);
        }

        /// <summary>0..1 across the view from the bottom-left corner; z is the depth.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 s = WorldToScreenPoint(p);
            return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z);
        }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
    }

    public class ParticleSystem : Component
    {
        internal MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        internal bool m_colEnabled;
        internal MinMaxGradient m_colColor = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public struct MainModule
        {
            readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_colEnabled; set => m_ps.m_colEnabled = value; }
            public MinMaxGradient color { get => m_ps.m_colColor; set => m_ps.m_colColor = value; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color c) : this() { mode = ParticleSystemGradientMode.Color; color = c; colorMax = c; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient g) : this() { mode = ParticleSystemGradientMode.Gradient; gradient = g; gradientMax = g; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D s_white;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>A 4x4 white texture (made again after Host.Reset).</summary>
        public static Texture2D whiteTexture => s_white != null ? s_white : (s_white = new Texture2D(4, 4) { name = "white" });
    }
}
