// Builds in code what the engine's scene would hold, setting serialized fields as the inspector
// would. Art the scene would reference is a blank placeholder: a named shader, an empty clip, a
// box-shaped prop, and for crew a bare humanoid rig of empty bones.
using System;
using System.Linq;
using System.Reflection;
using Regatta;
using UnityEngine;

public static class Scenes
{
    /// <summary>The race game: one GameObject with RegattaGame, Scenery, Fleet and DeckArt.</summary>
    public static RegattaGame Regatta()
    {
        var root = new GameObject("Regatta");
        root.SetActive(false);
        var parts = new Component[] { root.AddComponent<Scenery>(), root.AddComponent<Fleet>(), root.AddComponent<DeckArt>(), root.AddComponent<RegattaGame>() };
        foreach (var part in parts) Fill(part);
        root.SetActive(true);
        return root.GetComponent<RegattaGame>();
    }

    /// <summary>Gives every empty serialized reference of a component a blank placeholder.</summary>
    public static void Fill(Component part)
    {
        for (Type t = part.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField)) || f.GetValue(part) != null) continue;
                if (f.FieldType == typeof(Shader)) f.SetValue(part, Shader.Find(f.Name));
                else if (f.FieldType == typeof(AnimationClip)) f.SetValue(part, new AnimationClip { name = f.Name });
                else if (f.FieldType == typeof(GameObject)) f.SetValue(part, Prop(f.Name));
                else if (f.FieldType == typeof(GameObject[])) f.SetValue(part, new[] { Rig(f.Name + " 1"), Rig(f.Name + " 2") });
            }
    }

    static GameObject Prop(string name)
    {
        var prop = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
        prop.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        if (name == "ornament")
        {
            // The deck gun: the code turns the barrel found under the prop by name.
            Prop("SM_Prop_Cannon_01_Barrel").transform.SetParent(prop.transform, false);
        }
        prop.transform.position = new Vector3(0, -1000, 0);
        return prop;
    }

    /// <summary>An empty humanoid skeleton: each bone a transform named after it, child of its parent bone.</summary>
    static GameObject Rig(string name)
    {
        var rig = new GameObject(name, typeof(Animator));
        rig.transform.position = new Vector3(0, -1000, 0);
        (HumanBodyBones bone, HumanBodyBones parent, Vector3 at)[] bones =
        {
            (HumanBodyBones.Hips, HumanBodyBones.Hips, new Vector3(0, 0.95f, 0)),
            (HumanBodyBones.Spine, HumanBodyBones.Hips, new Vector3(0, 0.12f, 0)),
            (HumanBodyBones.Chest, HumanBodyBones.Spine, new Vector3(0, 0.15f, 0)),
            (HumanBodyBones.Neck, HumanBodyBones.Chest, new Vector3(0, 0.2f, 0)),
            (HumanBodyBones.Head, HumanBodyBones.Neck, new Vector3(0, 0.1f, 0)),
            (HumanBodyBones.LeftUpperArm, HumanBodyBones.Chest, new Vector3(-0.18f, 0.16f, 0)),
            (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, new Vector3(-0.27f, 0, 0)),
            (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, new Vector3(-0.25f, 0, 0)),
            (HumanBodyBones.RightUpperArm, HumanBodyBones.Chest, new Vector3(0.18f, 0.16f, 0)),
            (HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, new Vector3(0.27f, 0, 0)),
            (HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, new Vector3(0.25f, 0, 0)),
            (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, new Vector3(-0.1f, -0.05f, 0)),
            (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, new Vector3(0, -0.42f, 0)),
            (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, new Vector3(0, -0.4f, 0)),
            (HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, new Vector3(0.1f, -0.05f, 0)),
            (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, new Vector3(0, -0.42f, 0)),
            (HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, new Vector3(0, -0.4f, 0)),
        };
        foreach (var (bone, parent, at) in bones)
        {
            var joint = new GameObject(bone.ToString()).transform;
            joint.SetParent(bone == parent ? rig.transform : rig.GetComponentsInChildren<Transform>().First(t => t.name == parent.ToString()), false);
            joint.localPosition = at;
        }
        return rig;
    }
}
