// Stand-in for the Unity engine, which is not rebuilt here. It holds only the UnityEngine members
// that src/ uses, a scene of GameObjects and a frame loop whose screen is text: every GUI call of a
// frame becomes a numbered line, and standard input clicks and types into those lines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class GUIStyle
    {
        public string name = string.Empty;
    }

    public static class Screen
    {
        public static int width { get { return 1280; } }
        public static int height { get { return 800; } }
    }

    public static class Time
    {
        /// <summary>Seconds since the scene started.</summary>
        public static float time { get { return (float)Engine.clock.Elapsed.TotalSeconds; } }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Engine.log.WriteLine(message);
        }
    }

    public static class Application
    {
        public static void Quit()
        {
            Engine.quitRequested = true;
        }
    }

    public class MonoBehaviour
    {
        public GameObject gameObject;

        public static void print(object message)
        {
            Debug.Log(message);
        }
    }

    public class GameObject
    {
        public string name;
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
            Engine.scene.Add(this);
        }

        public static GameObject Find(string name)
        {
            return Engine.scene.Find(o => o.name == name);
        }

        public T GetComponent<T>() where T : class
        {
            foreach (MonoBehaviour component in components)
            {
                T found = component as T;
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.gameObject = this;
            // As the engine's serializer does, every public GUIStyle field gets a style; the text
            // screen names it after the field.
            foreach (FieldInfo field in typeof(T).GetFields())
            {
                if (field.FieldType == typeof(GUIStyle) && field.GetValue(component) == null)
                {
                    field.SetValue(component, new GUIStyle { name = field.Name });
                }
            }
            components.Add(component);
            return component;
        }
    }

    public static class GUI
    {
        public static void Label(Rect position, string text)
        {
            Engine.Draw("Label", text, null);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Engine.Draw("Label", text, style);
        }

        public static bool Button(Rect position, string text)
        {
            return Button(position, text, null);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return Engine.Draw("Button", text, style) && Engine.action == "click";
        }

        public static string TextField(Rect position, string text)
        {
            return Engine.Edit("TextField", text, null);
        }

        public static string TextArea(Rect position, string text, GUIStyle style)
        {
            return Engine.Edit("TextArea", text, style);
        }
    }

    /// <summary>
    /// The frame loop: Start once, then each frame Update, FixedUpdate and OnGUI of every component;
    /// OnApplicationQuit after Application.Quit or the input "quit". An exception in one call is
    /// logged and the frame goes on. Input ("click N", "type N text", "quit") is applied one
    /// command a frame to the control that stood on line N of the last screen, found again by its
    /// kind, text and style, so that lines moving between frames do not misdirect it.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static Stopwatch clock = Stopwatch.StartNew();
        internal static TextWriter log = Console.Error;
        internal static bool quitRequested;
        // the input of this frame: "click" or "type", and the control of the last screen it aims at
        internal static string action;
        private static string typedText;
        private static string targetKey;
        private static int targetOccurrence;
        private static int seen;
        private static List<string> lines = new List<string>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private static readonly Queue<string> input = new Queue<string>();

        public static bool HasQuit { get; private set; }

        /// <summary>Empties the scene and restarts the clock, as loading a new scene does.</summary>
        public static void Reset()
        {
            scene.Clear();
            started.Clear();
            lock (input)
            {
                input.Clear();
            }
            quitRequested = false;
            HasQuit = false;
            clock = Stopwatch.StartNew();
        }

        public static void Input(string command)
        {
            lock (input)
            {
                input.Enqueue(command.Trim());
            }
        }

        public static void Click(int line)
        {
            Input("click " + line);
        }

        public static void Type(int line, string text)
        {
            Input("type " + line + " " + text);
        }

        /// <summary>Runs one frame and returns its screen, one line for each GUI call.</summary>
        public static List<string> Frame()
        {
            ApplyInput();
            List<MonoBehaviour> components = new List<MonoBehaviour>();
            scene.ForEach(o => components.AddRange(o.components));
            if (!quitRequested)
            {
                foreach (MonoBehaviour component in components)
                {
                    if (started.Add(component))
                    {
                        Call(component, "Start");
                    }
                }
                components.ForEach(c => Call(c, "Update"));
                components.ForEach(c => Call(c, "FixedUpdate"));
                lines = new List<string>();
                components.ForEach(c => Call(c, "OnGUI"));
            }
            if (quitRequested && !HasQuit)
            {
                components.ForEach(c => Call(c, "OnApplicationQuit"));
                HasQuit = true;
            }
            return lines;
        }

        /// <summary>Runs frames until quit, printing the screen to stdout whenever it changes.</summary>
        public static void Run()
        {
            TextWriter screen = Console.Out;
            // Console output of the scripts goes to the log, as in the engine.
            Console.SetOut(Console.Error);
            Thread reader = new Thread(() =>
            {
                string command;
                while ((command = Console.In.ReadLine()) != null)
                {
                    Input(command);
                }
            });
            reader.IsBackground = true;
            reader.Start();
            string shown = null;
            for (int frame = 1; !HasQuit; frame++)
            {
                string now = string.Join("\n", Frame());
                if (now != shown)
                {
                    screen.WriteLine("--- frame " + frame + ", " + Time.time.ToString("0.0") + " s ---");
                    screen.WriteLine(now);
                    screen.Flush();
                    shown = now;
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>Adds the control's line; true when the input of this frame aims at it.</summary>
        internal static bool Draw(string kind, string text, GUIStyle style)
        {
            string key = kind + " \"" + text.Replace("\n", "\n     ") + "\"";
            if (style != null)
            {
                key += " {" + style.name + "}";
            }
            lines.Add("[" + lines.Count + "] " + key);
            return key == targetKey && seen++ == targetOccurrence;
        }

        internal static string Edit(string kind, string text, GUIStyle style)
        {
            return Draw(kind, text, style) && action == "type" ? typedText : text;
        }

        private static string KeyOf(string line)
        {
            return line.Substring(line.IndexOf(' ') + 1);
        }

        private static void ApplyInput()
        {
            action = null;
            targetKey = null;
            seen = 0;
            string command;
            lock (input)
            {
                if (input.Count == 0)
                {
                    return;
                }
                command = input.Dequeue();
            }
            string[] parts = command.Split(new char[] { ' ' }, 3);
            int line;
            if (parts[0] == "quit")
            {
                quitRequested = true;
            }
            else if ((parts[0] == "click" || parts[0] == "type") && parts.Length > 1
                && int.TryParse(parts[1], out line) && line >= 0 && line < lines.Count)
            {
                action = parts[0];
                typedText = parts.Length == 3 ? parts[2] : string.Empty;
                targetKey = KeyOf(lines[line]);
                targetOccurrence = lines.GetRange(0, line).FindAll(l => KeyOf(l) == targetKey).Count;
            }
            else if (command.Length > 0)
            {
                log.WriteLine("Input not understood: " + command + " (click N, type N text, quit)");
            }
        }

        private static void Call(MonoBehaviour component, string method)
        {
            MethodInfo info = component.GetType().GetMethod(method,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info == null)
            {
                return;
            }
            try
            {
                info.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                log.WriteLine(e.InnerException);
            }
        }
    }
}
