// The host example: does the engine's part for the game. It builds the scene, runs frames at 60 a
// second, keeps PlayerPrefs under --data, reads a script from standard input and prints log lines
// and the drawn text whenever the page changes.
//   dotnet run --project host -- [--scene regatta|boat] [--data DIR] [--touch] [game args such as -raceCheck]
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

/// <summary>
/// Stands in for the engine loop: fixed-step frames, scripted input between them, and screen text
/// printed to standard output.
/// </summary>
static class Program
{
    /// <summary>
    /// Every frame advances the game by exactly this step, however much real time has passed.
    /// </summary>
    const float Step = 1f / 60;
    static readonly BlockingCollection<string> lines = new BlockingCollection<string>();
    /// <summary>
    /// waitUntil is a realtimeSinceStartup time, waitFrames counts frames still to skip, and
    /// release undoes a one-frame press at the start of the next frame.
    /// </summary>
    static float waitUntil;
    static int waitFrames;
    static Action release;
    /// <summary>
    /// The last printed page with digits removed, for change detection.
    /// </summary>
    static string page = "";
    static bool boatScene;

    static int Main(string[] args)
    {
        string scene = Option(args, "--scene") ?? "regatta";
        string data = Path.GetFullPath(Option(args, "--data") ?? ".data");
        Directory.CreateDirectory(data);
        // The game's files and PlayerPrefs all end up under the --data folder.
        Application.persistentDataPath = data;
        Application.dataPath = Path.Combine(data, "Regatta_Data");
        Directory.CreateDirectory(Application.dataPath);
        // --touch makes the game see Android as its platform.
        if (args.Contains("--touch")) Application.platform = RuntimePlatform.Android;
        // Standard input is read on a background thread, so a blocked ReadLine never stalls
        // frames. End of input completes the queue, and the thread does not keep the process
        // alive.
        new Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();

        boatScene = scene == "boat";
        if (boatScene) BoatScene.Build(); else Scenes.Regatta();
        // Script commands run just before each frame, so their input reaches that frame.
        Player.BeforeFrame += RunScript;
        var clock = Stopwatch.StartNew();
        // Frame n is due at n × Step seconds. Sleeping only when ahead lets late frames run back
        // to back and catch up. For example, frame 60 finished at 0.95 s sleeps 0.05 s.
        for (long frame = 1; ; frame++)
        {
            Player.Frame(Step);
            ShowPage(false);
            // The quit check comes after ShowPage, so the final screen is still printed.
            if (Player.QuitRequested) break;
            double ahead = frame * Step - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }
        Player.Shutdown();
        return Player.ExitCode;
    }

    static string Option(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        // Gives the word after the flag, or null when the flag is missing or is the last argument.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>Prints the drawn text when the page's words (numbers aside) change, or always when asked.</summary>
    static void ShowPage(bool always)
    {
        // Images and blank text are skipped, but fields stay even when empty.
        var texts = GUI.LastDrawn.Where(d => d.Kind != "image" && (d.Kind == "field" || d.Text.Trim().Length > 0)).Select(d => d.ToString()).ToList();
        // Sliders are left out and digits removed only for the comparison, so changing numbers do
        // not reprint the page. A printed page still lists the sliders.
        string words = Regex.Replace(string.Join("\n", texts.Where(t => !t.StartsWith("[slider"))), @"[0-9]", "");
        if (!always && words == page) return;
        page = words;
        Console.WriteLine("=== screen ===");
        foreach (string t in texts) Console.WriteLine("  " + t.Replace("\n", " / "));
        Console.WriteLine("==============");
    }

    /// <summary>Runs script lines between frames until one of them waits.</summary>
    static void RunScript()
    {
        // The previous frame's one-frame press is released first, so it lasted exactly one frame.
        release?.Invoke();
        release = null;
        if (waitFrames > 0) { waitFrames--; return; }
        if (Time.realtimeSinceStartup < waitUntil) return;
        // Commands run until one sets a release or a wait. TryTake does not block, so an empty
        // queue simply ends the loop.
        while (release == null && waitFrames == 0 && Time.realtimeSinceStartup >= waitUntil && lines.TryTake(out string line))
            try { Run(line.Trim()); }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            { Console.WriteLine("host: cannot run \"" + line + "\": " + e.Message); }
    }

    /// <summary>
    /// A virtual device is added the first time none exists.
    /// </summary>
    static Gamepad Pad => Gamepad.current ?? InputSystem.AddDevice<Gamepad>();
    static Touchscreen Touch => Touchscreen.current ?? InputSystem.AddDevice<Touchscreen>();
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static Vector2 stickLeft, stickRight;
    static uint padButtons;

    static void SetPad(GamepadButton? button, bool down)
    {
        // One bit per GamepadButton value. A null button leaves the bits alone and only resends
        // the sticks.
        if (button is GamepadButton b) padButtons = down ? padButtons | 1u << (int)b : padButtons & ~(1u << (int)b);
        // The whole state is sent every time, so held buttons and stick positions persist
        // together. Each trigger reads 0 or 1 from its button bit.
        InputSystem.QueueStateEvent(Pad, new GamepadState { buttons = padButtons, leftStick = stickLeft, rightStick = stickRight,
            leftTrigger = (padButtons >> (int)GamepadButton.LeftTrigger) & 1, rightTrigger = (padButtons >> (int)GamepadButton.RightTrigger) & 1 });
    }

    static void Run(string line)
    {
        if (line.Length == 0 || line.StartsWith("#")) return;
        string[] word = line.Split(' ', 2);
        string rest = word.Length > 1 ? word[1].Trim() : "";
        string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Keyboard kb = Keyboard.current;
        switch (word[0])
        {
            // press holds the key for one frame, and the release runs at the next RunScript.
            case "press": { Key k = Enum.Parse<Key>(rest, true); kb.Hold(k, true); release = () => kb.Hold(k, false); break; }
            case "hold": kb.Hold(Enum.Parse<Key>(rest, true), true); break;
            case "release": kb.Hold(Enum.Parse<Key>(rest, true), false); break;
            case "pad":
            {
                var b = Enum.Parse<GamepadButton>(parts[0], true);
                if (parts.Length > 1 && parts[1] == "hold") SetPad(b, true);
                else if (parts.Length > 1 && parts[1] == "release") SetPad(b, false);
                else { SetPad(b, true); waitFrames = 1; release = () => SetPad(b, false); }
                break;
            }
            case "stick":
                // "left" sets the left stick, and any other word sets the right.
                if (parts[0] == "left") stickLeft = new Vector2(F(parts[1]), F(parts[2])); else stickRight = new Vector2(F(parts[1]), F(parts[2]));
                SetPad(null, false);
                break;
            case "click": Click(rest); break;
            case "type": GUI.Type(rest); break;
            case "backspace": GUI.Backspace(); break;
            case "touch":
                // Script y counts down from the top, so it is flipped against Screen.height. The
                // first touch begins and later ones move the same finger.
                InputSystem.QueueStateEvent(Touch, new TouchState { touchId = 1, phase = touching ? TouchPhase.Moved : TouchPhase.Began, position = new Vector2(F(parts[0]), Screen.height - F(parts[1])) });
                touching = true;
                break;
            case "untouch":
                // The finger lifts where it last was.
                InputSystem.QueueStateEvent(Touch, new TouchState { touchId = 1, phase = TouchPhase.Ended, position = Touch.position.ReadValue() });
                touching = false;
                break;
            // Waits in real seconds, not simulated time.
            case "wait": waitUntil = Time.realtimeSinceStartup + F(rest); break;
            case "frames": waitFrames = int.Parse(rest); break;
            case "screen": ShowPage(true); break;
            case "status": Console.WriteLine(boatScene ? BoatScene.Status() : "host: status is for --scene boat"); break;
            case "quit": Application.Quit(); break;
            default: Console.WriteLine("host: unknown command \"" + line + "\""); break;
        }
    }
    static bool touching;

    /// <summary>Presses the mouse for one frame on the middle of the drawn text (exact match first, then the first containing it).</summary>
    static void Click(string text)
    {
        // A match on the trimmed text or the full description comes first, then the first text
        // containing the words. A default result with null Text means no match.
        var drawn = GUI.LastDrawn.Where(d => d.Kind != "image").ToList();
        var hit = drawn.FirstOrDefault(d => d.Text.Trim().Equals(text, StringComparison.OrdinalIgnoreCase) || d.ToString().Equals(text, StringComparison.OrdinalIgnoreCase));
        if (hit.Text == null) hit = drawn.FirstOrDefault(d => d.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        if (hit.Text == null) { Console.WriteLine("host: nothing drawn reads \"" + text + "\""); return; }
        // Drawn rectangles count y from the top, so y is flipped for the mouse.
        var at = new Vector2(hit.Screen.center.x, Screen.height - hit.Screen.center.y);
        Mouse mouse = Mouse.current;
        mouse.Point(at, true);
        release = () => mouse.Point(at, false);
    }
}
