// The host's side of the plain game-engine stand-in (for building and testing the plug-in): the frame
// loop, and the knobs the example and the tests turn in place of a player, a screen and a scene.
// Nothing in the engine's own API; the plug-in never calls this class.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Host
    {
        static int s_sceneHandles = 1;
        internal static Scene s_active = new Scene(1, "Battle");
        internal static readonly List<string> s_log = new List<string>();
        static readonly List<Exception> s_errors = new List<Exception>();

        // ---- scenes ----

        /// <summary>The scene new GameObjects go to (at start a scene named "Battle").</summary>
        public static Scene ActiveScene { get => s_active; set => s_active = value; }
        /// <summary>A new scene handle, distinct from every other.</summary>
        public static Scene NewScene(string name) => new Scene(++s_sceneHandles, name);
        /// <summary>Moves a root GameObject (and so its children) to the scene.</summary>
        public static void SetScene(GameObject go, Scene scene) => go.transform.root.gameObject.m_scene = scene;

        // ---- settings ----

        /// <summary>Application.persistentDataPath (a folder under the temp path until set).</summary>
        public static string PersistentDataPath { get => Application.persistentDataPath; set => Application.s_dataPath = value; }
        /// <summary>Application.systemLanguage (English until set).</summary>
        public static SystemLanguage SystemLanguage { get => Application.s_language; set => Application.s_language = value; }
        /// <summary>Screen.width and Screen.height (1920 x 1080 until set).</summary>
        public static void SetScreenSize(int width, int height) { UnityEngine.Screen.s_width = width; UnityEngine.Screen.s_height = height; }

        // ---- input for the coming frame ----

        /// <summary>The key is down in the next frame only (GetKeyDown and GetKey true then), and OnGUI gets a KeyDown event for it.</summary>
        public static void PressKey(KeyCode key) => Input.s_pressed.Add(key);
        /// <summary>Holds the key from the next frame on, or releases it.</summary>
        public static void HoldKey(KeyCode key, bool down) { if (down) Input.s_held.Add(key); else Input.s_held.Remove(key); }
        /// <summary>Holds or releases a mouse button (0 left, 1 right, 2 middle) from the next frame on.</summary>
        public static void MouseButton(int button, bool down) => HoldKey(KeyCode.Mouse0 + button, down);
        /// <summary>Input.mousePosition, in pixels from the bottom-left corner.</summary>
        public static Vector3 MousePosition { get => Input.s_mouse; set => Input.s_mouse = value; }

        // ---- the screen (IMGUI) ----

        /// <summary>What the last frame's OnGUI pass drew, in order.</summary>
        public static IReadOnlyList<GuiItem> Screen => Gui.s_screen;
        /// <summary>The last frame's screen, one line per drawn item.</summary>
        public static string ScreenText()
        {
            var sb = new StringBuilder();
            foreach (GuiItem it in Gui.s_screen) sb.Append(it).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Clicks, in the next frame, the nth (1-based) Button or Toggle whose text contains `text`: the button
        /// returns true, the toggle flips. The control must be on the last screen and enabled. The mouse then
        /// rests on it (GUI.tooltip shows its tooltip).
        /// </summary>
        public static void Click(string text, int nth = 1)
        {
            GuiItem it = Pick(i => (i.Kind == "Button" || i.Kind == "Toggle") && i.Text.Contains(text), nth, "button or toggle with \"" + text + "\"");
            if (!it.Enabled) throw new InvalidOperationException("Host.Click: \"" + it.Text + "\" is disabled");
            Gui.s_clicks.Add(new Gui.Click { text = text, nth = nth });
            Gui.s_hoverText = text; Gui.s_hoverNth = nth;
        }

        /// <summary>Puts the mouse over the nth Button or Toggle whose text contains `text`, from the next frame on (GUI.tooltip); null moves it away.</summary>
        public static void Hover(string text, int nth = 1) { Gui.s_hoverText = text; Gui.s_hoverNth = nth; }

        /// <summary>
        /// Types `newText` into a TextField in the next frame: the nth field whose current text, or the label
        /// drawn before it, contains `fieldTextOrLabel`.
        /// </summary>
        public static void Type(string fieldTextOrLabel, string newText, int nth = 1)
        {
            int no = Ordinal("TextField", i => i.Value.Contains(fieldTextOrLabel) || (i.Label != null && i.Label.Contains(fieldTextOrLabel)), nth, "text field with \"" + fieldTextOrLabel + "\"");
            Gui.s_types[no] = newText ?? "";
        }

        /// <summary>Moves the index-th (0-based, in drawing order) HorizontalSlider to `value` in the next frame.</summary>
        public static void Slide(int index, float value)
        {
            Ordinal("Slider", i => true, index + 1, "slider #" + index);
            Gui.s_slides[index + 1] = value;
        }
        /// <summary>Moves the nth HorizontalSlider whose preceding label contains `label` to `value` in the next frame.</summary>
        public static void Slide(string label, float value, int nth = 1)
        {
            int no = Ordinal("Slider", i => i.Label != null && i.Label.Contains(label), nth, "slider after \"" + label + "\"");
            Gui.s_slides[no] = value;
        }

        static GuiItem Pick(Func<GuiItem, bool> match, int nth, string what)
        {
            int seen = 0;
            foreach (GuiItem i in Gui.s_screen) if (match(i) && ++seen == nth) return i;
            throw new InvalidOperationException("Host: no " + (nth > 1 ? "#" + nth + " " : "") + what + " on the screen:\n" + ScreenText());
        }
        // 1-based number of the picked control among the controls of its kind
        static int Ordinal(string kind, Func<GuiItem, bool> match, int nth, string what)
        {
            int no = 0, seen = 0;
            foreach (GuiItem i in Gui.s_screen)
            {
                if (i.Kind != kind) continue;
                no++;
                if (match(i) && ++seen == nth)
                {
                    if (!i.Enabled) throw new InvalidOperationException("Host: the " + what + " is disabled");
                    return no;
                }
            }
            throw new InvalidOperationException("Host: no " + (nth > 1 ? "#" + nth + " " : "") + what + " on the screen:\n" + ScreenText());
        }

        // ---- logs and errors ----

        /// <summary>Every Debug.Log* line so far.</summary>
        public static IReadOnlyList<string> Log => s_log;
        /// <summary>Exceptions thrown by messages (Awake, Update, OnGUI, ...) and camera callbacks; the engine logs them and goes on, so does the frame loop.</summary>
        public static IReadOnlyList<Exception> Errors => s_errors;
        internal static void Report(Exception e, object source)
        {
            s_errors.Add(e);
            Debug.LogException(e);
        }

        // ---- the frame loop ----

        /// <summary>
        /// One frame of dt seconds (game time advances by dt * Time.timeScale): Start for new behaviours, the
        /// fixed steps due (FixedUpdate, then the physics step), Update, LateUpdate, Camera.onPreCull for each
        /// enabled camera, OnGUI (a KeyDown pass per pressed key, then the Repaint pass that is recorded and
        /// answers Click/Type/Slide), Camera.onPostRender. Destroy takes effect at the end of each phase.
        /// </summary>
        public static void Step(float dt = 0.02f)
        {
            if (dt < 0f) throw new ArgumentOutOfRangeException(nameof(dt));
            Engine.s_frameDepth++;
            try
            {
                float scaled = dt * Time.timeScale;
                Time.s_unscaledDeltaTime = dt;
                Time.s_unscaledTime += dt;
                Time.s_realtime += dt;
                Time.s_deltaTime = scaled;
                Time.s_time += scaled;
                Time.s_frameCount++;
                Input.BeginFrame();

                RunStarts();

                float fdt = Time.fixedDeltaTime;
                while (scaled > 0f && Time.s_fixedTime + fdt <= Time.s_time + 1e-6)
                {
                    Time.s_fixedTime += fdt;
                    Time.s_inFixed = true;
                    try
                    {
                        Broadcast("FixedUpdate");
                        World.Step(fdt);
                    }
                    finally { Time.s_inFixed = false; }
                    Engine.FlushDestroy();
                }

                Broadcast("Update");
                Engine.FlushDestroy();
                Broadcast("LateUpdate");
                Engine.FlushDestroy();

                Cameras(Camera.onPreCull);

                var guis = new List<Behaviour>();
                foreach (Behaviour b in Started()) if (Engine.Has(b, "OnGUI")) guis.Add(b);
                foreach (KeyCode k in Input.s_pressed)
                    GuiPass(guis, new Event { type = EventType.KeyDown, keyCode = k, mousePosition = MouseGui() }, false);
                GuiPass(guis, new Event { type = EventType.Repaint, mousePosition = MouseGui() }, true);

                Cameras(Camera.onPostRender);
                Engine.FlushDestroy();
                Engine.Compact();
            }
            finally
            {
                Input.EndFrame();
                Engine.s_frameDepth--;
            }
        }

        /// <summary>Steps frames of dt until `seconds` of unscaled time have passed.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            int n = Math.Max(1, (int)Math.Round(seconds / dt));
            for (int i = 0; i < n; i++) Step(dt);
        }

        static Vector2 MouseGui() => new Vector2(Input.s_mouse.x, UnityEngine.Screen.height - Input.s_mouse.y);

        static void RunStarts()
        {
            for (int round = 0; round < 10; round++)
            {
                bool any = false;
                foreach (Object o in Engine.Snapshot())
                {
                    if (!(o is MonoBehaviour b) || !b.isActiveAndEnabled || !Engine.s_awoken.Contains(b) || Engine.s_started.Contains(b)) continue;
                    Engine.s_started.Add(b);
                    any = true;
                    Engine.Message(b, "Start");
                }
                if (!any) break;
            }
        }

        static List<Behaviour> Started()
        {
            var l = new List<Behaviour>();
            foreach (Object o in Engine.Snapshot())
                if (o is MonoBehaviour b && Engine.s_started.Contains(b)) l.Add(b);
            return l;
        }

        static void Broadcast(string message)
        {
            foreach (Behaviour b in Started())
                if (b.isActiveAndEnabled) Engine.Message(b, message);
        }

        static void GuiPass(List<Behaviour> guis, Event e, bool record)
        {
            Gui.BeginPass(e, record);
            try
            {
                foreach (Behaviour b in guis)
                {
                    if (!b.isActiveAndEnabled) continue;
                    GUI.color = Color.white; GUI.enabled = true;
                    Event.current = e;
                    Engine.Message(b, "OnGUI");
                }
            }
            finally { Gui.EndPass(); }
        }

        static void Cameras(Camera.CameraCallback cb)
        {
            if (cb == null) return;
            foreach (Object o in Engine.Snapshot())
            {
                if (!(o is Camera c) || !c.isActiveAndEnabled) continue;
                foreach (Camera.CameraCallback d in cb.GetInvocationList())
                {
                    try { d(c); }
                    catch (Exception ex) { Report(ex, c); }
                }
            }
        }

        /// <summary>
        /// A clean start in the same process: destroys every object (OnDisable/OnDestroy run), and puts time,
        /// input, the GUI (screen, skin, pending clicks), physics (gravity, contacts), Camera.onPreCull/onPostRender,
        /// cursor, screen size, scene, persistentDataPath, system language, the random seed (0), the instance ids, the log and the
        /// error list back to their defaults.
        /// </summary>
        public static void Reset()
        {
            Engine.s_frameDepth = 0;
            Engine.DestroyAll();
            Time.Reset();
            Input.Reset();
            Gui.Reset();
            Physics.Reset();
            Cursor.Reset();
            Camera.onPreCull = null;
            Camera.onPostRender = null;
            UnityEngine.Screen.s_width = 1920; UnityEngine.Screen.s_height = 1080;
            s_sceneHandles = 1; s_active = new Scene(1, "Battle");
            Application.s_dataPath = null;
            Application.s_language = SystemLanguage.English;
            Random.InitState(0);
            Object.s_nextId = 0;
            s_log.Clear();
            s_errors.Clear();
        }
    }
}
