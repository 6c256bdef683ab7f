using System;
using System.IO;
using System.Linq;
using Xunit;

// The stand-ins' state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test plays the script through the host stand-in, as a person does: a game folder of its own,
/// the host's typed commands, and what the host prints.
/// </summary>
public class CruiseControlTests : IDisposable
{
    /// <summary>
    /// A new folder per test instance, named by a fresh Guid, so no test reads another's config or
    /// language file; xUnit builds one instance per test, so the constructor and Dispose run around
    /// each test.
    /// </summary>
    readonly string game = Path.Combine(Path.GetTempPath(), "ccnet-" + Guid.NewGuid());
    /// <summary>
    /// The working directory before the test; Dispose restores it first, so the folder being
    /// deleted is no longer the current directory.
    /// </summary>
    readonly string folder = Environment.CurrentDirectory;

    public CruiseControlTests()
    {
        // Creating the language folder also creates scripts/CC.NET, where ConfigPath points; the
        // tests rely on the script finding its files relative to this new current directory.
        Directory.CreateDirectory(Path.Combine(game, "scripts", "CC.NET", "language"));
        Environment.CurrentDirectory = game;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = folder;
        Directory.Delete(game, true);
    }

    string ConfigPath { get { return Path.Combine(game, "scripts", "CC.NET", "CC.NET_Config.ini"); } }

    void Config(params string[] settings)
    {
        // Overwrites the whole file with one [SETTINGS] section holding the given KEY=VALUE lines;
        // with no arguments only the header remains, so every GetValue falls back to its default.
        File.WriteAllLines(ConfigPath, new[] { "[SETTINGS]" }.Concat(settings));
    }

    /// <summary>Starts the host with the script, runs the commands and returns what it printed.</summary>
    static string Play(params string[] commands)
    {
        var output = new StringWriter();
        TextWriter stdout = Console.Out;
        // Host prints through Console.WriteLine, so swapping Console.Out captures everything; the
        // finally restores the real writer even if Start throws, for example when CC.NET.dll is
        // missing.
        Console.SetOut(output);
        try
        {
            // The DLL comes from the test's output folder, because the current directory is now
            // the game folder; Start also clears the static Game, UI and GamePad state left by an
            // earlier test.
            Host.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CC.NET.dll"));
            // Run reads one command per line until ReadLine returns null; a failing command prints
            // an "error:" line and the rest still run, so a bad command shows only in the output.
            Host.Run(new StringReader(string.Join("\n", commands)));
        }
        finally
        {
            Console.SetOut(stdout);
        }
        return output.ToString();
    }

    /// <summary>The lines that `state` printed.</summary>
    static string[] States(string output)
    {
        // Lines are split on '\n' alone and may keep a trailing '\r'; StartsWith still matches,
        // and assertions on line ends trim or strip it.
        return output.Split('\n').Where(l => l.StartsWith("in vehicle:")).ToArray();
    }

    static string State(string output)
    {
        // Last throws when the commands printed no state line.
        return States(output).Last();
    }

    [Fact]
    public void Start_ReadsConfigAndLanguageFile()
    {
        File.WriteAllLines(ConfigPath, new[] { "[SETTINGS]", "UNIT_IDX=1", "TARGETSPEED=50", "[LANGUAGE]", "LANGUAGE=XX" });
        File.WriteAllLines(Path.Combine(game, "scripts", "CC.NET", "language", "XX.ini"), new[] { "[LANGUAGE]", "LANG_CC_ENGAGED=Tempomat an", "LANG_CB_SMOOTH_CC=Sanfter Tempomat" });

        // Decimal engages with TARGETSPEED=50 and UNIT_IDX=1 from [SETTINGS], giving "Target
        // speed: 50 mph"; LANGUAGE=XX selects language/XX.ini, whose LANG_ keys replace the
        // engaged subtitle and a checkbox label in the menu that Add opens.
        string output = Play("key Decimal", "key Add", "key Up", "key Up", "key Up", "key Enter");

        Assert.Contains("started Cruise_Control", output);
        Assert.Contains("subtitle: Tempomat an!", output);
        Assert.Contains("Target speed: 50 mph", output);
        Assert.Contains("> Sanfter Tempomat  [x]", output);
    }

    [Fact]
    public void Start_WithUnreadableValue_NotifiesAndKeepsDefaults()
    {
        File.WriteAllLines(ConfigPath, new[] { "[KEYBOARD]", "KB_INC=Nope" });

        // KB_INC=Nope is not a key name, so a notification is expected and the defaults stay:
        // Decimal engages at the default target of 100 km/h and NumPad8 adds one step, giving 101.
        string output = Play("key Decimal", "key NumPad8");

        Assert.Contains("notify: Error:Failed To load settings.", output);
        Assert.Contains("subtitle: New target speed: 101 km/h", output);
    }

    [Fact]
    public void Menu_OpensSubmenusAndChangesSettings()
    {
        // Add opens the main menu, Down and Enter open its second item's submenu, Down, Down and
        // Right step the unit list to mph, and the Backs return to the main menu and then close
        // it; the third Back finds no visible menu.
        string output = Play("key Add", "key Down", "key Enter", "key Add", "key Down", "key Down", "key Right", "key Back", "key Back", "key Back");

        Assert.Contains("> Cruise Control settings", output);
        Assert.Contains("> Unit  < mph >", output);
        // Changing the unit keeps the target's number: 100 km/h becomes 100 mph in the settings
        // menu's unselected line.
        Assert.Contains("  Target speed: 100 mph", output);
        Assert.EndsWith("(menu closed)\n", output.Replace("\r", ""));
        // Add did nothing while the submenu was open: the menu closed only after two Backs.
        Assert.Equal(1, output.Split('\n').Count(l => l == "(menu closed)"));
    }

    [Fact]
    public void Menu_CheckboxReachesTheSetting()
    {
        // Down, Down and Enter open the third main item's submenu; Up wraps from its first item to
        // its last, the collision checkbox, and Enter clears it. After two Backs, engaging at 20
        // m/s and colliding must not disengage, so the throttle is still set.
        string output = Play("key Add", "key Down", "key Down", "key Enter", "key Up", "key Enter", "key Back", "key Back",
            "speed 20", "key Decimal", "collide", "tick", "state");

        Assert.Contains("> DISENGAGE - Collision  [ ]", output);
        Assert.DoesNotContain("Vehicle collided!", output);
        Assert.Contains("VehicleAccelerate=1", State(output));
    }

    [Fact]
    public void Menu_ModeDisabledDisengages()
    {
        // Engaged at 20 m/s, Add opens the menu on the mode list; Left steps from Automatic at
        // index 1 to (1 + Count − 1) % Count = 0, Disabled, for any list length. The next tick
        // disengages, and Decimal afterwards engages nothing, so the last state sets no control.
        string output = Play("speed 20", "key Decimal", "key Add", "key Left", "key Add", "tick", "state", "key Decimal", "tick", "state");

        Assert.Contains("> CC - mode  < Disabled >", output);
        Assert.Contains("subtitle: CC disengaged!", output);
        Assert.Contains("set: ;", State(output));
    }

    [Fact]
    public void SaveSettings_WritesIniThatTheNextStartReads()
    {
        File.WriteAllLines(ConfigPath, new[] { "[LANGUAGE]", "LANGUAGE=ENG" });

        // Up, Up from the settings item wraps through item 0 to the main menu's last item ((0 +
        // Count − 1) % Count), which these tests use as the save item.
        string output = Play("key Add", "key Down", "key Enter", "key Down", "key Down", "key Right", "key Back", "key Up", "key Up", "key Enter");

        Assert.Contains("notify: Cruise Control settings saved!", output);
        string ini = File.ReadAllText(ConfigPath);
        Assert.Contains("UNIT_IDX=1", ini);
        Assert.Contains("LANGUAGE=ENG", ini);
        // Keys are written by their names and the pad binding as the asserted number, while the
        // LANGUAGE section already in the file is kept.
        Assert.Contains("KB_OPENMENU=Add", ini);
        Assert.Contains("CGP_OPENMENU=528", ini);
        // A second Play in the same folder reads the saved UNIT_IDX=1, so the default target of
        // 100 now shows in mph.
        Assert.Contains("Target speed: 100 mph", Play("speed 20", "key Decimal"));
    }

    [Fact]
    public void SaveSettings_Failing_Notifies()
    {
        // A directory at the config path makes File.Exists false, so loading sees no file, while
        // writing a file at a path that is a directory throws, which the save is expected to
        // report.
        Directory.CreateDirectory(ConfigPath);

        string output = Play("key Add", "key Up", "key Enter");

        Assert.Contains("notify: Error:Failed To save settings.", output);
        Assert.DoesNotContain("saved!", output);
    }

    [Fact]
    public void KeyboardAssignment_YesAssignsNoCancels()
    {
        // Escape is expected to be ignored while a key is awaited; F then Y assigns F to "Open
        // menu", and G then N on the next item keeps Decimal. After Back, F closes the main menu
        // and Add no longer opens it.
        string output = Play("key Add", "key Down", "key Down", "key Down", "key Enter", "key Enter",
            "key Escape", "key F", "key Y", "key Down", "key Enter", "key G", "key N", "key Back", "key F", "key Add");

        Assert.Contains("subtitle: Press the new key for \"Open menu\"", output);
        Assert.Contains("subtitle: Are you sure, that you want to assign \"F\" to \"Open menu\"?", output);
        Assert.DoesNotContain("\"Escape\"", output);
        Assert.Contains("Open menu :F", output);
        Assert.Contains("subtitle: No keys have been changed!", output);
        Assert.Contains("En/disengage CC : Decimal", output);
        // F now closes the main menu; Add no longer opens it.
        Assert.EndsWith("(menu closed)\n", output.Replace("\r", ""));
    }

    [Fact]
    public void GamepadAssignment_TakesHeldControlsOrNone()
    {
        // Each `wait 7500` ticks for 7.5 s of real time, longer than the 3 s delay plus the 4 s
        // hold window (7 s). The first window passes with nothing held; in the second X and Y are
        // held.
        string output = Play("key Add", "key Down", "key Down", "key Down", "key Down", "key Enter", "key Enter", "wait 7500",
            "key Enter", "pad X Y", "wait 7500", "pad", "key Back", "key Back", "pad X Y", "tick", "tick");

        Assert.Contains("subtitle: In 3 seconds, you have 4 seconds, to hold the control(s), for \"Open menu\"", output);
        Assert.Contains("subtitle: No control(s) have been changed, because no control(s) have been pressed!", output);
        Assert.Contains("> Open menu: X+Y", output);
        Assert.Contains("subtitle: Successfully assigned  \"Open menu\" to X+Y", output);
        // X+Y now opens the main menu.
        Assert.Contains("By Mod Author", output.Substring(output.LastIndexOf("(menu closed)")));
    }

    [Fact]
    public void EngageDisengageAndLock()
    {
        // 20 m/s is 72 km/h, below the 100 km/h target, so the throttle is set; Decimal again
        // disengages. Divide locks the current speed: 27.78 m/s × 3.6 = 100.008, shown as 100.01
        // km/h.
        string output = Play("speed 20", "key Decimal", "tick", "state", "key Decimal", "speed 27.78", "key Divide");

        Assert.Contains("subtitle: CC engaged!\nCC mode: Automatic\nTarget speed: 100 km/h\nOvertaking/race mode: Disabled!", output);
        Assert.Contains("VehicleAccelerate=1", State(output));
        Assert.Contains("subtitle: CC disengaged!", output);
        Assert.Contains("Target speed: 100.01 km/h", output);
    }

    [Theory]
    [InlineData(1, "62.14 mph")]
    [InlineData(2, "27.78 m/s")]
    public void Lock_TakesSpeedInUnit(int unit, string shown)
    {
        Config("UNIT_IDX=" + unit);

        // The same 27.78 m/s locked in mph is 27.78 × 2.23694 ≈ 62.14; in m/s it stays 27.78.
        Assert.Contains("Target speed: " + shown, Play("speed 27.78", "key Divide"));
    }

    [Fact]
    public void Engage_InModeDisabled_DoesNothing()
    {
        Config("CC_MODE_IDX=0");

        // In mode 0 none of engage, lock or increase may print a subtitle or set a control.
        string output = Play("speed 20", "key Decimal", "key Divide", "key NumPad8", "state");

        Assert.DoesNotContain("subtitle:", output);
        Assert.Contains("set: ;", State(output));
    }

    [Fact]
    public void TargetSpeed_RoundsToStepThenSteps()
    {
        Config("STEP_IDX=1");

        // STEP_IDX=1 steps by 5 km/h: the locked 100.008 rounds to 100 and NumPad8 gives 105; two
        // NumPad2 give 100 then 95, which the menu opened by Add then shows.
        string output = Play("speed 27.78", "key Divide", "key NumPad8", "key NumPad2", "key NumPad2", "key Add");

        Assert.Contains("subtitle: New target speed: 105 km/h", output);
        Assert.Contains("subtitle: New target speed: 95 km/h", output);
        Assert.Contains("  Current target speed: 95 km/h", output);
    }

    [Fact]
    public void TargetSpeed_StaysWithinBounds()
    {
        // The test takes 1000 km/h as the upper bound and 50 km/h as the lower bound, where a
        // large step leaves the target unchanged.
        Config("TARGETSPEED=1000", "STEP_IDX=5");
        Assert.Contains("subtitle: New target speed: 1000 km/h", Play("key Decimal", "key NumPad8"));

        Config("TARGETSPEED=50", "STEP_IDX=5");
        Assert.Contains("subtitle: New target speed: 50 km/h", Play("key Decimal", "key NumPad2"));
    }

    [Fact]
    public void TargetSpeed_OnlyWhileEngagedWhenOptionOn()
    {
        // By default the target and overtaking keys print nothing while disengaged; with
        // TS_C_E_OWE=False NumPad8 raises 100 to 101 without engaging.
        Assert.DoesNotContain("subtitle:", Play("key NumPad8", "key NumPad5"));

        Config("TS_C_E_OWE=False");
        Assert.Contains("subtitle: New target speed: 101 km/h", Play("key NumPad8"));
    }

    [Fact]
    public void OvertakingMode_TogglesAndLiftsTheCap()
    {
        Config("USE_PID=False");

        // At 40 m/s (144 km/h, above the 100 km/h target) overtaking mode keeps MaxSpeed uncapped
        // and still sets the throttle; a second NumPad5 turns it off.
        string output = Play("speed 40", "key Decimal", "key NumPad5", "tick", "state", "key NumPad5");

        Assert.Contains("subtitle: CC:\nOvertaking/race mode: Enabled!", output);
        Assert.Contains("MaxSpeed: 9999; set: VehicleAccelerate=1", State(output));
        Assert.Contains("subtitle: CC:\nOvertaking/race mode: Disabled!", output);
    }

    [Fact]
    public void EngageOnGasRelease()
    {
        Config("RELEASE_GAS=True");

        // The target is the speed at the tick after W is released, 20 m/s = 72 km/h; at 15 m/s (54
        // km/h) the next tick throttles up.
        string output = Play("speed 20", "down W", "tick", "up W", "speed 15", "tick", "state");

        Assert.Contains("Target speed: 72 km/h", output);
        Assert.Contains("VehicleAccelerate=1", State(output));

        // Gas used while engaged, with manual gas not disengaging: its release keeps CC on.
        Config("RELEASE_GAS=True", "DC_MG=False");
        // W is used while engaged, then the right trigger is pressed and released; with
        // DC_MG=False neither may disengage.
        Assert.DoesNotContain("CC disengaged", Play("speed 20", "key Decimal", "down W", "tick", "up W", "pad RT", "tick", "pad", "tick"));
    }

    [Fact]
    public void EngageOnGasRelease_OnlyInAutomatic()
    {
        Config("RELEASE_GAS=True", "CC_MODE_IDX=2");

        // In Speedlimiter mode releasing the gas must not engage.
        Assert.DoesNotContain("CC engaged", Play("speed 20", "down W", "tick", "up W"));
    }

    [Fact]
    public void Automatic_Classic_CapsBelowTargetAndLiftsAboveOrAirborne()
    {
        Config("USE_PID=False");

        // The target is 100 / 3.6 ≈ 27.77778 m/s. Below it MaxSpeed is capped and both throttles
        // set; at 30 m/s the cap is lifted and nothing set; in the air the cap is lifted but
        // throttle still set; a plane keeps the cap with only VehicleAccelerate.
        string output = Play("speed 20", "key Decimal", "tick", "state", "speed 30", "tick", "state",
            "speed 20", "air on", "tick", "state", "plane on", "tick", "state");
        string[] states = States(output);

        Assert.Contains("MaxSpeed: 27.77778; set: VehicleAccelerate=1, VehicleFlyThrottleUp=1", states[0]);
        Assert.Contains("MaxSpeed: 9999; set: ;", states[1]);
        Assert.Contains("MaxSpeed: 9999; set: VehicleAccelerate=1, VehicleFlyThrottleUp=1", states[2]);
        Assert.Contains("MaxSpeed: 27.77778; set: VehicleAccelerate=1", states[3]);
    }

    [Fact]
    public void Automatic_Smooth_ThrottlesBelowTargetOnly()
    {
        // Without USE_PID=False the smooth mode sets throttle below the target and nothing above
        // it.
        string output = Play("speed 20", "key Decimal", "tick", "state", "speed 30", "tick", "state");
        string[] states = States(output);

        Assert.Contains("set: VehicleAccelerate=1, VehicleFlyThrottleUp=1", states[0]);
        Assert.Contains("set: ;", states[1]);
    }

    [Fact]
    public void Automatic_Smooth_SmoothAccelerationCapsThrottle()
    {
        // Enter on the settings submenu's first item turns smooth acceleration on, which halves
        // the throttle below the target.
        string output = Play("key Add", "key Down", "key Enter", "key Enter", "key Back", "key Back",
            "speed 20", "key Decimal", "tick", "state");

        Assert.Contains("set: VehicleAccelerate=0.5", State(output));
    }

    [Fact]
    public void Automatic_Classic_ThrottleIsThePercentOnlyWhileSmoothAccelerationIsOn()
    {
        Config("SMOOTHACCELERATION=True", "AAPP_IDX=9", "USE_PID=False");
        // AAPP_IDX=9 with smooth acceleration on gives a throttle of 0.5 in classic mode.
        Assert.Contains("set: VehicleAccelerate=0.5,", State(Play("speed 20", "key Decimal", "tick", "state")));

        Config("USE_PID=False");
        // Here the percent list in the settings submenu is stepped to 55, yet with smooth
        // acceleration off the throttle stays 1.
        string output = Play("key Add", "key Down", "key Enter", "key Down", "key Right", "key Back", "key Back",
            "speed 20", "key Decimal", "tick", "state");
        Assert.Contains("< 55 >", output);
        Assert.Contains("set: VehicleAccelerate=1,", State(output));
    }

    [Fact]
    public void Speedlimiter_Classic_CapsBelowTargetLiftsAbove()
    {
        Config("CC_MODE_IDX=2", "USE_PID=False");

        // Speedlimiter caps MaxSpeed below the target but never sets throttle; above it the cap is
        // lifted.
        string output = Play("speed 20", "key Decimal", "tick", "state", "speed 30", "tick", "state");
        string[] states = States(output);

        Assert.Contains("CC mode: Speedlimiter", output);
        Assert.Contains("MaxSpeed: 27.77778; set: ;", states[0]);
        Assert.Contains("MaxSpeed: 9999; set: ;", states[1]);
    }

    [Fact]
    public void Speedlimiter_Smooth_DisablesThrottleAboveTarget()
    {
        Config("CC_MODE_IDX=2");

        // Above the target the smooth limiter disables both throttle controls for the tick;
        // TrimEnd drops a trailing '\r'.
        string output = Play("speed 30", "key Decimal", "tick", "state");

        Assert.EndsWith("set: ; disabled: VehicleAccelerate, VehicleFlyThrottleUp", State(output).TrimEnd());
    }

    [Theory]
    [InlineData("key W", "Gas operated manually.")]
    [InlineData("down S", "Brakes used.")]
    [InlineData("down Space", "Handbrake used.")]
    [InlineData("collide", "Vehicle collided!")]
    public void Disengage_OnEachCondition(string command, string message)
    {
        // "key W" is down, one tick, up, while "down S" and "down Space" stay held; the second
        // tick's state must show no throttle after the disengage.
        string output = Play("speed 20", "key Decimal", command, "tick", "tick", "state");

        Assert.Contains("subtitle: CC disengaged!\n" + message, output);
        Assert.Contains("set: ;", State(output));
    }

    [Theory]
    [InlineData("DC_B=False", "down S")]
    [InlineData("DC_HB=False", "down Space")]
    [InlineData("DC_MG=False", "key W")]
    [InlineData("CC_MODE_IDX=2", "key W")]
    public void Disengage_NotWhenOptionOffOrSpeedlimiterGas(string setting, string command)
    {
        Config(setting);

        // With each option off, or with gas in Speedlimiter mode, the same input must not
        // disengage.
        string output = Play("speed 20", "key Decimal", command, "tick");

        Assert.DoesNotContain("CC disengaged", output);
    }

    [Fact]
    public void Disengage_SilentWithoutEventUpdateMode()
    {
        Config("EVENT_UPDATE_MODE=False");

        // The collision still disengages, as the empty set shows, but no subtitle is printed.
        string output = Play("speed 20", "key Decimal", "collide", "tick", "tick", "state");

        Assert.DoesNotContain("subtitle:", output);
        Assert.Contains("set: ;", State(output));
    }

    [Fact]
    public void LeavingVehicle_HidesMenuLiftsCapAndDisengages()
    {
        Config("USE_PID=False");

        // Leaving the vehicle closes the menu, lifts the cap and disengages; Decimal and Add while
        // outside change nothing, so two state lines match. Back inside, Decimal engages and caps
        // again.
        string output = Play("speed 20", "key Decimal", "key Add", "vehicle out", "tick", "state", "key Decimal", "key Add", "tick", "state",
            "vehicle in", "key Decimal", "tick", "state");
        string[] states = States(output);

        Assert.Contains("(menu closed)", output);
        Assert.Equal("in vehicle: no; speed: 20 m/s; MaxSpeed: 9999; set: ; disabled: ", states[0]);
        Assert.Equal(states[0], states[1]);
        Assert.Contains("MaxSpeed: 27.77778; set: VehicleAccelerate=1", states[2]);
    }

    [Fact]
    public void Gamepad_OpensMenuEngagesAndToggles()
    {
        // LB with D-pad Down opens the menu and the same again closes it; A engages at 20 m/s and
        // B turns overtaking on.
        string output = Play("pad LB Down", "tick", "pad", "tick", "pad LB Down", "tick", "pad",
            "speed 20", "pad A", "tick", "tick", "state", "pad B", "tick");

        Assert.Contains("== Cruise Control V2.9 ==", output);
        Assert.Contains("(menu closed)", output);
        Assert.Contains("subtitle: CC engaged!", output);
        Assert.Contains("VehicleAccelerate=1", State(output));
        Assert.Contains("Overtaking/race mode: Enabled!", output);
    }

    [Fact]
    public void Gamepad_HeldIncreaseRepeatsEvery100ms()
    {
        // A engages at the default 100 km/h; 350 ms of held LSUp allows about four steps at one
        // per 100 ms, so 102 must appear but 106 must not.
        string output = Play("pad A", "tick", "pad LSUp", "wait 350", "pad");

        Assert.Contains("subtitle: New target speed: 102 km/h", output);
        Assert.DoesNotContain("106 km/h", output);
    }

    [Fact]
    public void Gamepad_RightTrigger_DisengagesThenEngagesOnRelease()
    {
        Config("RELEASE_GAS=True");

        // Releasing RT at 20 m/s engages at 72 km/h; pressing it at 25 m/s disengages, so that
        // state sets nothing, and the release re-engages at 25 × 3.6 = 90 km/h.
        string output = Play("speed 20", "pad RT", "tick", "pad", "tick", "speed 25", "pad RT", "tick", "state", "pad", "tick");

        Assert.Contains("Target speed: 72 km/h", output);
        Assert.Contains("set: ;", State(output));
        Assert.Contains("Target speed: 90 km/h", output);

        Config();
        // With default settings the trigger disengages with the manual-gas message.
        Assert.Contains("subtitle: CC disengaged!\nGas operated manually.", Play("speed 20", "pad A", "tick", "pad RT", "tick"));
    }
}
