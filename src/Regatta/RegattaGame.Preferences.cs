/*
 * Partial game class that draws a step-snapping overlay slider, stores serializable player
 * preferences and recorded race paths with a validity check, and captures screenshots in a
 * coroutine. The coroutine waits the given frames and the end of the frame, then grabs the screen.
 * If a detail transform is passed or the grab comes back empty, it moves the view camera, renders
 * into a temporary texture, reads the pixels back and restores the camera. It then folds the image
 * check into the rendered flag and writes a PNG under the data folder.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SC.StylizedWater3;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
namespace Regatta
{
    public sealed partial class RegattaGame : MonoBehaviour
    {
        // Shared overlay slider: snaps the value to its step and clears the copy notice whenever the value changes.
        void Slider(int row,string name,ref float value,float min,float max,float step,string unit,ref Origin origin) {
            // Rows sit 52 pixels apart below a 95-pixel header. The slider value is rounded to the
            // nearest step, then clamped: with min 0, max 1 and step 0.25, a raw 0.6 gives
            // 0.6/0.25 = 2.4, rounds to 2 and becomes 0.5.
            float y = origin.y + 95 + row * 52, old = value; Rect r = new Rect(origin.x, y + 23, 360, 21); value = GUI.HorizontalSlider(r, value, min, max, GUIStyle.none, GUIStyle.none); value = Mathf.Clamp(Mathf.Round(value / step) * step, min, max);
            // Comparing approximately means only a real step change clears the notice. The label
            // shows at most two decimals.
            if (!Mathf.Approximately(value, old)) copyNotice = null; Text(origin.x, y, 225, 23, name, 16, Paper, TextAnchor.MiddleLeft, true); Text(origin.x + 225, y, 135, 23, value.ToString("0.##") + unit, 16, Sea, TextAnchor.MiddleRight, true);
            // The real slider owns input, while a custom track, fill and thumb are drawn on top.
            float p = Mathf.InverseLerp(min, max, value) * 360; Box(origin.x, y + 31, 360, 5, Ink, 2); Box(origin.x, y + 31, p, 5, Sea, 2); Box(origin.x + p - 8, y + 25, 16, 17, Gold, 8);
        }
        // Top-left corner of a slider panel: rows are placed below it and the track starts at x.
        struct Origin { public float x, y; }
        /// <summary>
        /// Integer settings start at the levels given here, and every bool starts false.
        /// </summary>
        [System.Serializable]
        sealed class Preferences { public bool Captions, Calm, Invert, Contrast, TogglePatch; public int Master=3, Music=2, Effects=4, Voices=3, Sensitivity=2, Rumble=2, Edges=2, Resolution=1; }
        /// <summary>
        /// Position uses System.Numerics.Vector2 built from X and Z, not Unity's Vector2.
        /// </summary>
        [System.Serializable]
        struct SamplePoint { public float Time, X, Z, Yaw; public System.Numerics.Vector2 Position => new System.Numerics.Vector2(X,Z); }
        /// <summary>
        /// Path starts as an empty list, so Finish is 0 until samples arrive.
        /// </summary>
        [System.Serializable]
        sealed class Voyage { public List<SamplePoint> Path=new List<SamplePoint>();
            // The finish time is the time of the last recorded sample.
            public float Finish=> Path.Count>0 ? Path[Path.Count-1].Time : 0;
            // A valid path has 2 to 2500 samples with strictly increasing times below 200 seconds and bounded coordinates.
            public bool Valid() {
                // Path is a public field and may be null, so it is checked before Count.
                if (Path==null || Path.Count<2 || Path.Count>2500) return false;
                // Starting at -1 lets a first sample at time 0 pass the strictly increasing test.
                float last=-1;
                // Negating the whole condition also rejects NaN values, since every comparison
                // with NaN is false. Equal consecutive times fail too.
                foreach (var p in Path) { if (!(p.Time>last && p.Time>=0 && p.Time<200 && Mathf.Abs(p.X)<10000 && Mathf.Abs(p.Z)<10000 && Mathf.Abs(p.Yaw)<10000)) return false; last=p.Time; }
                return true;
            }
        }
        // Waits some frames, captures the screen (rendering offscreen from a detail angle or when the capture is empty) and saves it as a PNG.
        // A capture holds an image when its pixels are not all one flat colour.
        static bool HasImage(Texture2D image) { var pixels = image.GetPixels32(); return pixels.Any(p => p.r != pixels[0].r || p.g != pixels[0].g || p.b != pixels[0].b); }
        IEnumerator Frame(string name,int frames=8,Transform detail=null) { for(int i=0;i<frames;i++) yield return null; yield return new WaitForEndOfFrame(); var image=ScreenCapture.CaptureScreenshotAsTexture(); if(detail||!HasImage(image)) { Vector3 oldPos=view.transform.position; Quaternion oldRot=view.transform.rotation; if(detail) { bool side=name=="DeckSide", backToTraffic=name.StartsWith("Observer"); Vector3 target=detail.position + (side ? Vector3.zero : Vector3.up*.94f - detail.right*.73f); view.transform.position=target + (side ? detail.right*2.45f : detail.forward*2.7f) + Vector3.up*.32f; if(backToTraffic) { target=detail.position+Vector3.up*1.05f; view.transform.position=target-detail.forward*3.45f+detail.right*2.8f+Vector3.up*.8f; } view.transform.LookAt(target); } Debug.Log("Capturing offscreen: "+name); RenderTexture old=RenderTexture.active; var texture=RenderTexture.GetTemporary(Screen.width,Screen.height,24,RenderTextureFormat.ARGB32,RenderTextureReadWrite.Default,view.allowMSAA ? runtimePipeline.msaaSampleCount : 1); view.targetTexture=texture; view.Render(); RenderTexture.active=texture; image.ReadPixels(new Rect(0,0,Screen.width,Screen.height),0,0); image.Apply(); view.targetTexture=null; RenderTexture.active=old; RenderTexture.ReleaseTemporary(texture); view.transform.SetPositionAndRotation(oldPos,oldRot);} rendered&=HasImage(image);File.WriteAllBytes(Path.Combine(Application.dataPath,name+".png"),image.EncodeToPNG());Destroy(image);Debug.Log("Regatta check: "+name); }
    }
}
