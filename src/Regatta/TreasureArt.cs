/*
 * Builds vertex-coloured meshes procedurally and poses per-racer copies of them each frame from
 * race state. Build must run first: it creates the shared materials and meshes, registers them for
 * Dispose, and then builds four identical transform sets under one root. Draw takes racer index i
 * from race.Ships, Bombs, Waves and Pools and from poses[i]. It switches each part on or off from
 * its timer, sets its position, rotation and scale from that timer and the time value, and writes
 * the time into the eddy material. The nested Form builder collects quads into vertex, colour and
 * index lists, and every mesh here is made from one Form.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Regatta
{
    // The bespoke models and materials for the sea legends.  Colours are sRGB swatches,
    // converted to linear when they are written to a mesh.
    internal sealed class TreasureArt
    {
        /// <summary>
        /// Cached property id; Draw writes the frame time through it to the eddy material only.
        /// </summary>
        private static readonly int Clock=Shader.PropertyToID("_Clock");
        private static readonly Color Blue=Ink(0x235889), Frost=Ink(0xc4faff), Deep=Ink(0x142342), Ruby=Ink(0xef393d), Gold=Ink(0xffbd28), Teal=Ink(0x00c9ac), Plum=Ink(0x8c2bb0), Mauve=Ink(0xf370be);
        /// <summary>
        /// Shifts each byte of 0xRRGGBB into place, and the byte cast keeps only the low 8 bits.
        /// For example, 0x123456 gives red 0x12, green 0x34 and blue 0x56, with alpha fixed at 255.
        /// </summary>
        private static Color Ink(int rgb) { return new Color32((byte)(rgb>>16),(byte)(rgb>>8),(byte)rgb,255); }

        /// <summary>
        /// Every mesh and material that Build creates passes through Own and lands here, so Dispose
        /// can destroy them. GameObjects are not listed here because they live under root.
        /// </summary>
        private readonly List<Object> assets=new List<Object>();
        /// <summary>
        /// One transform set per racer. Draw uses the same index into race.Ships, Bombs, Waves,
        /// Pools and poses, so each of those needs at least four entries.
        /// </summary>
        private readonly School[] schools=new School[4];
        private Transform root;
        private Material pigment;
        private Material spectre;
        private Material current;
        /// <summary>
        /// Parts parented to Waterline follow the hull's pose. Whirlpool, Mine, Crest and Macaw
        /// hang directly off root and are placed in world space, so they stay where their effect is
        /// rather than moving with the boat.
        /// </summary>
        private sealed class School
        {
            public Transform Waterline, Whirlpool, Anchor, Macaw, Mine, Fuse, Crest, Dial, Target;
            public readonly Transform[] Skippers=new Transform[2];
            /// <summary>
            /// Tips[k] is a child of Arms[k], Tails[k] is a child of Fish[k], and the Wings are
            /// children of Macaw. Foam[k] is a sibling of Fish[k], so it can stay near the surface
            /// while the fish dips.
            /// </summary>
            public readonly Transform[] Arms=new Transform[4], Tips=new Transform[4], Fish=new Transform[3], Tails=new Transform[3], Foam=new Transform[3], Wings=new Transform[2];
        }

        /// <summary>
        /// Each mesh is built once and shared by all four sets through sharedMesh. Parts without an
        /// explicit material get pigment; the whirlpool gets current and the anchor gets spectre.
        /// </summary>
        public void Build(Transform parent)
        {
            root=Group(parent,"Sea legends");
            pigment=Own(new Material(Shader.Find("Regatta/Signal Colours")));
            current=Own(new Material(Shader.Find("Regatta/Eddies")));
            // The copy takes current's shader and properties at this moment, and _Spectre is set
            // only on the copy, so the whirlpool material is left unchanged.
            spectre=Own(new Material(current));
            spectre.SetFloat("_Spectre",1);
            Mesh grid=Own(Grid()),anchor=Own(Anchor()),shark=Own(Shark(false)),tail=Own(Shark(true)),wake=Own(Wake()),arm=Own(Tentacle(false)),tip=Own(Tentacle(true));
            Mesh macaw=Own(Macaw()),wing=Own(Wing()),mine=Own(PowderKeg()),fuse=Own(Spark()),crest=Own(Breaker()),dial=Own(Compass()),fish=Own(FlyingFish()),ring=Own(Ring(Ruby,Gold));
            for(int i=0;i<schools.Length;i++)
            {
                School s=schools[i]=new School();
                s.Waterline=Group(root,"Waterline");
                s.Whirlpool=Part(root,grid,current);
                s.Mine=Part(root,mine);
                s.Fuse=Part(s.Mine,fuse);
                s.Crest=Part(root,crest);
                s.Dial=Part(s.Waterline,dial);
                s.Target=Part(s.Waterline,ring);
                for(int k=0;k<2;k++)s.Skippers[k]=Part(s.Waterline,fish);
                s.Anchor=Part(s.Waterline,anchor,spectre);
                for(int k=0;k<s.Arms.Length;k++)
                {
                    s.Arms[k]=Part(s.Waterline,arm);
                    s.Tips[k]=Part(s.Arms[k],tip);
                    // The arm path ends at (0,4.2,0), so this offset starts the curl exactly at
                    // the arm's end.
                    s.Tips[k].localPosition=new Vector3(0,4.2f,0);
                }
                for(int k=0;k<s.Fish.Length;k++)
                {
                    s.Fish[k]=Part(s.Waterline,shark);
                    s.Fish[k].localScale=Vector3.one*1.25f;
                    s.Foam[k]=Part(s.Waterline,wake);
                    s.Tails[k]=Part(s.Fish[k],tail);
                    // The tail is a child of the scaled shark, so this offset is in shark space.
                    // It sits near the back of the body, which starts at z=-0.84.
                    s.Tails[k].localPosition=Vector3.back*0.78f;
                }
                s.Macaw=Part(root,macaw);
                for(int k=0;k<s.Wings.Length;k++)
                {
                    // The wing mesh extends toward +x. For k=0 the x scale of -1 mirrors it to the
                    // left and the position offset moves it to the left shoulder.
                    int side=k==0?-1:1;
                    s.Wings[k]=Part(s.Macaw,wing);
                    s.Wings[k].localScale=new Vector3(side,1,1);
                    s.Wings[k].localPosition=new Vector3(0.17f*side,0.12f,0.02f);
                }
            }
        }

        /// <summary>
        /// Maps a 2D point (X,Y) onto the ground plane as (X,0,Y).
        /// </summary>
        private static Vector3 At(System.Numerics.Vector2 p) { return new Vector3(p.X,0,p.Y); }
        /// <summary>
        /// Calls SetActive only on a change and returns the requested state, so callers use it as
        /// an if-condition and skip posing hidden parts.
        /// </summary>
        private static bool Show(Transform part,bool visible) { if(part.gameObject.activeSelf!=visible)part.gameObject.SetActive(visible); return visible; }

        public void Draw(Race race,MotionPose[] poses,float time)
        {
            current.SetFloat(Clock,time);
            for(int index=0;index<schools.Length;index++)
            {
                School s=schools[index];
                Ship ship=race.Ships[index];
                MotionPose pose=poses[index];
                // Heading is in radians and Euler wants degrees.
                s.Waterline.SetPositionAndRotation(At(pose.Hull),Quaternion.Euler(0,pose.Heading*Mathf.Rad2Deg,0));

                // While the ship is sunk, the anchor is hidden, and Kraken and Sharks receive 0,
                // which hides their parts.
                bool afloat=ship.Sunk<=0;
                if(Show(s.Target,ship.Warning>0))
                {
                    s.Target.localPosition=Vector3.up*0.38f;
                    // The ring mesh has radius 1, so Warning=0.5 gives a scale of 6.5+2.5=9, a
                    // ring nine units around the hull, turning at 100 degrees per second.
                    s.Target.localScale=Vector3.one*(6.5f+ship.Warning*5);
                    s.Target.localRotation=Quaternion.Euler(0,time*100,0);
                }
                if(Show(s.Dial,ship.Compass>0))
                {
                    // Hovers 6.7 units behind the hull, bobbing by ±0.35 around a height of 3,
                    // tilted back 46 degrees and spinning about its face.
                    s.Dial.localPosition=new Vector3(0,3+0.35f*Mathf.Cos(time*4),-6.7f);
                    s.Dial.localRotation=Quaternion.Euler(-46,0,time*-275);
                    // SmoothStep clamps its input, so the dial is full size while Compass≥0.25 and
                    // shrinks to nothing over the last quarter unit. For example, Compass=0.125
                    // gives an input of 0.5 and a scale of 0.5.
                    s.Dial.localScale=Vector3.one*Mathf.SmoothStep(0,1,ship.Compass*4);
                }
                for(int i=0;i<2;i++)
                {
                    Transform fish=s.Skippers[i];
                    if(Show(fish,ship.Flight>0))
                    {
                        // Phase runs from 0 to 1 as Flight falls from 1.55 to 0. At Flight=0.775,
                        // phase is 0.5: the fish are at z=0, x=±5.7 and level pitch.
                        float phase=1-ship.Flight/1.55f;
                        int side=i==0?1:-1;
                        // Fish 0 flies on the right and fish 1 on the left, travelling from z=-5
                        // to z=+5 at the ship's Altitude. The bob is offset by i so the two fish
                        // are out of step.
                        fish.localPosition=new Vector3(side*(4.7f+Mathf.Sin(phase*Mathf.PI)),ship.Altitude+0.42f*Mathf.Sin(time*11+i),-5+phase*10);
                        fish.localRotation=Quaternion.Euler(92*(phase-0.5f),side*12,side*19*Mathf.Sin(time*12));
                    }
                }

                Bomb bomb=race.Bombs[index];
                if(Show(s.Mine,bomb.Life>0))
                {
                    // Placed in world space at the bomb's point, bobbing ±0.2 around 0.74 above
                    // the water.
                    s.Mine.position=At(bomb.P)+Vector3.up*(0.74f+0.2f*Mathf.Sin(time*4));
                    s.Mine.rotation=Quaternion.Euler(9*Mathf.Cos(time*3),time*28,7*Mathf.Sin(time*4));
                    // This matches the end of the fuse taper in PowderKeg, so the spark sits on
                    // the fuse tip.
                    s.Fuse.localPosition=new Vector3(0.3f,1.85f,0);
                    // When armed, the spark pulses between 0.55 and 1.25; otherwise it stays at a
                    // steady 0.24.
                    s.Fuse.localScale=Vector3.one*(bomb.Armed?0.9f+0.35f*Mathf.Sin(time*18):0.24f);
                    s.Fuse.localRotation=Quaternion.Euler(time*145,time*100,0);
                }
                Wave wave=race.Waves[index];
                if(Show(s.Crest,wave.Life>0))
                {
                    s.Crest.SetPositionAndRotation(At(wave.P),Quaternion.Euler(0,wave.Yaw*Mathf.Rad2Deg,0));
                    // Min(Life,3-Life)*5 ramps in over the first 0.2 of a 3-unit life and out over
                    // the last 0.2. For example, Life=2.9 gives 0.5 and a rise of 0.5. At rise 0
                    // the crest is squashed to 5% height rather than zero.
                    float rise=Mathf.SmoothStep(0,1,Mathf.Min(wave.Life,3-wave.Life)*5);
                    s.Crest.localScale=new Vector3(1,0.05f+rise*(1+0.09f*Mathf.Sin(time*11)),1+0.16f*Mathf.Cos(time*7));
                }

                if(Show(s.Anchor,afloat&&ship.Anchor>0))
                {
                    // Emerge is 0 while Anchor≥2 and 1 once Anchor≤1.67, dropping the anchor from
                    // 8.5 to 2.5. The last term sinks it by up to 5 as Anchor nears 0. For
                    // example, Anchor=0.1 gives SmoothStep(0.3)=0.216, a drop of 3.92 and a height
                    // of about -1.4.
                    float emerge=Mathf.SmoothStep(0,1,(2-ship.Anchor)*3);
                    float rise=2.5f+6*(1-emerge)+0.16f*Mathf.Sin(time*5)-5*(1-Mathf.SmoothStep(0,1,ship.Anchor*3));
                    s.Anchor.localPosition=new Vector3(0,rise,-7.75f);
                    s.Anchor.localRotation=Quaternion.Euler(0,22*Mathf.Sin(time*2),9*Mathf.Sin(time*4));
                }
                Kraken(s,afloat?ship.Kraken:0,time);

                Sharks(s,afloat?ship.Sharks:0,time);

                // Shown only when the last power used is Parrot, its flash timer is running and
                // the target index names a valid set. The bird flies from the target's hull to
                // this ship's hull.
                if(Show(s.Macaw,ship.Used==Power.Parrot&&ship.UseFlash>0&&ship.Target>=0&&ship.Target<schools.Length))Flight(s,At(poses[ship.Target].Hull),At(pose.Hull),ship.UseFlash);
                Pool pool=race.Pools[index];
                if(Show(s.Whirlpool,pool.Life>0))
                {
                    s.Whirlpool.position=At(pool.P);
                    // Reaches full scale 12 once Life≥0.5. The 0.01 floor keeps the scale from
                    // collapsing to zero.
                    s.Whirlpool.localScale=Vector3.one*(Race.PoolRadius*Mathf.Max(0.01f,Mathf.SmoothStep(0,1,pool.Life*2)));
                }
            }
        }

        /// <summary>
        /// The formula treats 3-remaining as elapsed time. Arms rise over about 0.16 of it and sink
        /// over the last 0.29, and each later arm is delayed by i*0.086. At remaining=2.9, arm 0
        /// gets an input of 0.63 and arm 3 gets 0.372. A full rise lifts the arms from y=-6.8 to
        /// -0.75.
        /// </summary>
        private static void Kraken(School s,float remaining,float t)
        {
            for(int i=0;i<s.Arms.Length;i++)
            {
                Transform arm=s.Arms[i];
                if(!Show(arm,remaining>0))continue;
                // Even arms go on the left and odd on the right; arms 0 and 1 sit behind the hull
                // at z=-3.6 and arms 2 and 3 ahead at 2.95.
                float side=i%2==0?-1:1,phase=i*2.1f+t*3.2f,rise=Mathf.SmoothStep(0,1,Mathf.Min((3-remaining)*6.3f-i*0.086f,remaining*3.5f)),surge=i<2?-3.6f:2.95f;
                arm.localPosition=new Vector3(side*4.17f,-6.8f+6.05f*rise+0.2f*Mathf.Sin(phase),surge);
                // The x scale of -side*1.14 mirrors the right-hand arms, so both sides curl the
                // same way relative to the boat.
                arm.localScale=new Vector3(-side*1.14f,i<2?1.22f:1.03f,1);
                arm.localRotation=Quaternion.Euler(6*Mathf.Sin(phase),side*8,-side*(4+4*Mathf.Cos(phase)));
                // Curls deepen by 13 degrees as the arm rises.
                s.Tips[i].localRotation=Quaternion.Euler(8*Mathf.Cos(phase),0,15*Mathf.Sin(phase)-13*rise);
            }
        }

        /// <summary>
        /// Three sharks circle an ellipse 5.35 wide and 9.35 long, 2π/3 apart, at 2.75 radians per
        /// unit of elapsed time. The value forward is the derivative of position with respect to
        /// heading, so LookRotation points each shark along its path.
        /// </summary>
        private static void Sharks(School s,float remaining,float t)
        {
            for(int i=0;i<s.Fish.Length;i++)
            {
                Transform fish=s.Fish[i];
                // Foam visibility is set before the continue, so it hides with the fish.
                Show(s.Foam[i],remaining>0);
                if(!Show(fish,remaining>0))continue;
                // The term next=heading*2+i+0.5 gives two dips per lap, with arc moving the fish
                // ±0.48 vertically. The rise term pulls the whole fish 2.5 units down at the start
                // and end.
                float heading=(3-remaining)*2.75f+i*2*Mathf.PI/3+0.79f,rise=Mathf.SmoothStep(0,1,Mathf.Min((3-remaining)*6.6f,remaining*3.4f)),next=heading*2+i+0.5f,arc=Mathf.Sin(next);
                Vector3 from=new Vector3(5.35f*Mathf.Sin(heading),0,9.35f*Mathf.Cos(heading)),forward=new Vector3(5.35f*Mathf.Cos(heading),0,-9.35f*Mathf.Sin(heading));
                fish.localPosition=from+Vector3.up*(-0.12f+0.48f*arc+(rise-1)*2.5f);
                fish.localRotation=Quaternion.LookRotation(forward+Vector3.up*(1.35f*Mathf.Cos(next)))*Quaternion.Euler(0,0,-12+8*arc);
                s.Tails[i].localRotation=Quaternion.Euler(0,31*Mathf.Sin(t*15+i),0);
                Transform foam=s.Foam[i];
                foam.localPosition=from+Vector3.up*(0.14f+0.046f*Mathf.Sin(t*16+i));
                foam.localRotation=Quaternion.LookRotation(forward);
                // Scaling by rise shrinks the foam to nothing while the sharks are submerged.
                foam.localScale=new Vector3(0.87f+0.22f*arc,1,0.97f+0.12f*Mathf.Cos(t*13+i))*rise;
            }
        }

        /// <summary>
        /// The flight runs as remaining goes from 1 to 0; above 1 the bird holds at from. The arc
        /// peaks mid-flight at 2.4 units to the side and 6.85 units up. The scale grows over the
        /// first ninth of the flight, shrinks over the last ninth, and never falls below 0.02.
        /// </summary>
        private static void Flight(School s,Vector3 from,Vector3 to,float remaining)
        {
            float life=Mathf.Clamp01(1-remaining);
            Vector3 path=to-from;
            // When the two hulls nearly coincide, the path is too short to normalise, so a fixed
            // forward is used and side stays defined.
            Vector3 forward=path.sqrMagnitude>0.001f?path.normalized:Vector3.forward;
            Vector3 side=Vector3.Cross(Vector3.up,forward);
            float arc=Mathf.Sin(life*Mathf.PI);
            Vector3 height=side*(arc*2.4f)+Vector3.up*(3.65f+3.2f*arc);
            // Cos(life*π) tips the nose up and to the side at the start, levels it mid-flight and
            // tips it down at the end.
            s.Macaw.SetPositionAndRotation(Vector3.Lerp(from,to,life)+height,Quaternion.LookRotation(forward+(side*0.35f+Vector3.up*0.52f)*Mathf.Cos(life*Mathf.PI)));
            s.Macaw.localScale=Vector3.one*Mathf.Max(0.02f,1.34f*Mathf.SmoothStep(0,1,Mathf.Min(life,1-life)*9));
            // Eleven half-cycles per flight give 5.5 flaps of ±45 degrees around a 9-degree bias.
            // The opposite signs mirror the two wings.
            float sweep=45*Mathf.Sin(life*Mathf.PI*11)+9;
            s.Wings[0].localRotation=Quaternion.Euler(0,0,-sweep);
            s.Wings[1].localRotation=Quaternion.Euler(0,0,sweep);
        }

        /// <summary>
        /// Uses sharedMesh, so all sets draw the same mesh asset. The material test uses Unity's
        /// object truth check, so a null or destroyed material falls back to pigment.
        /// </summary>
        private Transform Part(Transform parent,Mesh mesh,Material material=null)
        {
            Transform t=Group(parent,mesh.name);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;
            MeshRenderer r=t.gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterial=material?material:pigment;
            r.shadowCastingMode=ShadowCastingMode.Off;
            return t;
        }

        private static Transform Group(Transform parent,string label)
        {
            Transform t=new GameObject(label).transform;
            // Passing false keeps the new object's local transform at identity under its parent
            // rather than preserving a world position.
            t.SetParent(parent,false);
            return t;
        }

        /// <summary>
        /// Returns its argument so assets can be registered inline where they are created.
        /// </summary>
        private T Own<T>(T asset) where T:Object { assets.Add(asset);return asset; }

        public void Dispose()
        {
            // Destroying the root removes every part, but meshes and materials are not destroyed
            // with GameObjects, so the owned list is destroyed separately. Clearing it means a
            // second Dispose destroys nothing twice.
            if(root)Object.Destroy(root.gameObject);
            foreach(Object asset in assets)Object.Destroy(asset);
            assets.Clear();
        }

        /// <summary>
        /// Builds 24 flat arc segments 15 degrees apart, each spanning 0.18 radians between radius
        /// 0.96 and 1, which leaves gaps between them. Every third segment, eight in all, gets an
        /// inward fin running from 1.05 to 0.84.
        /// </summary>
        public static Mesh Ring(Color baseColor,Color highlight)
        {
            Vector3 Point(float heading,float radius) { return new Vector3(radius*Mathf.Sin(heading),0,radius*Mathf.Cos(heading)); }
            Form form=new Form();
            for(int i=0;i<24;i++)
            {
                float heading=i*Mathf.PI/12;
                form.Quad(Point(heading,1),Point(heading+0.18f,1),Point(heading+0.18f,0.96f),Point(heading,0.96f),baseColor);
                if(i%3==0)form.Fin(Point(heading,1.05f),Point(heading+0.18f,1.05f),Point(heading+0.09f,0.84f),highlight);
            }
            return form.Mesh("Tide marks");
        }

        /// <summary>
        /// The disc lies in the XY plane with its face toward -Z; the layers are stacked along Z.
        /// </summary>
        private static Mesh Compass()
        {
            Form form=new Form();
            form.Taper(new Vector3(0,0,-0.11f),new Vector3(0,0,0.14f),1.36f,1.36f,Deep);
            form.Taper(new Vector3(0,0,-0.15f),new Vector3(0,0,-0.12f),1.25f,1.32f,Gold);
            form.Taper(new Vector3(0,0,-0.17f),new Vector3(0,0,0.17f),1.16f,1.16f,Deep);
            for(int i=0;i<16;i++)
            {
                float a=i*Mathf.PI/8;
                Vector3 P(float r) { return new Vector3(r*Mathf.Sin(a),r*Mathf.Cos(a),-0.19f); }
                // This makes 16 ticks; every fourth one starts further in at 0.79, giving four
                // long marks.
                form.Taper(P(i%4==0?0.79f:0.96f),P(1.09f),0.03f,0.045f,Frost);
                if(i%2==0)
                {
                    // The nudge is perpendicular to the spoke direction (sin a, cos a), so each of
                    // the eight star points is split into two fins of different colour.
                    Vector3 nudge=new Vector3(Mathf.Cos(a),-Mathf.Sin(a),0)*0.11f;
                    form.Fin(P(0.15f),P(0.64f),P(0.29f)+nudge,Blue);
                    form.Fin(P(0.15f),P(0.64f),P(0.29f)-nudge,Teal);
                }
            }
            // The needle is two fins pointing up and down, placed in front of the star with the
            // cap ovals in front of it.
            form.Fin(new Vector3(-0.27f,0,-0.25f),new Vector3(0,1.06f,-0.25f),new Vector3(0.27f,0,-0.25f),Ruby);
            form.Fin(new Vector3(-0.27f,0,-0.25f),new Vector3(0,-1.06f,-0.25f),new Vector3(0.27f,0,-0.25f),Frost);
            form.Oval(new Vector3(0,0,-0.35f),Vector3.one*0.22f,Gold);
            form.Oval(new Vector3(0,0,-0.5f),Vector3.one*0.12f,Deep);
            return form.Mesh("Spinning compass");
        }

        /// <summary>
        /// The body is swept along z from -1.6 to 1.3. Each side adds a tail lobe above or below,
        /// four shrinking wing fins, an eye and a wing spar.
        /// </summary>
        private static Mesh FlyingFish()
        {
            Form form=new Form();
            form.Sweep(new[]{new Vector3(0,0,-1.6f),new Vector3(0,0,-1),new Vector3(0,0,0.4f),new Vector3(0,0,1.3f)},new[]{0.06f,0.23f,0.58f,0.17f},Vector3.up,Teal,Frost);
            for(int side=-1;side<=1;side+=2)
            {
                form.Fin(new Vector3(0,0,-1.19f),new Vector3(0,0.69f*side,-2),new Vector3(0,0,-1.68f),Gold);
                for(int i=0;i<4;i++)form.Fin(new Vector3(0,0,0.52f-i*0.34f),new Vector3(side*(2.05f-i*0.23f),0.53f,-0.2f-i*0.38f),new Vector3(0,0,-0.53f-i*0.34f),i%2==0?Gold:Frost);
                form.Oval(new Vector3(0.43f*side,0.17f,0.69f),Vector3.one*0.15f,Deep);
                form.Oval(new Vector3(0.54f*side,0.22f,0.73f),Vector3.one*0.063f,Frost);
                form.Taper(new Vector3(0,0.16f,0.6f),new Vector3(side*2.05f,0.55f,-0.2f),0.085f,0.036f,Deep);
            }
            return form.Mesh("Flying fish");
        }

        /// <summary>
        /// The keg is a cylinder 2 tall with radius 1, with three slightly wider bands. Its fuse
        /// runs from the top centre to (0.3,1.85,0), the point Draw uses for the spark.
        /// </summary>
        private static Mesh PowderKeg()
        {
            Form form=new Form();
            form.Taper(new Vector3(0,-1,0),new Vector3(0,1,0),1,1,Ruby);
            foreach(float band in new[]{-0.84f,0,0.84f})form.Taper(new Vector3(0,band-0.11f,0),new Vector3(0,band+0.11f,0),1.04f,1.04f,Deep);
            for(int side=0;side<4;side++)
            {
                Quaternion turn=Quaternion.Euler(0,45+side*90,0);
                Vector3 P(float x,float y) { return turn*new Vector3(x,y,1.01f); }
                // The two bars go corner to corner in opposite directions, forming an X on each of
                // the four faces at 45 degrees plus 90*side.
                for(int s=-1;s<=1;s+=2)form.Taper(P(-0.34f,0.44f*s),P(0.34f,-0.44f*s),0.105f,0.105f,Frost);
            }
            form.Taper(Vector3.up,new Vector3(0.3f,1.85f,0),0.14f,0.08f,Gold);
            return form.Mesh("Danger barrel");
        }

        /// <summary>
        /// A small ball with six spikes along ±x, ±y and ±z, each tapering from 0.19 to 0.01.
        /// </summary>
        private static Mesh Spark()
        {
            Form form=new Form();
            form.Oval(Vector3.zero,Vector3.one*0.24f,Frost);
            foreach(Vector3 axis in new[]{Vector3.right,Vector3.up,Vector3.forward})
            {
                form.Taper(Vector3.zero,axis*0.68f,0.19f,0.01f,Gold);
                form.Taper(Vector3.zero,-axis*0.68f,0.19f,0.01f,Gold);
            }
            return form.Mesh("Fuse star");
        }

        /// <summary>
        /// Sixty-four columns from -32 to 31 are laid along x, each as a set of stacked strips that
        /// trace the wave's cross-section. Foam blobs run along the crest, and every second column
        /// gets an extra droplet.
        /// </summary>
        private static Mesh Breaker()
        {
            const int columns=64;
            Vector3 P(int column,float y,float z)
            {
                // The angle is used directly as the x coordinate, so columns are 17/32 units apart
                // and the wave spans x from -17 to 17.
                float angle=column*17f/32;
                // Height shrinks toward the ends: at column 32 the factor is 1-0.55=0.45, at
                // column 16 it is 1-0.55/16≈0.966. A small sine and cosine wobble is layered on
                // top.
                float scale=(1-0.55f*Mathf.Pow(Mathf.Abs(column/32f),4))*(1+0.09f*Mathf.Sin(angle*2)+0.06f*Mathf.Cos(angle*3));
                return new Vector3(angle,y*scale,z+0.32f*Mathf.Sin(angle*0.9f));
            }
            Form form=new Form();
            for(int i=-columns/2;i<columns/2;i++)
            {
                void Strip(float y,float z,float above,float front,Color g)
                {
                    // Each quad spans one column between two (y,z) profile points. Neighbouring
                    // columns compute the same edge positions, so the strips meet without gaps.
                    form.Quad(P(i,y,z),P(i+1,y,z),P(i+1,above,front),P(i,above,front),g);
                }
                Strip(-0.7f,-4,0.56f,-2.56f,Deep);
                Strip(0.56f,-2.56f,1.8f,-1,Blue);
                if(i%3==0)
                {
                    Vector3 streak=P(i,0.21f,-3.01f);
                    form.Fin(streak,streak+Vector3.right*0.38f,P(i+1,1.58f,-1.34f),Ink(0x33c7d5));
                }
                Strip(-0.7f,3,1.8f,-1,i%5==0?Ink(0x55d8e0):Ink(0x129bb7));
                Strip(1.8f,-1,2.69f,-0.85f,Teal);
                Strip(2.69f,-0.85f,3.1f,-0.7f,Ink(0x78e9eb));
                Strip(3.1f,-0.7f,3.5f,0.33f,Frost);
                Strip(3.5f,0.33f,2.9f,1.04f,Frost);
                form.Oval(P(i,3.14f,0.97f),new Vector3(0.64f,0.38f+0.15f*Mathf.Cos(i),0.42f),Frost);
                if(i%2==0)form.Oval(P(i,3.9f,1.17f),Vector3.one*0.17f,Frost);
            }
            return form.Mesh("Poseidon's breaker");
        }

        /// <summary>
        /// Makes 36×36 quads, 5,184 vertices. Vertices run from -1 to 1 on x and z in steps of
        /// 2/36.
        /// </summary>
        private static Mesh Grid()
        {
            const int count=36;
            Vector3 Point(int x,int z) { return new Vector3(x,0,z)*(2/(float)count)-new Vector3(1,0,1); }
            Form form=new Form();
            for(int x=0;x<count;x++)for(int z=0;z<count;z++)form.Quad(Point(x,z),Point(x,z+1),Point(x+1,z+1),Point(x+1,z),Color.white);
            Mesh mesh=form.Mesh("Maelstrom");
            // Replaces the bounds computed from the vertices with a fixed 2×1×2 box centred on the
            // origin, which is the box Unity culls against.
            mesh.bounds=new Bounds(Vector3.zero,new Vector3(2,1,2));
            return mesh;
        }

        private static Mesh Tentacle(bool tip)
        {
            Form form=new Form();
            // The arm path rises to (0,4.2,0), and the tip path curls in the XY plane. Thickness
            // needs one entry per path point.
            Vector3[] path=tip?new[]{new Vector3(0,0,0),new Vector3(0.12f,0.62f,0),new Vector3(0.61f,1.17f,0),new Vector3(1.32f,1.28f,0),new Vector3(1.86f,0.91f,0),new Vector3(1.95f,0.37f,0),new Vector3(1.67f,0.14f,0),new Vector3(1.49f,0.29f,0)}
                :new[]{new Vector3(0,0,0),new Vector3(-0.2f,1.1f,0),new Vector3(-0.15f,2.1f,0),new Vector3(0.08f,3.1f,0),new Vector3(0,4.2f,0)};
            float[] thickness=tip?new[]{0.47f,0.425f,0.36f,0.32f,0.23f,0.17f,0.11f,0.02f}:new[]{0.92f,0.84f,0.69f,0.55f,0.47f};
            // With a forward guide, the top colour covers the +z half of the tube and the
            // underside colour covers the -z half.
            form.Sweep(path,thickness,Vector3.forward,Plum,Mauve);
            // The ball's radius matches the first tip thickness and covers the joint with the arm.
            if(tip)form.Oval(Vector3.zero,Vector3.one*0.475f,Plum);
            for(int i=1;i<path.Length;i++)
            {
                for(int step=0;step<2;step++)
                {
                    // This places two suckers per segment, at its start and its midpoint.
                    Vector3 point=Vector3.Lerp(path[i-1],path[i],step*0.5f);
                    float thick=Mathf.Lerp(thickness[i-1],thickness[i],step*0.5f);
                    // Back is -z, the underside half, so each sucker sits on the surface, with a
                    // smaller inner disc pushed slightly further out.
                    Vector3 below=Vector3.back*thick;
                    form.Oval(point+below*0.94f,new Vector3(0.29f,0.29f,0.14f)*thick,Ink(0xffb395));
                    form.Oval(point+below*1.055f,new Vector3(0.15f,0.15f,0.06f)*thick,Ink(0x922158));
                }
            }
            return form.Mesh(tip?"Curl":"Kraken");
        }

        /// <summary>
        /// A flat V of tapered streaks at y=0, trailing back from z=0.93 to about -1.8 on each
        /// side, with droplets above.
        /// </summary>
        private static Mesh Wake()
        {
            Form form=new Form();
            for(int side=-1;side<=1;side+=2)
            {
                form.Taper(new Vector3(side*0.35f,0,0.93f),new Vector3(side*0.86f,0,0.03f),0.04f,0.12f,Frost);
                form.Taper(new Vector3(side*0.86f,0,0.03f),new Vector3(side*1.17f,0,-1.52f),0.12f,0.01f,Frost);
                form.Taper(new Vector3(side*0.64f,0,-0.66f),new Vector3(side*0.83f,0,-1.78f),0.076f,0.01f,Frost);
                form.Oval(new Vector3(side*0.96f,0.14f,-0.37f),Vector3.one*0.086f,Frost);
                form.Oval(new Vector3(side*1.2f,0.22f,-0.66f),Vector3.one*0.056f,Frost);
            }
            return form.Mesh("Shark wake");
        }

        private static Mesh Shark(bool tail)
        {
            Form form=new Form();
            // The tail starts at the origin and points down -z, so rotating Tails about Y swings
            // it from its root.
            if(tail)
            {
                form.Taper(Vector3.zero,new Vector3(0,0,-0.85f),0.225f,0.12f,Blue);
                form.Fin(new Vector3(0,0,-0.57f),new Vector3(0,0.81f,-1.3f),new Vector3(0,0,-0.94f),Blue);
                form.Fin(new Vector3(0,0,-0.58f),new Vector3(0,-0.51f,-1.17f),new Vector3(0,0,-0.95f),Blue);
                return form.Mesh("Tail");
            }
            // The body is swept along z with a dark top and pale underside. Dorsal fin, fin tip,
            // pectorals, eyes and three gill slits per side are added after it.
            form.Sweep(new[]{new Vector3(0,0,-0.84f),new Vector3(0,0,-0.22f),new Vector3(0,0,0.47f),new Vector3(0,0,1.06f),new Vector3(0,-0.06f,1.49f),new Vector3(0,-0.11f,1.67f)},new[]{0.22f,0.48f,0.53f,0.39f,0.18f,0.012f},Vector3.up,Blue,Frost);
            form.Fin(new Vector3(0,0.24f,0.64f),new Vector3(0,1.54f,-0.42f),new Vector3(0,0.3f,-0.37f),Deep);
            form.Fin(new Vector3(0,1.3f,-0.225f),new Vector3(0,1.55f,-0.42f),new Vector3(0,1.3f,-0.41f),Frost);
            for(int side=-1;side<=1;side+=2)
            {
                form.Fin(new Vector3(side*0.3f,0,0.65f),new Vector3(side*1.29f,-0.2f,-0.36f),new Vector3(side*0.4f,0,-0.14f),Blue);
                form.Oval(new Vector3(0.35f*side,0.12f,1),Vector3.one*0.116f,Frost);
                form.Oval(new Vector3(0.423f*side,0.13f,1.02f),Vector3.one*0.075f,Deep);
                for(int i=0;i<3;i++)form.Taper(new Vector3(0.5f*side,0.18f,0.29f+i*0.1f),new Vector3(0.53f*side,-0.04f,0.24f+i*0.1f),0.014f,0.027f,Deep);
            }
            return form.Mesh("Reef shark");
        }

        private static Mesh Macaw()
        {
            Form form=new Form();
            // Body and head ovals, a beak with a dark tip, then per side an eye, a tail feather
            // and a leg. Two short wide discs along x are placed under the body.
            form.Oval(Vector3.zero,new Vector3(0.36f,0.38f,0.66f),Ruby);
            form.Oval(new Vector3(0,0.27f,0.52f),new Vector3(0.39f,0.4f,0.4f),Ruby);
            form.Taper(new Vector3(0,0.26f,0.75f),new Vector3(0,0.2f,1.1f),0.24f,0.13f,Gold);
            form.Taper(new Vector3(0,0.21f,1.09f),new Vector3(0,0.012f,1.08f),0.135f,0.025f,Deep);
            for(int side=-1;side<=1;side+=2)
            {
                form.Oval(new Vector3(0.284f*side,0.29f,0.65f),new Vector3(0.101f,0.21f,0.2f),Frost);
                form.Oval(new Vector3(0.37f*side,0.32f,0.69f),Vector3.one*0.077f,Deep);
                form.Taper(new Vector3(0.12f*side,-0.15f,-0.37f),new Vector3(0.26f*side,-0.28f,-1.32f),0.135f,0.01f,Teal);
                form.Taper(new Vector3(0.14f*side,-0.25f,0),new Vector3(0.09f*side,-0.51f,0),0.06f,0.04f,Deep);
            }
            form.Taper(new Vector3(0,-0.1f,-0.39f),new Vector3(0,-0.17f,-1.59f),0.18f,0.01f,Ruby);
            form.Taper(new Vector3(-0.07f,-0.63f,0),new Vector3(0.07f,-0.63f,0),0.28f,0.28f,Gold);
            form.Taper(new Vector3(-0.084f,-0.63f,0),new Vector3(0.084f,-0.63f,0),0.17f,0.17f,Ink(0xffef8c));
            return form.Mesh("Thief");
        }

        /// <summary>
        /// The wing is built toward +x only; Build mirrors it for the left side. Six feathers fan
        /// backward from a shoulder oval, the first two blue, each with a gold cover over its inner
        /// 43%.
        /// </summary>
        private static Mesh Wing()
        {
            Form form=new Form();
            form.Oval(new Vector3(0.32f,0,0),new Vector3(0.45f,0.14f,0.39f),Ruby);
            for(int i=0;i<6;i++)
            {
                const float x=0.48f;
                Vector3 a=new Vector3(x,0.012f,0.25f-i*0.1f),b=new Vector3(1.56f-i*0.14f,0.095f,0.29f-i*0.24f);
                form.Taper(a,b,0.14f,0.014f,i<2?Blue:Teal);
                form.Taper(a,Vector3.Lerp(a,b,0.43f),0.158f,0.078f,Gold);
            }
            return form.Mesh("Flight feathers");
        }

        /// <summary>
        /// A shank along y with collar bands and a stock across at y=0.68. Two arms with flukes are
        /// swept from the base.
        /// </summary>
        private static Mesh Anchor()
        {
            Form form=new Form();
            form.Taper(new Vector3(0,-1.16f,0),new Vector3(0,1.19f,0),0.205f,0.131f,Teal);
            form.Taper(new Vector3(0,-0.87f,0),new Vector3(0,-0.67f,0),0.25f,0.24f,Deep);
            form.Taper(new Vector3(0,-0.8f,0),new Vector3(0,-0.69f,0),0.26f,0.25f,Gold);
            form.Taper(new Vector3(-0.92f,0.68f,0),new Vector3(0.92f,0.68f,0),0.135f,0.135f,Frost);
            for(int side=-1;side<=1;side+=2)
            {
                form.Oval(new Vector3(0.91f*side,0.68f,0),Vector3.one*0.205f,Gold);
                form.Sweep(new[]{new Vector3(0,-1.1f,0),new Vector3(0.63f*side,-0.96f,0),new Vector3(side,-0.64f,0),new Vector3(1.24f*side,-0.16f,0)},new[]{0.19f,0.15f,0.14f,0.115f},Vector3.forward,Frost,Teal);
                form.Fin(new Vector3(0.73f*side,-0.21f,0),new Vector3(1.35f*side,0.31f,0),new Vector3(1.5f*side,-0.46f,0),Frost);
            }
            for(int bar=0;bar<5;bar++)
            {
                // Five chain links spaced 0.47 apart. Even links loop in the XY plane and odd ones
                // in the ZY plane, so neighbours interlock.
                Vector3 Loop(float angle) { return new Vector3(bar%2==0?0.31f*Mathf.Cos(angle):0,1.42f+bar*0.47f+0.34f*Mathf.Sin(angle),bar%2==1?0.24f*Mathf.Cos(angle):0); }
                // Ten tapers of π/5 each close the loop at 2π.
                for(int step=0;step<10;step++)form.Taper(Loop(step*Mathf.PI/5),Loop((step+1)*Mathf.PI/5),0.067f,0.067f,bar==0?Frost:Teal);
            }
            return form.Mesh("Phantom anchor");
        }

        /// <summary>
        /// Every quad gets four fresh vertices with no sharing, so RecalculateNormals shades each
        /// quad flat.
        /// </summary>
        internal sealed class Form
        {
            private readonly List<Vector3> points=new List<Vector3>();
            private readonly List<Color> paint=new List<Color>();
            private readonly List<int> indices=new List<int>();

            public Mesh Mesh(string label)
            {
                Mesh mesh=new Mesh{name=label};
                // Unity meshes default to 16-bit indices, so each Form must stay below 65,536
                // vertices. Vertices are set before the triangles that index them.
                mesh.SetVertices(points);mesh.SetTriangles(indices,0);mesh.SetColors(paint);mesh.RecalculateNormals();
                return mesh;
            }

            public void Quad(Vector3 a,Vector3 b,Vector3 c,Vector3 d,Color color)
            {
                int first=points.Count;
                points.Add(a);points.Add(b);points.Add(c);points.Add(d);
                for(int i=0;i<4;i++)paint.Add(color.linear);
                // The triangles are (a,b,c) and (a,c,d), so the corners must be passed in order
                // around the quad. That order sets the winding, which decides the normal and which
                // side is culled.
                indices.Add(first);indices.Add(first+1);indices.Add(first+2);indices.Add(first);indices.Add(first+2);indices.Add(first+3);
            }

            public void Fin(Vector3 a,Vector3 b,Vector3 c,Color color)
            {
                // Splits the triangle into three quads joining each edge to the centroid raised
                // and lowered 0.106 along the face normal, making a thin blade visible from both
                // sides. Collinear points give a zero lift and a flat blade.
                Vector3 middle=(a+b+c)/3,lift=Vector3.Cross(b-a,c-a).normalized*0.106f;
                Quad(a,middle+lift,b,middle-lift,color);Quad(b,middle+lift,c,middle-lift,color);Quad(c,middle+lift,a,middle-lift,color);
            }

            public void Oval(Vector3 center,Vector3 radius,Color color)
            {
                Vector3 Point(int i,int j)
                {
                    // There are 8 steps around at 45 degrees. Latitude runs from -0.498π to
                    // +0.498π in four bands, stopping just short of the poles.
                    float pole=Mathf.PI*(0.249f*j-0.498f),ring=i*Mathf.PI*0.25f;
                    return center+Vector3.Scale(radius,new Vector3(Mathf.Sin(ring)*Mathf.Cos(pole),Mathf.Sin(pole),Mathf.Cos(ring)*Mathf.Cos(pole)));
                }
                for(int j=0;j<4;j++)for(int i=0;i<8;i++)Quad(Point(i,j),Point(i+1,j),Point(i+1,j+1),Point(i,j+1),color);
            }

            public void Taper(Vector3 start,Vector3 end,float a,float b,Color color)
            {
                // The guide switches to forward when the segment is mostly vertical (|y|>0.85),
                // because crossing up with a near-vertical heading would give a near-zero normal.
                Sweep(new[]{start,end},new[]{a,b},Mathf.Abs((end-start).normalized.y)>0.85f?Vector3.forward:Vector3.up,color,color);
            }

            /// <summary>
            /// Builds an octagonal tube. Radius needs one entry per path point, and the guide must
            /// not be parallel to any heading.
            /// </summary>
            public void Sweep(Vector3[] path,float[] radius,Vector3 guide,Color top,Color underside)
            {
                Vector3[] previous=new Vector3[8],current=new Vector3[8];
                for(int ring=0;ring<path.Length;ring++)
                {
                    // The heading is the central difference of the neighbouring points, clamped at
                    // the ends. A single-point path gives a zero heading.
                    Vector3 heading=(path[Mathf.Min(ring+1,path.Length-1)]-path[Mathf.Max(ring-1,0)]).normalized;
                    // Heading is unit length and normal is perpendicular to it, so binormal has
                    // the same length as normal and the ring is circular with the given radius.
                    Vector3 normal=Vector3.Cross(guide,heading).normalized*radius[ring],binormal=Vector3.Cross(heading,normal);
                    for(int i=0;i<8;i++)current[i]=path[ring]+normal*Mathf.Cos(i*Mathf.PI/4)+binormal*Mathf.Sin(i*Mathf.PI/4);
                    // Quads 0 to 3 cover the half where the sine is non-negative (the binormal
                    // side) and take the top colour.
                    if(ring!=0)for(int i=0;i<8;i++)Quad(previous[i],previous[(i+1)%8],current[(i+1)%8],current[i],i<4?top:underside);
                    // Four quads fanning from the path point through three successive ring points
                    // cover the octagon, capping both ends.
                    if(ring==0||ring==path.Length-1)for(int i=0;i<8;i+=2)Quad(path[ring],current[i],current[i+1],current[(i+2)%8],top);
                    // Swapping the two arrays reuses them, so the finished ring becomes previous
                    // without allocating a new one.
                    Vector3[] used=previous;previous=current;current=used;
                }
            }
        }
    }
}
