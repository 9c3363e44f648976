/*
 * Runs the full game from its title page and clicks through menus as a player would. Input goes
 * through the mouse and keyboard devices, and results are read back from the texts of the last
 * drawn GUI and from files in a temporary data folder. Every test builds the scene through
 * OnTitlePage, which always tears it down afterwards, because the engine state is shared across
 * the whole test process.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace Regatta.Tests
{
    /// <summary>Runs the game as the host joins it; the engine stand-in is one per process, so these run one at a time.</summary>
    [Collection("Engine")]
    public class GameTests
    {
        static GameTests()
        {
            // Points the game's save folder at a new temporary directory for each test process, so
            // settings, reports and gold never touch real player data or data from earlier runs.
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "regatta-tests-" + System.Guid.NewGuid().ToString("N"));
            Application.dataPath = Path.Combine(Application.persistentDataPath, "Regatta_Data");
            Directory.CreateDirectory(Application.dataPath);
        }

        static string[] Frames(int count)
        {
            // Steps fixed 1/60 s frames and returns what the GUI drew last, which is the state
            // after the final frame.
            for (int i = 0; i < count; i++) Player.Frame(1f / 60);
            return GUI.LastDrawn.Select(d => d.Text).ToArray();
        }

        /// <summary>Builds the scene, lets the title page draw, plays on it and takes the scene down again.</summary>
        static void OnTitlePage(System.Action<string[]> play)
        {
            // Five frames give the title page time to draw before play sees the texts.
            var game = Scenes.Regatta();
            // The finally block destroys the scene even when an assertion fails, and one more
            // frame lets the destruction finish so the next test starts clean.
            try { play(Frames(5)); }
            finally { Object.Destroy(game.gameObject); Frames(1); }
        }

        /// <summary>Clicks the drawn text as the host's click does, then lets the game take it.</summary>
        static string[] Click(string text)
        {
            // Skips images and matches the whole trimmed text, so "Settings" cannot hit a label
            // that only starts with it.
            var hit = GUI.LastDrawn.First(d => d.Kind != "image" && d.Text.Trim() == text);
            // Flips y from the GUI's top-left origin to the mouse's bottom-left origin.
            var at = new Vector2(hit.Screen.center.x, Screen.height - hit.Screen.center.y);
            Mouse mouse = Mouse.current;
            mouse.Point(at, true);
            Frames(1);
            mouse.Point(at, false);
            return Frames(2);
        }

        static string[] FramesUntil(string text, int most)
        {
            string[] drawn = Frames(1);
            // Checks the text after each frame and stops as soon as it appears. It runs at most
            // most + 1 frames and then fails if the text never showed.
            for (int i = 0; i < most && !drawn.Contains(text); i++) drawn = Frames(1);
            Assert.Contains(text, drawn);
            return drawn;
        }

        /// <summary>Presses the key for one frame, as the host's press does.</summary>
        static string[] Tap(Key key)
        {
            Keyboard keyboard = Keyboard.current;
            // Holds the key for one frame and then queues an empty keyboard state to release it.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(key));
            Frames(1);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            return Frames(2);
        }

        [Fact]
        public void PlaytestLogNotesFaultsAndErases()
        {
            OnTitlePage(_ =>
            {
                Click("Playtest log");
                // Turns local recording on, so the logged error afterwards has to reach
                // playtest.txt in the save folder.
                Click("Local report   Off");
                Debug.LogError("test fault");
                string report = Path.Combine(Application.persistentDataPath, "playtest.txt");
                Assert.Contains("Error", File.ReadAllText(report));
                Assert.Contains("Report erased. Recording is off.", Click("Erase report"));
                Assert.False(File.Exists(report));
            });
        }

        [Fact]
        public void SettingsFaderFollowsTheMouseDrag()
        {
            OnTitlePage(_ =>
            {
                Click("Settings");
                Rect label = GUI.LastDrawn.First(d => d.Text.StartsWith("Master ")).Screen;
                // The Master label is 204 GUI units wide at scale 1, so its drawn width gives the
                // UI scale. The fader starts 216 units right of the label and spans 176 units,
                // 14.5 units below the label's top edge. For example, at scale 1 and along = 0.5
                // the point is at x = label.x + 304.
                float scale = label.width / 204;
                Vector2 Bar(float along) => new Vector2(label.x + (216 + 176 * along) * scale, Screen.height - label.y - 14.5f * scale);
                Mouse mouse = Mouse.current;
                // Presses in the middle of the fader and drags to its left end before releasing,
                // so the value follows the drag. Master must read 0% and Vibration 50%.
                mouse.Point(Bar(0.5f), true);
                Frames(1);
                mouse.Point(Bar(0), true);
                Frames(1);
                mouse.Point(Bar(0), false);
                string[] drawn = Frames(2);
                Assert.Contains("Master    0%", drawn);
                Assert.Contains("Vibration    50%", drawn);
            });
        }

        [Fact]
        public void ShootingRangeSettingsAreCopiedAndSaved()
        {
            OnTitlePage(_ =>
            {
                Click("Shooting range");
                // Tab switches the range view to the one that shows Defaults.
                Assert.Contains("Defaults", Tap(Key.Tab));
                // Copying must write RangeSettings.json and put the same text on the clipboard.
                Assert.Contains("Copied and saved to RangeSettings.json", Click("Copy settings"));
                string saved = File.ReadAllText(Path.Combine(Application.persistentDataPath, "RangeSettings.json"));
                Assert.Equal(saved, GUIUtility.systemCopyBuffer);
                Assert.Contains("Speed", saved);
                Assert.DoesNotContain("Defaults", Click("Apply & try   (Tab)"));
            });
        }

        [Fact]
        public void SoloRaceEndsWithGoldThatTheOutfitterKeeps()
        {
            OnTitlePage(_ =>
            {
                Click("Solo play");
                Click("Start Race");
                // Waits up to 600 frames (10 s) for the start signal, then checks that Escape
                // opens the pause menu.
                FramesUntil("GO!", 600);
                Assert.Contains("Restart   (R)", Tap(Key.Escape));
                Click("Resume");
                // Allows up to 12000 frames, 200 s of game time, for the race to finish.
                FramesUntil("Race results", 12000);
                Click("Main menu");
                Assert.Contains("Need 70 more gold", Click("Outfitter"));
            });
            // Rebuilds the title page from scratch and expects the same gold shortfall, so the
            // gold earned survived the rebuild through the save folder.
            OnTitlePage(_ => Assert.Contains("Need 70 more gold", Click("Outfitter")));
        }

        [Fact]
        public void TitlePageShowsItsButtons()
        {
            OnTitlePage(drawn =>
            {
                foreach (string button in new[] { "Solo play", "Multiplayer", "Outfitter", "How to play", "Playtest log", "Shooting range", "Settings", "Quit" })
                    Assert.Contains(button, drawn);
            });
        }
    }
}
