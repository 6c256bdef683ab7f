// Stand-in for GTA V with ScriptHookVDotNet v2 (namespace GTA): a plain stand-in with the members
// the script calls. One player, one vehicle; the vehicle's speed is what the host is told (no
// physics). The host program (Host.cs) plays the game's part and raises the scripts' events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GTA
{
    public enum Control
    {
        VehicleAccelerate, VehicleBrake, VehicleHandbrake, VehicleFlyThrottleUp,
        FrontendUp, FrontendDown, FrontendLeft, FrontendRight, FrontendAccept, FrontendCancel
    }

    public abstract class Script
    {
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event EventHandler Tick;

        internal void RaiseKeyDown(Keys key) { KeyDown?.Invoke(this, new KeyEventArgs(key)); }
        internal void RaiseKeyUp(Keys key) { KeyUp?.Invoke(this, new KeyEventArgs(key)); }
        internal void RaiseTick() { Tick?.Invoke(this, EventArgs.Empty); }
    }

    public class Model
    {
        public bool IsPlane { get; internal set; }
    }

    public class Vehicle
    {
        public float Speed { get; internal set; }
        public float MaxSpeed { get; set; } = 9999;
        public bool HasCollidedWithAnything { get; internal set; }
        public bool IsInAir { get; internal set; }
        public Model Model { get; } = new Model();
    }

    public class Ped
    {
        internal bool inVehicle = true;
        public Vehicle LastVehicle { get; } = new Vehicle();
        public bool IsInVehicle() { return inVehicle; }
    }

    public class Player
    {
        public Ped Character { get; } = new Ped();
        public Vehicle LastVehicle { get { return Character.LastVehicle; } }
    }

    public static class Game
    {
        public static Player Player { get; private set; } = new Player();

        // The player's input, and what the scripts set or disabled in the current tick.
        internal static readonly Dictionary<Control, float> Input = new Dictionary<Control, float>();
        internal static readonly Dictionary<Control, float> Set = new Dictionary<Control, float>();
        internal static readonly HashSet<Control> Disabled = new HashSet<Control>();
        // The controls whose key went down since the last tick.
        internal static readonly HashSet<Control> JustPressed = new HashSet<Control>();

        internal static void Reset()
        {
            Player = new Player();
            Input.Clear();
            Set.Clear();
            Disabled.Clear();
            JustPressed.Clear();
        }

        /// <summary>
        /// The index argument is ignored in this stub, whereas the game's control natives read it
        /// as the input group.
        /// </summary>
        public static float GetControlNormal(int index, Control control)
        {
            float value;
            if (Disabled.Contains(control)) return 0f;
            if (Set.TryGetValue(control, out value)) return value;
            return Input.TryGetValue(control, out value) ? value : 0f;
        }

        public static void SetControlNormal(int index, Control control, float value) { Set[control] = value; }

        public static bool IsControlPressed(int index, Control control) { return GetControlNormal(index, control) > 0f; }

        public static void DisableControlThisFrame(int index, Control control) { Disabled.Add(control); }
    }

    public static class UI
    {
        static string lastSubtitle;

        internal static void Reset() { lastSubtitle = null; }

        // The screen's colour codes are dropped and ~n~ is a line break.
        internal static string Plain(string text) { return Regex.Replace(text.Replace("~n~", "\n"), "~[a-z]~", ""); }

        public static void Notify(string message) { Console.WriteLine("notify: " + Plain(message)); }

        /// <summary>
        /// The duration is ignored and a message equal to the last one is not printed again,
        /// whereas ScriptHookVDotNet puts every call's subtitle on screen for the given
        /// milliseconds.
        /// </summary>
        public static void ShowSubtitle(string message, int duration)
        {
            if (message == lastSubtitle) return;
            lastSubtitle = message;
            Console.WriteLine("subtitle: " + Plain(message));
        }
    }

    /// <summary>An INI file: [SECTION] lines, then KEY=VALUE lines.</summary>
    public class ScriptSettings
    {
        readonly string path;
        readonly Dictionary<string, Dictionary<string, string>> sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        ScriptSettings(string path) { this.path = path; }

        public static ScriptSettings Load(string path)
        {
            var settings = new ScriptSettings(path);
            string section = "";
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                {
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        section = line.Substring(1, line.Length - 2).Trim();
                    else if (eq > 0)
                        settings.Section(section)[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return settings;
        }

        Dictionary<string, string> Section(string name)
        {
            Dictionary<string, string> keys;
            if (!sections.TryGetValue(name, out keys))
                sections[name] = keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return keys;
        }

        public T GetValue<T>(string section, string name, T defaultvalue)
        {
            string text;
            if (!Section(section).TryGetValue(name, out text)) return defaultvalue;
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        public void SetValue<T>(string section, string name, T value)
        {
            Section(section)[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var section in sections.Where(s => s.Value.Count > 0))
            {
                lines.Add("[" + section.Key + "]");
                lines.AddRange(section.Value.Select(k => k.Key + "=" + k.Value));
            }
            File.WriteAllLines(path, lines);
        }
    }
}
