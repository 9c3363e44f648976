// The boat prototype scene, built in code as the editor scene would hold it, with serialized fields
// set as the inspector would. Models are blank placeholders: named objects with an empty mesh.
//   a GameManager; the boat (Rigidbody, BoatController, visuals, four hull sections, boarding zone,
//   wheel with its interaction point and prompt, two cannons with interaction points and cameras);
//   the player (input axes, walking, wheel and cannon interaction) 12 m behind the boat; cameras
//   with the aim target; the damage test panel.
using System;
using System.Linq;
using System.Reflection;
using PlayerControl;
using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Builds the boat prototype scene in code and reports its state as one line of text for the script
/// host.
/// </summary>
public static class BoatScene
{
    /// <summary>
    /// Builds the scene. The boat is kept inactive until every part and serialized field is in
    /// place, then switched on in one step.
    /// </summary>
    public static void Build()
    {
        new GameObject("GameManager").AddComponent<GameManager>();

        // The inactive cannonball acts as a template: both cannons get this object as
        // cannonballPrefab, and it never enters play itself.
        var cannonball = new GameObject("Cannonball", typeof(SphereCollider), typeof(Rigidbody));
        cannonball.SetActive(false);
        Set(cannonball.AddComponent<Cannonball>(), ("lifespan", 5f));

        var boat = new GameObject("Boat");
        boat.SetActive(false);
        var body = boat.AddComponent<Rigidbody>();
        var controller = boat.AddComponent<BoatController>();
        // Hull collider 4 m wide along x, 2 m high and 8 m long along z, centred on the boat root.
        boat.AddComponent<BoxCollider>().size = new Vector3(4, 2, 8);
        // Hull sections, masts, wheel and rudder are parented under this model rather than the
        // boat root.
        var model = Part("BoatModel", boat.transform, Vector3.zero);
        Set(boat.AddComponent<BoatVisuals>(), ("boatModel", model), ("controller", controller));
        // Bow and stern sit 3.5 m along z and port and starboard 1.9 m along x, inside the
        // collider's half extents of 4 m and 2 m.
        foreach (var (name, at) in new[] { ("Hull_Bow", new Vector3(0, 0, 3.5f)), ("Hull_Port", new Vector3(-1.9f, 0, 0)), ("Hull_Starboard", new Vector3(1.9f, 0, 0)), ("Hull_Stern", new Vector3(0, 0, -3.5f)) })
            Part(name, model, at).gameObject.AddComponent<HullSection>();
        // The three booms each get one Sail_Down and one Sail_Up child, and all three arrays are
        // built in the same order, so index i in each refers to the same boom.
        var booms = new[] { Part("Mast_01", model, new Vector3(0, 2, 1)), Part("Mast_02", model, new Vector3(0, 2, -1)), Part("Front_SailRigging_01", model, new Vector3(0, 2, 3)) };
        Set(boat.AddComponent<SailVisuals>(), ("controller", controller), ("booms", booms),
            ("sailsDown", booms.Select(b => Part("Sail_Down", b, Vector3.zero).gameObject).ToArray()),
            ("sailsUp", booms.Select(b => Part("Sail_Up", b, Vector3.zero).gameObject).ToArray()));
        Set(boat.AddComponent<BoatSteeringVisuals>(), ("controller", controller),
            ("wheel", Part("Wheel", model, new Vector3(0, 1.2f, -3))), ("rudder", Part("Rudder", model, new Vector3(0, -0.5f, -4))));
        // Found again when the steering camera is set up, while the boat is still inactive.
        Part("CameraTarget", boat.transform, new Vector3(0, 2, 0)).gameObject.AddComponent<BoatCameraTarget>();
        // The trigger is 1 m larger than the hull collider on every axis, so it encloses the whole
        // hull.
        Set(Zone("BoardingZone", boat.transform, Vector3.zero, new Vector3(5, 3, 9)).AddComponent<BoatBoardingZone>(), ("boatRoot", boat.transform));

        // Trigger around the wheel, which sits at (0, 1.2, -3) under the model. The model is at
        // the boat's origin, so both use the same local frame.
        var wheelPoint = Zone("WheelPoint", boat.transform, new Vector3(0, 1, -3), new Vector3(2, 2, 2)).AddComponent<WheelInteractionPoint>();
        Set(wheelPoint, ("standPoint", Part("WheelStand", boat.transform, new Vector3(0, 0, -3.6f))), ("boatController", controller));
        // The name carries the prompt text, and Status finds this object by its "WheelPrompt"
        // prefix, so a rename must keep that prefix. It starts hidden.
        var prompt = new GameObject("WheelPrompt (Press E to steer)");
        prompt.transform.SetParent(wheelPoint.transform, false);
        prompt.SetActive(false);
        Set(wheelPoint.gameObject.AddComponent<WheelInteractionUI>(), ("wheel", wheelPoint), ("promptUI", prompt));

        // side is -1 for port and +1 for starboard. It mirrors the x offset (±1.8 m) and the yaw
        // (±90°), so each cannon's local +z, the way the muzzle points, faces outboard.
        foreach (var (name, side) in new[] { ("Cannon_Port", -1f), ("Cannon_Starboard", 1f) })
        {
            var cannon = Part(name, boat.transform, new Vector3(1.8f * side, 0.8f, 1));
            cannon.localRotation = Quaternion.Euler(0, 90 * side, 0);
            var pivot = Part("BarrelPivot", cannon, Vector3.zero);
            var line = cannon.gameObject.AddComponent<LineRenderer>();
            var gun = cannon.gameObject.AddComponent<CannonController>();
            Set(gun, ("barrelPivot", pivot), ("muzzlePoint", Part("Muzzle", pivot, new Vector3(0, 0, 1.5f))), ("trajectoryLine", line), ("cannonballPrefab", cannonball));
            // The camera sits 2 m behind and 1 m above the cannon. Priority 30 is the highest of
            // the four cameras, so when enabled it takes over from the steering (20) and player
            // (10) cameras.
            var camera = Part("CannonCamera", cannon, new Vector3(0, 1, -2)).gameObject.AddComponent<CinemachineCamera>();
            camera.Priority = 30;
            camera.gameObject.SetActive(false);
            // The interaction trigger sits 0.6 m behind the cannon's centre, and the stand point
            // is a little further back and lower.
            var point = Zone("CannonPoint", cannon, new Vector3(0, 0, -0.6f), new Vector3(1.5f, 2, 1)).AddComponent<CannonInteractionPoint>();
            Set(point, ("standPoint", Part("CannonStand", cannon, new Vector3(0, -0.8f, -0.8f))), ("cannonController", gun));
        }

        var steeringCamera = Part("SteeringCamera", boat.transform, new Vector3(0, 6, -14)).gameObject.AddComponent<CinemachineCamera>();
        steeringCamera.Priority = 20;
        // includeInactive is true because the boat, and so the CameraTarget, is still inactive
        // here. Without it the lookup returns null and this line throws.
        steeringCamera.Follow = steeringCamera.LookAt = boat.GetComponentInChildren<BoatCameraTarget>(true).transform;
        steeringCamera.gameObject.SetActive(false);
        // Activating the boat now lets its components start with all fields already set.
        boat.SetActive(true);

        var player = new GameObject("Player");
        // The player starts 12 m behind the boat along z, off the boat and unparented.
        player.transform.position = new Vector3(0, 0, -12);
        player.AddComponent<CinemachineInputAxisController>();
        var walk = player.AddComponent<SimplePlayerControllerBase>();
        var aim = player.AddComponent<SimplePlayerAimController>();
        var character = player.AddComponent<CharacterController>();
        var wheel = player.AddComponent<PlayerWheelInteraction>();
        Set(wheel, ("playerController", walk), ("aimController", aim), ("characterController", character), ("steeringCamera", steeringCamera));
        // The cannon interaction gets the wheel interaction too, as well as the shared controllers
        // and character controller.
        Set(player.AddComponent<PlayerCannonInteraction>(), ("playerController", walk), ("aimController", aim), ("characterController", character), ("wheelInteraction", wheel));

        // Lowest-priority camera, live while the steering and cannon cameras stay inactive.
        var playerCamera = Part("PlayerCamera", player.transform, new Vector3(0.5f, 1.8f, -3)).gameObject.AddComponent<CinemachineCamera>();
        playerCamera.Priority = 10;
        playerCamera.Follow = player.transform;
        playerCamera.gameObject.AddComponent<CinemachineThirdPersonAim>();
        // The brain drives this real Camera from whichever CinemachineCamera is live.
        new GameObject("Main Camera", typeof(Camera)).AddComponent<CinemachineBrain>();
        // Set matches names exactly, so the capitalised field name must match the declared field.
        Set(new GameObject("AimTarget").AddComponent<AimTargetManager>(), ("ReticleCanvas", new GameObject("Reticle").AddComponent<Canvas>()));

        new GameObject("DamageTest").AddComponent<DamageTestController>();
    }

    /// <summary>One line on what the player would see: boat, player, wheel prompt, cannons, balls, live camera.</summary>
    public static string Status()
    {
        // First throws when nothing is found, so Status works only after Build has made the boat
        // scene.
        var boat = UnityEngine.Object.FindObjectsByType<BoatController>(FindObjectsSortMode.None).First();
        var player = UnityEngine.Object.FindObjectsByType<PlayerWheelInteraction>(FindObjectsSortMode.None).First();
        // includeInactive is needed here because the prompt is usually hidden.
        var prompt = boat.GetComponentsInChildren<Transform>(true).First(t => t.name.StartsWith("WheelPrompt"));
        // Only active cannons are listed. ReloadProgress is a fraction, so 0.5 prints as 50
        // percent.
        var cannons = boat.GetComponentsInChildren<CannonController>().Select(c => $"{c.name} {(c.IsReady ? "ready" : $"reloading {c.ReloadProgress:P0}")}");
        var balls = UnityEngine.Object.FindObjectsByType<Cannonball>(FindObjectsSortMode.None).Select(b => V(b.transform.position));
        var brain = UnityEngine.Object.FindObjectsByType<CinemachineBrain>(FindObjectsSortMode.None).First();
        // A player with no parent is reported on "the quay".
        return $"boat at {V(boat.transform.position)} heading {boat.transform.eulerAngles.y:F0}° speed {boat.CurrentSpeed:F1} m/s{(boat.IsBoosting ? " BOOST" : "")}"
            + $" | player at {V(player.transform.position)} on {player.transform.parent?.name ?? "the quay"}{(player.IsSteering ? ", steering" : "")}"
            + $"{(player.GetComponent<PlayerCannonInteraction>().IsOperatingCannon ? ", at a cannon" : "")} | prompt {(prompt.gameObject.activeSelf ? "shown" : "hidden")}"
            + $" | {string.Join(", ", cannons)} | balls in flight: {(balls.Any() ? string.Join(" ", balls) : "none")}"
            + $" | camera {(brain.ActiveVirtualCamera as CinemachineCamera)?.name}";
    }

    static string V(Vector3 v) => $"({v.x:F1}, {v.y:F1}, {v.z:F1})";

    /// <summary>
    /// A placeholder with mesh components but an empty mesh named after it. SetParent with false
    /// makes the position local to the parent.
    /// </summary>
    static Transform Part(string name, Transform parent, Vector3 at)
    {
        var part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        part.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        part.transform.SetParent(parent, false);
        part.transform.localPosition = at;
        return part.transform;
    }

    /// <summary>
    /// An invisible trigger box of the given size, placed in the parent's local space.
    /// </summary>
    static GameObject Zone(string name, Transform parent, Vector3 at, Vector3 size)
    {
        var zone = new GameObject(name);
        zone.transform.SetParent(parent, false);
        zone.transform.localPosition = at;
        var trigger = zone.AddComponent<BoxCollider>();
        trigger.size = size;
        trigger.isTrigger = true;
        return zone;
    }

    /// <summary>Sets serialized fields by name, as the inspector does.</summary>
    static void Set(Component part, params (string field, object value)[] fields)
    {
        // The lookup uses the component's runtime type, and private fields declared on a base
        // class are not found. An unknown name throws ArgumentException naming the type and field,
        // and SetValue also throws if the value's type does not fit.
        foreach (var (field, value) in fields)
            (part.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new ArgumentException(part.GetType().Name + " has no field " + field)).SetValue(part, value);
    }
}
