/*
 * Exercises the boat prototype end to end: each test rebuilds the scene, finds the single boat and
 * the single player, and then drives them only through simulated keyboard, gamepad and mouse input
 * while stepping the engine at a fixed 60 frames per second. The assertions read the resulting
 * state: parents in the hierarchy, the live Cinemachine camera, boat speed and pose, cannonballs,
 * and the text drawn by the immediate-mode GUI. Dispose tears the scene down so the next test
 * starts from an empty one.
 */
using System.Linq;
using PlayerControl;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Regatta.Tests
{
    /// <summary>The boat prototype as the host builds it (--scene boat), driven by keyboard, gamepad and mouse.</summary>
    [Collection("Engine")]
    public class BoatTests : System.IDisposable
    {
        readonly BoatController boat;
        readonly PlayerWheelInteraction player;

        /// <summary>
        /// Each test gets a freshly built scene. Single throws unless exactly one boat and one
        /// player exist, so a leftover scene from an earlier test fails here.
        /// </summary>
        public BoatTests()
        {
            BoatScene.Build();
            boat = Object.FindObjectsByType<BoatController>(FindObjectsSortMode.None).Single();
            player = Object.FindObjectsByType<PlayerWheelInteraction>(FindObjectsSortMode.None).Single();
        }

        public void Dispose()
        {
            foreach (var root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()) Object.Destroy(root);
            // Unity's Object.Destroy is deferred, so frames are run after it to let the removals
            // finish before the next constructor builds again.
            Run(0.1f);
        }

        /// <summary>
        /// Steps whole frames of 1/60 s, so Run(2) is 120 frames. The fixed step makes speeds and
        /// distances repeatable from run to run.
        /// </summary>
        static void Run(float seconds) { for (int i = 0; i < seconds * 60; i++) Player.Frame(1f / 60); }
        /// <summary>
        /// The few frames after the release make the key-up register before the next input arrives.
        /// </summary>
        static void Hold(Key key, float seconds) { Keyboard.current.Hold(key, true); Run(seconds); Keyboard.current.Hold(key, false); Run(0.02f); }
        static void Press(Key key) => Hold(key, 0.05f);
        /// <summary>
        /// The as cast yields null when the active camera is not a CinemachineCamera, and reading
        /// its name then throws.
        /// </summary>
        string LiveCamera => (Object.FindObjectsByType<CinemachineBrain>(FindObjectsSortMode.None).Single().ActiveVirtualCamera as CinemachineCamera).name;
        /// <summary>
        /// Treats the active state of the first child under the single WheelInteractionUI as the
        /// visibility of the interaction prompt.
        /// </summary>
        bool PromptShown => boat.GetComponentsInChildren<WheelInteractionUI>().Single().transform.GetChild(0).gameObject.activeSelf;

        /// <summary>From the quay, 12 m behind the boat, runs aboard to the wheel.</summary>
        void BoardAtTheWheel()
        {
            // LeftShift stays down for the whole W hold and is released only afterwards.
            Keyboard.current.Hold(Key.LeftShift, true);
            Hold(Key.W, 2.2f);
            Keyboard.current.Hold(Key.LeftShift, false);
            Run(0.1f);
        }

        [Fact]
        public void BoardingTakesAndLeavesTheWheel()
        {
            Assert.False(PromptShown);
            BoardAtTheWheel();
            // Boarding must reparent the player to the boat, and only then may the prompt appear.
            Assert.Equal("Boat", player.transform.parent.name);
            Assert.True(PromptShown);

            Press(Key.E);
            Assert.True(player.IsSteering);
            // Taking the wheel moves the player under WheelStand and hides the prompt.
            Assert.Equal("WheelStand", player.transform.parent.name);
            Assert.False(PromptShown);
            Assert.Equal("SteeringCamera", LiveCamera);

            Press(Key.E);
            Assert.False(player.IsSteering);
            Assert.Equal("Boat", player.transform.parent.name);
            Assert.Equal("PlayerCamera", LiveCamera);
            // Walking forward for half a second must gain more than 0.5 m in z, which proves
            // movement control came back after leaving the wheel.
            float z = player.transform.position.z;
            Hold(Key.W, 0.5f);
            Assert.True(player.transform.position.z > z + 0.5f, "the player walks again");
            // The boat must still sit exactly at the origin, so neither boarding nor taking and
            // leaving the wheel moved it.
            Assert.Equal(Vector3.zero, boat.transform.position);
        }

        [Fact]
        public void SailingThrustsSteersAndBoosts()
        {
            // Dropping the boat from 3 m up and expecting it back within 5 cm of y = 0 after one
            // second checks that it settles at the water level.
            boat.transform.position = new Vector3(0, 3, 0);
            Run(1);
            Assert.InRange(boat.transform.position.y, -0.05f, 0.05f);
            BoardAtTheWheel();
            Press(Key.E);

            Keyboard.current.Hold(Key.W, true);
            Run(2);
            // Two seconds of W must bring the speed into 10–25 and carry the boat past z = 10
            // without counting as a boost.
            Assert.InRange(boat.CurrentSpeed, 10f, 25f);
            Assert.True(boat.transform.position.z > 10);
            Assert.False(boat.IsBoosting);
            // W stays held while LeftShift is added, so the boost is measured on top of full
            // thrust.
            Keyboard.current.Hold(Key.LeftShift, true);
            Run(2);
            Assert.True(boat.IsBoosting);
            Assert.True(boat.CurrentSpeed > 25f, "a boost passes the normal top speed");
            Keyboard.current.Hold(Key.LeftShift, false);
            Hold(Key.D, 1);
            // Holding D for one second must yaw the boat between 20° and 180°, a positive y angle,
            // which is a turn to the right, and it must drift past x = 1.
            Assert.InRange(boat.transform.eulerAngles.y, 20f, 180f);
            Assert.True(boat.transform.position.x > 1);
            Keyboard.current.Hold(Key.W, false);
            // After five seconds with no throttle the speed must have decayed to near zero while
            // the boat stays at the water level.
            Run(5);
            Assert.InRange(boat.CurrentSpeed, -0.5f, 0.5f);
            Assert.InRange(boat.transform.position.y, -0.05f, 0.05f);
        }

        [Fact]
        public void CannonAimsFiresAndReloads()
        {
            // Picks the port-side cannon by name, and its BarrelPivot child serves as the aim
            // reference.
            var cannon = boat.GetComponentsInChildren<CannonController>().First(c => c.name == "Cannon_Port");
            var barrel = cannon.transform.Find("BarrelPivot");
            var reticle = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Single();
            var manning = player.GetComponent<PlayerCannonInteraction>();
            // The walk from the spawn point, 6.6 s forward and then 0.5 s left, places the player
            // at the port cannon. The reticle is the only Canvas in the scene.
            Hold(Key.W, 6.6f);
            Hold(Key.A, 0.5f);
            Run(0.1f);
            Assert.True(reticle.enabled);
            Press(Key.E);
            Assert.True(manning.IsOperatingCannon);
            Assert.False(player.IsSteering);
            Assert.Equal("CannonCamera", LiveCamera);
            Assert.False(reticle.enabled);

            Quaternion before = barrel.localRotation;
            // A gamepad is added only for aiming. The right stick is pushed diagonally for 0.3 s
            // and then centred, and the barrel must have turned more than 10°.
            var pad = InputSystem.AddDevice<Gamepad>();
            InputSystem.QueueStateEvent(pad, new UnityEngine.InputSystem.LowLevel.GamepadState { rightStick = new Vector2(1, 1) });
            Run(0.3f);
            InputSystem.QueueStateEvent(pad, new UnityEngine.InputSystem.LowLevel.GamepadState());
            Run(0.1f);
            Assert.True(Quaternion.Angle(before, barrel.localRotation) > 10);

            Press(Key.Enter);
            var ball = Object.FindObjectsByType<Cannonball>(FindObjectsSortMode.None).Single();
            // The launch speed must fall between 25 and 35.
            Assert.InRange(ball.GetComponent<Rigidbody>().linearVelocity.magnitude, 25f, 35f);
            Assert.False(cannon.IsReady);
            // A second shot while reloading must not spawn a ball.
            Press(Key.Enter);
            Assert.Single(Object.FindObjectsByType<Cannonball>(FindObjectsSortMode.None));
            Run(3);
            // After three seconds the cannon is ready again, and the third press adds a second
            // ball.
            Assert.True(cannon.IsReady);
            Press(Key.Enter);
            Assert.Equal(2, Object.FindObjectsByType<Cannonball>(FindObjectsSortMode.None).Length);
            Run(5);
            // After five more seconds the first ball still exists but is inactive, so it is put
            // away rather than destroyed.
            Assert.True(ball.gameObject.activeSelf == false, "a ball is put away after its lifespan");

            Press(Key.E);
            Assert.False(manning.IsOperatingCannon);
            Assert.Equal("PlayerCamera", LiveCamera);
            // Removes the gamepad so it does not linger as a device in later tests that share the
            // engine.
            InputSystem.RemoveDevice(pad);
        }

        [Fact]
        public void DamagePanelBreachesAndRepairsTheHull()
        {
            // Clicks the first drawn item whose text starts with the given text. The GUI rectangle
            // has a top-left origin while the mouse uses a bottom-left one, so y is flipped; for
            // example, on a 1080-high screen a centre at y = 100 is pointed at y = 980. The frames
            // before, between and after the clicks make sure the press and release are each seen
            // by the GUI.
            string[] Click(string text)
            {
                Run(0.05f);
                var at = GUI.LastDrawn.First(d => d.Text.StartsWith(text)).Screen.center;
                Mouse.current.Point(new Vector2(at.x, Screen.height - at.y), true);
                Run(0.05f);
                Mouse.current.Point(new Vector2(at.x, Screen.height - at.y), false);
                Run(0.05f);
                return GUI.LastDrawn.Select(d => d.Text).ToArray();
            }
            var hull = boat.GetComponentsInChildren<HullSection>();
            // Damage All breaches all four hull sections and hides each section's renderer.
            Assert.Contains("Breaches: 4 / 4", Click("Damage All"));
            Assert.All(hull, h => Assert.False(h.GetComponent<MeshRenderer>().enabled));
            // Clicking a breached section's entry repairs that one section, so the count drops to
            // 3 and the bow's line offers Damage again.
            string[] drawn = Click("Hull_Bow");
            Assert.Contains("Breaches: 3 / 4", drawn);
            Assert.Contains("Hull_Bow [Intact] - Damage", drawn);
            Assert.Contains("Breaches: 0 / 4", Click("Repair All"));
            Assert.All(hull, h => Assert.True(h.GetComponent<MeshRenderer>().enabled));

            // A second GameManager added after the first must leave Instance on the first.
            var first = GameManager.Instance;
            var second = new GameObject("GameManager 2").AddComponent<GameManager>();
            Run(0.05f);
            Assert.Same(first, GameManager.Instance);
            // Unity objects convert to false once destroyed, so this passes only if the duplicate
            // removed itself.
            Assert.False(second);
        }
    }
}
