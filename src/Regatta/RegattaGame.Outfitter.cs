/*
 * Draws the IMGUI panels for the outfitter, the logbook, end-of-race awards and the in-race course
 * banners, and resolves the crosshair by casting rays against ship hulls and pirate boxes. The
 * outfitter packs each cosmetic slot into two bits of race.Styles[0] and copies only unlocked
 * choices into profile.Style. MakeChart paints textures in code, creates a font and loads artwork
 * through Print; the panels then draw those assets, and DisposeChart destroys the generated ones.
 * The fields fitting, journal, guideRound, lastGate and crossed carry state from one frame to the
 * next.
 */
using UnityEngine;

namespace Regatta
{
    public sealed partial class RegattaGame : MonoBehaviour
    {
        /// <summary>
        /// While journal is set, the logbook is drawn in place of this panel. Back in the logbook
        /// clears journal and returns here.
        /// </summary>
        private void OutfitPanel()
        {
            if (journal) { Logbook(); return; }
            float x = 65f, y = height/2f - 316f;
            Stamp(portrait, x - 30f, y, 480f, 632f);
            Heading(x, y + 21f, 420f, 48f, "The outfitter", 33, Gold);
            Text(x, y + 62f, 420f, 27f, $"{profile.Gold} gold    /    Cosmetics only", 16, Mist, TextAnchor.MiddleCenter, true);
            for (int slot = 0; slot < Slots.Length; ++slot)
            {
                // Each slot owns two bits at offset slot*2. For example, slot 2 reads bits 4 and
                // 5, so a Styles value of 48 gives (48 >> 4) & 3 = 3.
                int shift = slot*2, value = race.Styles[0] >> shift & 3;
                float row = y + 95f + slot*46f;
                if (slot == fitting) Box(x - 7f, row, 434f, 48f, Slate, 6f);
                Text(x + 6f, row, 119f, 46f, Slots[slot], 17, slot == fitting ? Gold : Mist, TextAnchor.MiddleLeft, true);
                // The left arrow gives -1 and the right arrow gives +1. Both are checked on the
                // same frame, and the left arrow takes precedence.
                int step = Button(x + 128f, row, 43f, "<", false) ? -1 : Button(x + 377f, row, 43f, ">", false) ? 1 : 0;
                bool unlocked = profile.Unlocked(slot, value);
                Text(x + 172f, row, 205f, 46f, Choices[slot, value], 18, unlocked ? Paper : Coral, TextAnchor.MiddleCenter, true);
                // These two buttons are invisible. Clicking the slot name focuses that slot, and
                // clicking the choice name steps forward the same way the right arrow does.
                if (GUI.Button(new Rect(x, row, 126f, 46f), GUIContent.none, GUIStyle.none)) fitting = slot;
                if (GUI.Button(new Rect(x + 172f, row, 205f, 46f), GUIContent.none, GUIStyle.none)) step = 1;
                if (step != 0)
                {
                    fitting = slot;
                    // Adding 4 keeps the value non-negative before the modulo. Value 0 stepped by
                    // -1 gives (0 + 4 - 1) % 4 = 3, so the choices wrap around.
                    value = (value + 4 + step) % 4;
                    // Clears the slot's two bits and then ORs in the new value. The race preview
                    // takes locked choices as well, while profile.Style on the next line only
                    // receives owned ones.
                    race.Styles[0] = race.Styles[0] & ~(3 << shift) | value << shift;
                    if (profile.Unlocked(slot, value)) profile.Style = (profile.Style & ~(3 << shift)) | value << shift;
                }
            }
            Box(x, y + 462f, 420f, 2f, Edge, 0f);
            // Read after the loop, so any change made to a row this frame is already reflected in
            // what the buy area shows.
            int current = race.Styles[0] >> 2*fitting & 3;
            bool owned = profile.Unlocked(fitting, current);
            if (owned) Text(x, y + 472f, 420f, 29f, "Equipped", 18, Sea, TextAnchor.MiddleCenter, true);
            else
            {
                int price = Profile.Price(current);
                // When gold is short, the label shows the shortfall: a price of 150 with 90 gold
                // reads "Need 60 more gold". Buy runs only after a click, and the profile is saved
                // only when Buy returns true.
                if (Button(x + 80f, y + 466f, 260f, profile.Gold >= price ? $"Buy for {price} gold" : $"Need {price - profile.Gold} more gold", profile.Gold >= price) && profile.Buy(fitting, current)) SaveProfile();
            }
            // An owned choice gets a note about saving; a locked choice shows the profile's
            // requirement text for that slot and choice.
            Text(x, y + 516f, 420f, 30f, owned ? "Unlocked choices save when you leave." : profile.Requirement(fitting, current), 16, Paper, TextAnchor.MiddleCenter);
            if (Button(x, y + 554f, 201f, "Logbook", false)) journal = true;
            if (Button(x + 213f, y + 554f, 207f, "Done", true)) LeaveWardrobe();
        }
        /// <summary>
        /// Lays out the achievements in two columns of six cards, with lifetime race totals in the
        /// header and two rows of counters below the cards.
        /// </summary>
        private void Logbook()
        {
            float x = width/2f - 501f;
            float y = height/2f - 324f;
            Stamp(chart, x - 34f, y, 1070f, 648f);
            Heading(x, y + 20f, 430f, 53f, "Captain’s log", 34, Gold, TextAnchor.MiddleLeft);
            Text(x + 440f, y + HitSlop, 562f, 44f, $"{profile.Games} races    /    {profile.Finishes} finishes    /    {profile.Wins} wins    /    {profile.Crowns} cups", 19, Sea, TextAnchor.MiddleRight, true);
            for (int item = 0; item < Profile.Achievements.Length; ++item)
            {
                // Progress is capped at the goal, so 12 out of a goal of 10 shows "10 / 10" and
                // turns the title gold.
                int count = Profile.Goals[item], have = Mathf.Min(profile.Progress(item), count);
                // Integer division picks the column and the remainder picks the row. Item 7 lands
                // in column 1 at x+510 and row 1 at y+158.
                float col = x + item / 6*510, row = y + 88f + item % 6*70;
                Box(col, row, 492f, 63f, Slate, 6f);
                Text(col + 14f, row + 3f, 310f, 29f, Profile.Achievements[item], 18, have == count ? Gold : Paper, TextAnchor.MiddleLeft, true);
                // Achievements pair up per cosmetic slot, and each card names choice 2 or 3 of
                // that slot. Item 5, for example, names slot 2, choice 3.
                Text(col + 305f, row + 3f, 173f, 29f, Choices[item/2, 2 + item%2], 16, Sea, TextAnchor.MiddleRight, true);
                Text(col + 14f, row + 30f, 382f, 26f, Profile.Descriptions[item], 15, Mist, TextAnchor.MiddleLeft);
                Text(col + 396f, row + 30f, 82f, 26f, $"{have} / {count}", 15, Paper, TextAnchor.MiddleRight, true);
            }
            Text(x, y + 511f, 1002f, 28f, $"Gates  {profile.Gates}      Shortcuts  {profile.Shortcuts}      Repairs  {profile.Repairs}      Buckets  {profile.Bails}      Rescues  {profile.Rescues}      Powers  {profile.Powers}", 16, Paper, TextAnchor.MiddleCenter, true);
            Text(x, y + 539f, 1002f, 28f, $"Hits  {profile.Hits}      Shoves  {profile.Pushes}      Boardings  {profile.Boards}      Chests  {profile.Loot}      Overboard  {profile.Overboards}      Resets  {profile.Resets}", 16, Mist, TextAnchor.MiddleCenter, true);
            if (Button(x + 316f, y + 575f, 370f, "Back to outfitter", true)) journal = false;
        }
        /// <summary>
        /// Awards fill a grid three cells wide, and only awards that have a winner take a cell. The
        /// rewards line is drawn on a plaque near the bottom of the screen whenever it is
        /// non-empty.
        /// </summary>
        private void ShowAwards(float x, float y, float w)
        {
            if (!string.IsNullOrEmpty(rewards)) { Stamp(plaque, width/2f - 365f, height/2f + 311f, 730f, 40f); Text(width/2f - 354f, height/2f + 311f, 708f, 40f, rewards, 16, Gold, TextAnchor.MiddleCenter, true); }
            int count = 0;
            for (int item = 0; item < Race.Awards.Length; ++item)
            {
                int pirate = race.Award(item);
                // A negative index means nobody earned this award. It is skipped without advancing
                // count, so the grid stays packed.
                if (pirate < 0) continue;
                // The cell position comes from the count of shown awards, not from the award
                // index. The fourth shown award goes to column 0 of row 1, at y+46.
                float third = w/3f, cellX = x + count%3*third, cellY = y + count/3*46;
                Box(cellX, cellY, third - 4f, 44f, Slate, 5f);
                Text(cellX, cellY, third - 4f, 21f, Race.Awards[item], 14, Gold, TextAnchor.MiddleCenter, true);
                Text(cellX, cellY + 20f, third - 4f, 22f, $"{PirateName(pirate)}   /   {race.Stats[pirate].Value(item)}", 15, pirate == Local ? Sea : Paper, TextAnchor.MiddleCenter, true);
                ++count;
            }
            // The results strip stands in for the grid only when no award was shown and the race
            // is not a trial.
            if (count == 0 && !Trial)
                ResultsStrip(x, y, w);
        }
        /// <summary>
        /// Loads artwork from the Voyage resources folder and throws when an item is absent, so
        /// missing art fails at load time instead of drawing blank later.
        /// </summary>
        private static Texture2D Print(string name)
        {
            var texture = Resources.Load<Texture2D>("Voyage/" + name);
            if (texture == null) throw new System.InvalidOperationException("Missing voyage artwork: " + name);
            return texture;
        }

        /// <summary>
        /// Array lengths decide how many numbered files are loaded. A modeBadges array of length 3,
        /// for example, loads Mode0 through Mode2.
        /// </summary>
        private void LoadPrints()
        {
            for (int i = 0; i < coursePrints.Length; ++i) coursePrints[i] = Print("Course" + i);
            for (int i = 0; i < modeBadges.Length; ++i) modeBadges[i] = Print("Mode" + i);
            secondary = Print("Button"); chart = Print("Panel"); portrait = Print("Portrait"); card = Print("Card"); focusedCard = Print("Focus"); hoverCard = Print("Hover"); previousCourse = Print("Back"); nextCourse = Print("Forward"); wheel = Print("Wheel"); brass = Print("Action");
        }

        /// <summary>
        /// Destroys the painted textures and the created font. Null entries are skipped, so this
        /// works even when MakeChart never ran or stopped partway.
        /// </summary>
        private void DisposeChart()
        {
            foreach (Object item in new Object[] { pennant, plaque, doubloon, compass, seaChart, shipPin, display, hourglass, cutter, flotilla, crest })
                if (item != null) Destroy(item);
        }
        private void MakeChart()
        {
            // Fills the pixels row by row, with index 0 at the bottom-left, as SetPixels32
            // expects. Apply(true, true) builds the mipmaps and then drops the CPU-side copy of
            // the pixels.
            Texture2D Paint(int w, int h, System.Func<int, int, Color> pixel)
            {
                var texture = new Texture2D(w, h, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                var pixels = new Color32[w*h];
                for (int y = 0; y < h; ++y)
                    for (int x = 0; x < w; ++x) pixels[x + y*w] = pixel(x, y);
                texture.SetPixels32(pixels);
                texture.Apply(true, true);
                return texture;
            }
            // Uses the first of these system fonts that the machine has, at size 34.
            display = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Cambria", "Times New Roman" }, 34);
            seaChart = Paint(448, 448, ChartPixel);
            // A wedge that narrows upward, with half-width (63 - y)*0.41, about 25.8 at the bottom
            // row. The y > 9 - stem*0.31 test notches the base: the centre column needs y > 9,
            // while a column at stem 25 only needs y > 1.25.
            shipPin = Paint(64, 64, (x, y) =>
            {
                float stem = Mathf.Abs(x - 31.5f);
                return y > 9 - stem*0.31f && stem < (63 - y)*0.41f ? Color.white : Color.clear;
            });
            Texture2D Cloth(int w, int h, bool tail)
            {
                // The fixed seed makes the grain identical on every call and every run, because
                // the lambda draws random numbers in the same pixel order each time.
                System.Random random = new System.Random(71);
                return Paint(w, h, (x, y) =>
                {
                    float top = Mathf.Min(y, h - 1 - y), side = Mathf.Min(x, w - 1 - x);
                    // top is the distance to the nearer horizontal edge. A tail cuts a notch into
                    // the right end that runs deepest at the middle row. Without a tail, (side +
                    // top - 12)*0.707 bevels each corner at 45 degrees.
                    float cutX = tail ? w - 1 - x - top*0.52f : Mathf.Min(side, (side + top - 12f)*0.707f);
                    float edge = Mathf.Min(top, cutX);
                    if (edge < 0f) return Color.clear;
                    float across = (float)y/h;
                    // Measured inward from the outline: ink for 0–2, a bronze-to-gold band for
                    // 2–5, ink for 5–7, then a sea-tinted band for 7–9.
                    if (edge < 2f) return Ink;
                    if (edge < 5f) return Color.Lerp(Bronze, Gold, across);
                    if (edge < 7f) return Ink;
                    // The side and top distances are mirrored, so a small diamond centred at (15,
                    // 14) appears near each of the four corners.
                    if (!tail && side < 24 && top < 20 && Mathf.Abs(side - 15) + Mathf.Abs(top - 14) < 4) return top > 14 ? Paper : Bronze;
                    if (edge < 9f) return Color.Lerp(Marine, Sea, 0.26f);
                    // Dashes along row 9 on the pennant: 7 pixels drawn out of every 12, kept
                    // clear of the notch.
                    if (tail && top == 9 && x % 12 < 7 && cutX > 7) return Edge;
                    float grain = (float)random.NextDouble()*0.055f + 0.018f*Mathf.Sin(0.25f*y + 0.06f*x);
                    float weave = tail ? 0.09f*Mathf.Sin(0.06f*x + 0.7f*across) : 0.09f*Mathf.Cos(0.04f*x);
                    // The body blends from Ink at the bottom row toward Marine at the top, with
                    // random grain and a sine or cosine weave added.
                    return Color.Lerp(Ink, Marine, 0.12f + 0.69f*across + grain*2f + weave);
                });
            }
            pennant = Cloth(320, 84, true);
            plaque = Cloth(360, 68, false);
            LoadPrints();
            hourglass = Paint(96, 96, (x, y) =>
            {
                // Distances from the centre. Rows 34 and beyond form the caps, columns 27–32 the
                // posts, and two sloped limits outline the glass.
                float fallingX = Mathf.Abs(x - 47.5f), fallingY = Mathf.Abs(y - 47.5f);
                if (fallingY > 43 || fallingX > 33) return Color.clear;
                if (fallingY >= 34) return fallingY > 40 ? Paper : Gold;
                if (fallingX > 27 && fallingX < 32) return Bronze;
                if (fallingX > 5 + 0.55f*fallingY) return Color.clear;
                if (fallingX > 1 + 0.54f*fallingY) return Paper;
                // Sand is gold in rows 55–69, in a pile below y < 37 - 0.73*dx, and in a stream
                // less than 1.9 pixels from the middle column.
                return y > 54 && y < 70 || y < 37 - 0.73f*fallingX || fallingX < 1.9f ? Gold : Marine;
            });
            // A cutter under sail: a hull across the bottom rows, a mast, the mainsail aft of it
            // and a jib forward; everything else is clear.
            Color Emblem(float x, float y)
            {
                if (y >= 12 && y < 28 && Mathf.Abs(x - 47.5f) < 40 - (28 - y)*0.9f) return y > 23 ? Gold : Bronze;
                if (y >= 28 && y < 88 && Mathf.Abs(x - 46) < 2.5f) return Ink;
                if (y >= 34 && y < 84 && x > 50 && x < 50 + (84 - y)*0.7f) return Paper;
                if (y >= 40 && y < 80 && x < 42 && x > 42 - (y - 40)*0.6f) return Paper;
                return Color.clear;
            }
            cutter = Paint(96, 96, (x, y) => Emblem(x, y));
            flotilla = Paint(144, 96, (x, y) =>
            {
                Color right = Emblem(x, y);
                // Where the full-size emblem is transparent, samples a copy shrunk by 1/1.34 that
                // starts at pixel (70, 23).
                return right.a > 0 ? right : Emblem((x - 70)*1.34f, (y - 23)*1.34f);
            });
            crest = Paint(500, 72, (x, y) =>
            {
                // edge is the signed distance from a line that tilts with the distance from the
                // centre. The centre 144 pixels stay clear.
                float px = Mathf.Abs(x - 249.5f), edge = y - 35.5f - 0.12f*(px - 95f);
                if (px < 72 || Mathf.Abs(edge) > HitSlop) return Color.clear;
                // Splits edge into 16-pixel bands. Each higher band reaches 30 pixels farther out,
                // and each band is striped clear, bronze, gold and paper.
                float column = Mathf.Floor((edge + HitSlop)/16f);
                float to = edge + HitSlop - column*16;
                if (px > 186 + 30f*column || to < 3) return Color.clear;
                return to < 6 ? Bronze : to > 13 ? Paper : Gold;
            });
            doubloon = Paint(160, 160, (x, y) =>
            {
                float px = x - 79.5f, py = y - 79.5f, radius = Mathf.Sqrt(px*px + py*py), angle = Mathf.Atan2(py, px);
                if (radius > 79) return Color.clear;
                // Concentric rings: an ink rim, a gold band and a bronze band, an inner ink ring,
                // and a face that darkens upward from Marine to Ink. The 64–70 band and the 55–56
                // sliver take a brass grain that varies with the angle.
                if (radius > 75 || (radius < 61 && radius > 56)) return Ink;
                if (radius > 70 || (radius < 64 && radius >= 61)) return radius > 70 ? Gold : Bronze;
                if (radius < 55) return Color.Lerp(Marine, Ink, y/160f);
                float grain = 0.5f + 0.25f*Mathf.Sin(angle*3) + 0.18f*Mathf.Cos(angle + 1) + 0.09f*Mathf.Cos(angle*48);
                return Color.Lerp(Bronze, Paper, grain);
            });
            compass = Paint(160, 160, (x, y) =>
            {
                float px = x - 79.5f, py = y - 79.5f, radius = Mathf.Sqrt(px*px + py*py), angle = Mathf.Atan2(py, px);
                float major = Mathf.Max(Mathf.Abs(px), Mathf.Abs(py)), minor = Mathf.Min(Mathf.Abs(px), Mathf.Abs(py));
                // A four-pointed star. The sign of sin(4θ) splits each point into a light half and
                // a dark half.
                if (major + minor*4 < 79) return Mathf.Sin(angle*4) > 0 ? Paper : Gold;
                if (radius < 55 && Mathf.Abs(radius - 51) < 2) return Edge;
                // Adding and subtracting major and minor rotates the same star test by 45 degrees,
                // which gives a smaller diagonal star behind a ring at radius 49–53.
                return 0.707f*(major + minor + 4*(major - minor)) < 53 ? Mathf.Sin(angle*4) > 0 ? Bronze : Gold : Color.clear;
            });
        }
        private static void Stamp(Texture2D art, float x, float y, float w, float h)
        {
            // Draws a copy offset by (1, 3) in the shadow colour, then restores GUI.color before
            // the main draw so the tint does not carry over to it.
            Color saved = GUI.color;
            GUI.color = Shadow;
            GUI.DrawTexture(new Rect(x + 1f, y + 3f, w, h), art);
            GUI.color = saved;
            GUI.DrawTexture(new Rect(x, y, w, h), art);
        }

        private void Heading(float x, float y, float w, float h, string value, int size, Color color, TextAnchor align = TextAnchor.MiddleCenter)
        {
            // Switches the shared label to the display font only for these two draws. Setting it
            // back to null returns later Text calls to the default font.
            label.font = display;
            Text(x + 1f, y + 2f, w, h, value, size, Shadow, align, true);
            Text(x, y, w, h, value, size, color, align, true);
            label.font = null;
        }
        /// <summary>
        /// Draws a horizontal rule with the compass texture on a round Marine badge at its centre.
        /// </summary>
        private void Rose(float x, float y, float span)
        {
            Box(x - span/2f, y - 1f, span, 2f, Edge, 0f);
            Box(x - 17f, y - 16f, 34f, 32f, Marine, 16f);
            Stamp(compass, x - 19f, y - 19f, 38f, 38f);
        }

        private void CycleTrack(int delta)
        {
            // Adding 5 wraps the choice across five tracks, so track 0 with a delta of -1 becomes
            // 4. Only the authority can change the track, and only in the lobby.
            if (Authority && race.Lobby) race.SelectTrack((race.Track + delta + 5) % 5);
        }
        private void TrackPicker(float x, float y, float span)
        {
            if (Authority)
            {
                CourseArrow(x, y - 2f, -1);
                CourseArrow(x + span - 50f, y - 2f, 1);
            }
            Heading(x + 47f, y, span - 94f, 46f, Tracks.Names[race.Track], 20, Sea, TextAnchor.MiddleCenter);
        }
        /// <summary>
        /// Returns the boat's current gate, unless a passage for that gate is marked from the boat,
        /// lies within its half-width plus 5 on X, and the boat is more than 26 units to the side
        /// of the gate. In that case it returns the centre of the first such passage.
        /// </summary>
        private System.Numerics.Vector2 Destination()
        {
            System.Numerics.Vector2 target = race.Gates[Boat.Gate];

            foreach (Passage passage in race.Passages)
            {
                if (passage.Gate == Boat.Gate)
                {
                    var t = passage.Center(race.Time);
                    t = System.Numerics.Vector2.Add(t, System.Numerics.Vector2.Negate(Boat.P));
                    if (passage.MarkedFrom(Boat.P, race.Time) && Mathf.Abs(t.X) < passage.HalfWidth + 5f && Mathf.Abs(Boat.P.X - target.X) > 26f)
                        return passage.Center(race.Time);
                }
            }

            return target;
        }
        private void CourseGuide()
        {
            string Flow(System.Numerics.Vector2 value)
            {
                string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
                // Rounds the angle to the nearest 45-degree step, and the +8 modulo 8 handles
                // negative steps. An angle of -π/2 gives -2, which becomes index 6, "W".
                int direction = (Mathf.RoundToInt(Course.Angle(value)*4/Mathf.PI) + 8) % 8;
                return value.Length() < StickDeadZone ? "Calm" : $"{names[direction]} {value.Length():F1}";
            }
            // On a new round, crossed is set to -10 so that no gate-cleared banner appears at the
            // start.
            if (guideRound != race.Round)
            {
                guideRound = race.Round;
                lastGate = Boat.Gate;
                crossed = -10f;
            }
            if (lastGate != Boat.Gate)
            {
                lastGate = Boat.Gate;
                crossed = race.Time;
            }
            // With extra info turned on, or before the start, shows the course name, wind and
            // current, and skips the warnings.
            if (moreInfo || race.Time < 0)
            {
                Stamp(plaque, width/2f - 151f, 76f, 302f, 38f);
                Heading(width/2f - 149f, 76f, 298f, 38f, Tracks.Names[race.Track], 19, Gold, TextAnchor.MiddleCenter);
                var wind = race.Wind(race.Time);
                var flow = race.Current(Boat.P, race.Time);
                Stamp(plaque, width/2f - 151f, 118f, 302f, 33f);
                Text(width/2f - 148f, 118f, 296f, 33f, "Wind " + Flow(wind) + "    Current " + Flow(flow),
                    14, Paper, TextAnchor.MiddleCenter, true);
                return;
            }

            if (race.Time <= 0.7f || Me.Stun > 0 || Me.Splash > 0 || Boat.Sunk > 0)
                return;

            // A gate banner lasts 1.12 seconds after the gate index changes, and gate 0 is
            // ignored. When the index equals the last gate, the banner reads "Final stretch!". Any
            // hazard found below replaces it.
            string message = race.Time - crossed < 1.12f && lastGate > 0 ? lastGate == race.Gates.Length - 1 ? "Final stretch!" : $"Gate {lastGate} cleared" : null;
            foreach (Hazard hazard in race.Hazards)
            {
                // Waves are always checked. Other hazards count only while their phase is before
                // End.
                if (hazard.Kind == HazardKind.Wave || hazard.Phase(race.Time) < hazard.End)
                {
                    var t = hazard.Center(race.Time) - Boat.P;
                    // Only hazards between 2 units behind and 56 units ahead on Y can warn.
                    if (t.Y >= -2f && t.Y <= 56f)
                    {
                        if (hazard.Kind == HazardKind.Wave)
                        {
                            // Predicts where the wave will be when the boat arrives, assuming a
                            // speed of at least 8 and capping the lookahead at 2.5 seconds. At
                            // speed 12, a wave 24 units ahead is checked 2 seconds from now.
                            var time = Mathf.Clamp(t.Y/Mathf.Max(Boat.Speed, 8f), 0f, 2.5f);
                            if (Mathf.Abs(hazard.Center(race.Time + time).X - Boat.P.X) > hazard.HalfWidth + 9f)
                                continue;
                        }
                        else if (Mathf.Abs(t.X) > hazard.HalfWidth + 6f)
                            continue;
                        message = hazard.Kind switch
                        {
                            HazardKind.Wave => "Tidal wave", HazardKind.Merchant => "Merchant crossing", HazardKind.Kraken => "Kraken slam!", HazardKind.Wreck =>
                            "Collapsing wreck", HazardKind.Lightning => "Lightning strike!", HazardKind.Eruption => "Volcanic vent", _ => "Falling lava"
                        };
                        // The first matching hazard in list order wins.
                        break;
                    }
                }
            }
            if (message == null) return;
            Stamp(plaque, width/2f - 110f, 76f, 220f, 38f);
            Text(width/2f - 110f, 76f, 220f, 38f, message, 17, Gold, TextAnchor.MiddleCenter, true);
        }

        /// <summary>Nearest hit of the ray against the hull mesh, or the limit when nothing is closer.</summary>
        private float HullDepth(Transform hull, Ray world, float limit)
        {
            // Moves the ray into mesh space, and skips the triangles entirely when the bounding
            // box is missed or lies beyond the limit.
            Mesh mesh = hull.GetComponent<MeshFilter>().sharedMesh;
            var local = new Ray(hull.InverseTransformPoint(world.origin), hull.InverseTransformDirection(world.direction));
            if (!mesh.bounds.IntersectRay(local, out float box) || box > limit) return limit;
            // The vertex and index arrays are filled on the first call and reused by every later
            // call.
            hullVertices ??= mesh.vertices;
            hullIndices ??= mesh.triangles;
            for (int corner = 0; corner < hullIndices.Length; corner += 3)
            {
                Vector3 a = hullVertices[hullIndices[corner]];
                Vector3 u = hullVertices[hullIndices[corner + 1]] - a, v = hullVertices[hullIndices[corner + 2]] - a;
                Vector3 front = Vector3.Cross(local.direction, v);
                float pull = Vector3.Dot(u, front);
                // A near-zero value means the ray runs parallel to the triangle's plane.
                if (Mathf.Abs(pull) < .0000001f) continue;
                Vector3 start = local.origin - a;
                float step = Vector3.Dot(start, front)/pull;
                // step and crossed are the barycentric coordinates. A hit needs both to be
                // non-negative and their sum to be at most 1.
                if (step < 0 || step > 1) continue;
                Vector3 across = Vector3.Cross(start, u);
                float crossed = Vector3.Dot(local.direction, across)/pull;
                if (crossed < 0 || step + crossed > 1) continue;
                float height = Vector3.Dot(v, across)/pull;
                // Only positive distances closer than the current limit shrink it, so the smallest
                // hit across all triangles is returned.
                if (height > 0 && height < limit) limit = height;
            }
            return limit;
        }
        /// <summary>Resolve the crosshair against ship hulls, then against grounded pirates of other crews.</summary>
        private System.Numerics.Vector3 CrosshairPoint(Ray ray)
        {
            // The search starts at the local pirate's tag distance plus HitSlop, so only targets
            // nearer than that can pull the point in.
            float limit = HitSlop + Vector3.Distance(ray.origin, fleet.TagCenter(Local));
            // Checks four ships, skipping the player's own deck, ships not in the race and sunk
            // ships. Each call can only shorten the limit.
            for (int ship = 0; ship < 4; ++ship)
                if (ship != Me.Deck && race.Contestant(ship) && !(race.Ships[ship].Sunk > 0))
                    limit = HullDepth(fleet.Hull(ship), ray, limit);
            for (int pirate = 0; pirate < 8; ++pirate)
                if (pirate % 4 != Owner && race.Active(pirate) && race.Pirates[pirate].Grounded)
                {
                    Bounds target = new Bounds(fleet.TagCenter(pirate), new Vector3(0.86f, 2.12f, 0.86f));
                    if (target.IntersectRay(ray, out float hit) && hit < limit)
                        limit = hit;
                }
            Vector3 point = ray.GetPoint(limit);
            System.Numerics.Vector2 feet = motion.Poses[Local].Feet;
            // X and Z are measured relative to the local pirate's feet, while Y stays in world
            // units.
            return new System.Numerics.Vector3(point.x - feet.X, point.y, point.z - feet.Y);
        }

        private static Color ChartPixel(int x, int y)
        {
            // Works from the centre of the 448-pixel texture. The outer rings, the gold band that
            // is brighter on the upper half, and 48 tick marks come before any map content.
            var spot = new System.Numerics.Vector2(x - 223.5f, y - 223.5f);
            float d = spot.Length();
            if (d > 223f)
                return Color.clear;
            if (d > 218f)
                return Ink;
            if (d > 213f)
                return y > 210 ? Gold : Bronze;
            if (d > 207f)
                return Ink;
            if (d > 197f && Mathf.Cos(Mathf.Atan2(spot.X, spot.Y)*48f) > 0.91f)
                return Edge;
            // Scales the pixel offset into arena coordinates around ArenaCenter.
            spot = Race.ArenaCenter + spot*0.66964287f;
            // Each cache is drawn as three nested discs of radius 9, 14 and 17. The first cache
            // within 17 units decides the colour.
            foreach (System.Numerics.Vector2 cache in Race.Caches)
            {
                float distance = System.Numerics.Vector2.Distance(cache, spot);
                if (distance < 9f)
                    return new Color32(61, 147, 118, 255);
                if (distance < 14f)
                    return new Color32(235, 198, 126, 255);
                if (distance < 17f)
                    return new Color32(35, 112, 122, 255);
            }

            float harbour = System.Numerics.Vector2.Distance(Race.Harbour, spot);
            // The harbour is a ring of radius 15 with a darker fill inside.
            if (Mathf.Abs(harbour - 15f) < 1.5f)
                return Sea;
            if (harbour < 15f)
                return new Color32(22, 111, 107, 255);
            // Grid lines fall every 36 units and are 0.58 units wide in each direction. Everywhere
            // else, the colour darkens with distance from the centre.
            if (!(Mathf.Abs(Mathf.Repeat(spot.X + 18f, 36f) - 18f) < 0.58f || Mathf.Abs(Mathf.Repeat(spot.Y - 12f + 18f, 36f) - 18f) < 0.58f))
                return Color.Lerp(Marine, Ink, d/208f);
            return new Color32(43, 86, 95, 246);
        }
        private Rect HeistMapBounds()
        {
            // The map is 278 units tall when extra info is shown and 158 otherwise, 155 units
            // wider than it is tall, with its bottom 109 above the screen's bottom. When
            // collapsed, the top is at height - 267.
            float side = moreInfo ? 278 : 158;
            return new Rect(21f, height - 109f - side, side + 155f, side);
        }

    }
}
