using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Regatta.Tests
{
    /// <summary>Runs the game as the host joins it; the engine stand-in is one per process, so these run one at a time.</summary>
    [Collection("Engine")]
    public class GameTests
    {
        static GameTests()
        {
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "regatta-tests-" + System.Guid.NewGuid().ToString("N"));
            Application.dataPath = Path.Combine(Application.persistentDataPath, "Regatta_Data");
            Directory.CreateDirectory(Application.dataPath);
        }

        static string[] Frames(int count)
        {
            for (int i = 0; i < count; i++) Player.Frame(1f / 60);
            return GUI.LastDrawn.Select(d => d.Text).ToArray();
        }

        [Fact]
        public void TitlePageShowsItsButtons()
        {
            var game = Scenes.Regatta();
            string[] drawn = Frames(5);
            foreach (string button in new[] { "Solo play", "Multiplayer", "Outfitter", "How to play", "Playtest log", "Shooting range", "Settings", "Quit" })
                Assert.Contains(button, drawn);
            Object.Destroy(game.gameObject);
            Frames(1);
        }
    }
}
