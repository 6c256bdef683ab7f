// The host program: plays the part of GTA V with ScriptHookVDotNet. It takes its own folder as the
// game folder, loads scripts/CC.NET.dll, creates each Script in it and then raises their KeyDown,
// KeyUp and Tick events from commands typed on standard input, one a line (see README.md).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA;
using XInputDotNetPure;
using Control = GTA.Control;

public static class Host
{
    // What a key holds while it is down, as the game does.
    static readonly Dictionary<Keys, Control> keyControls = new Dictionary<Keys, Control>
    {
        { Keys.W, Control.VehicleAccelerate }, { Keys.S, Control.VehicleBrake }, { Keys.Space, Control.VehicleHandbrake },
        { Keys.Up, Control.FrontendUp }, { Keys.Down, Control.FrontendDown }, { Keys.Left, Control.FrontendLeft },
        { Keys.Right, Control.FrontendRight }, { Keys.Enter, Control.FrontendAccept }, { Keys.Back, Control.FrontendCancel }
    };

    static List<Script> scripts = new List<Script>();
    static string lastSet = "", lastDisabled = "";

    public static void Main()
    {
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        Start(Path.Combine("scripts", "CC.NET.dll"));
        Run(Console.In);
    }

    /// <summary>A new game: the player sits in the vehicle, nothing is held, the scripts are created.</summary>
    public static void Start(string path)
    {
        Game.Reset();
        UI.Reset();
        GamePad.Held.Clear();
        lastSet = lastDisabled = "";
        scripts = Assembly.LoadFrom(path).GetTypes().Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract)
            .Select(t => (Script)Activator.CreateInstance(t)).ToList();
        scripts.ForEach(s => Console.WriteLine("started " + s.GetType().Name));
    }

    public static void Run(TextReader input)
    {
        string line;
        while ((line = input.ReadLine()) != null)
        {
            try
            {
                Execute(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + (e.InnerException ?? e).Message);
            }
        }
    }

    static void Execute(string[] words)
    {
        if (words.Length == 0) return;
        string arg = words.Length > 1 ? words[1] : null;
        Vehicle vehicle = Game.Player.LastVehicle;
        switch (words[0])
        {
            case "key": KeyDown(Key(arg)); Tick(); KeyUp(Key(arg)); break;
            case "down": KeyDown(Key(arg)); break;
            case "up": KeyUp(Key(arg)); break;
            case "tick":
                for (int i = arg == null ? 1 : int.Parse(arg); i > 0; i--) Tick();
                break;
            case "wait":
                var clock = Stopwatch.StartNew();
                do { Tick(); Thread.Sleep(10); } while (clock.ElapsedMilliseconds < int.Parse(arg));
                break;
            // Speed changes only through this command; unlike the game, neither the throttle the
            // scripts set nor MaxSpeed ever moves it.
            case "speed": vehicle.Speed = float.Parse(arg, CultureInfo.InvariantCulture); break;
            case "vehicle": Game.Player.Character.inVehicle = Switch(arg, "in", "out"); break;
            case "air": vehicle.IsInAir = Switch(arg, "on", "off"); break;
            case "plane": vehicle.Model.IsPlane = Switch(arg, "on", "off"); break;
            case "collide": vehicle.HasCollidedWithAnything = true; break;
            case "pad":
                string unknown = words.Skip(1).FirstOrDefault(n => !GamePad.Names.Contains(n));
                if (unknown != null) throw new ArgumentException("unknown pad control: " + unknown);
                GamePad.Held.Clear();
                GamePad.Held.UnionWith(words.Skip(1));
                break;
            case "state":
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "in vehicle: {0}; speed: {1} m/s; MaxSpeed: {2}; set: {3}; disabled: {4}",
                    Game.Player.Character.IsInVehicle() ? "yes" : "no", vehicle.Speed, vehicle.MaxSpeed, lastSet, lastDisabled));
                break;
            default: throw new ArgumentException("unknown command: " + words[0]);
        }
    }

    static Keys Key(string name)
    {
        Keys key;
        if (name == null || !Enum.TryParse(name, true, out key) || !Enum.IsDefined(typeof(Keys), key))
            throw new ArgumentException("unknown key: " + name);
        return key;
    }

    static bool Switch(string arg, string on, string off)
    {
        if (arg != on && arg != off) throw new ArgumentException("expected " + on + " or " + off);
        return arg == on;
    }

    static void KeyDown(Keys key)
    {
        Control control;
        if (keyControls.TryGetValue(key, out control))
        {
            Game.Input[control] = 1f;
            Game.JustPressed.Add(control);
        }
        scripts.ForEach(s => s.RaiseKeyDown(key));
    }

    static void KeyUp(Keys key)
    {
        Control control;
        if (keyControls.TryGetValue(key, out control)) Game.Input.Remove(control);
        scripts.ForEach(s => s.RaiseKeyUp(key));
    }

    // What the scripts set or disable holds for this tick only; `state` shows the last tick's.
    static void Tick()
    {
        scripts.ForEach(s => s.RaiseTick());
        lastSet = string.Join(", ", Game.Set.Select(c => string.Format(CultureInfo.InvariantCulture, "{0}={1}", c.Key, c.Value)));
        lastDisabled = string.Join(", ", Game.Disabled);
        Game.Set.Clear();
        Game.Disabled.Clear();
        Game.JustPressed.Clear();
        Game.Player.LastVehicle.HasCollidedWithAnything = false;
    }
}
