/*
 * Synthesises every game sound into float sample buffers at 22050 samples per second. Each
 * generator uses a fixed-seed random generator, so each call returns the same audio. Compose
 * builds a looping band piece as four tracks. For each bar it places accompaniment, drums and tune
 * through Note, Drum and Shaker, which add into shared buffers and wrap past the end; Room then
 * adds echo taps and Normalize scales each track. Sea, Thunder, Knock, Creak and Vocal each build
 * one standalone clip and normalize it, and Vocal shapes a pulsed source through Formant
 * resonators.
 */
using System;

namespace Regatta
{
    internal static class RegattaSounds
    {
        /// <summary>
        /// Sample rate shared by every generator; all time values and Formant.Tune divide by it.
        /// </summary>
        public const int Rate = 22050;
        /// <summary>
        /// Samples per eighth note; 3920 / 22050 is about 0.178 s.
        /// </summary>
        const int Eighth = 3920;
        /// <summary>
        /// 3 × 3920 / 22050 is about 0.533 s.
        /// </summary>
        public const double Beat = 3.0 * Eighth / Rate;   // three eighths
        /// <summary>
        /// Loop length: 32 bars of six eighths, 752,640 samples or about 34.1 s; every write in
        /// Compose wraps modulo this.
        /// </summary>
        const int Length = 32 * 6 * Eighth;
        enum Instrument { Bass, Lute, Fiddle, Whistle }

        const float Tau = 2 * MathF.PI;
        /// <summary>
        /// Sine of a phase given in whole turns, so Sine(0.25f) is 1.
        /// </summary>
        static float Sine(float turns) => MathF.Sin(Tau * turns);

        /// <summary>
        /// Uniform white noise in [-1, 1) from the given generator, advancing it one step.
        /// </summary>
        static float Noise(Random random)
        {
            return (float)random.NextDouble() * 2 - 1;
        }

        /// <summary>
        /// Clamps to [0, 1]; fed with scaled ramps it gives linear fades, e.g. Envelope(i / 44f)
        /// reaches full level after 44 samples.
        /// </summary>
        static float Envelope(float v) => Math.Clamp(v, 0, 1);

        /// <summary>
        /// Builds the loop bar by bar, six eighths per bar in two groups of three. Returns lute
        /// (which also carries the bass), fiddle, drum and echo, in that order.
        /// </summary>
        public static float[][] Compose()
        {
            var lute = new float[Length];
            var fiddle = new float[Length];
            var drum = new float[Length];
            var echo = new float[Length];
            // One six-character string per bar, one character per eighth: a letter starts a tune
            // note, '.' extends the previous note and '-' is a rest that also ends a tie.
            var parts = new[]{
                "D.ADFA", "G.E.CG", "F.DFB.", "A..-GA", "d.AFGF", "E.GCEG", "FD.BGA", "E..X..",
                "D.FA.d", "C.GE.G", "B.FD.F", "A..-GA", "d.edAF", "GA.CEG", "A.GEX.", "d..-ef",
                "f.ACf.", "e.GCe.", "d.FAd.", "BG.DGB", "A.Cf.e", "deeC.G", "FBD.FB", "A..-GX",
                "d.Af.d", "e.CG.E", "F.Df.d", "X.EA.G", "F.ADFA", "G.BdBG", "AE.XEG", "d..-AD"
            };
            // Accompaniment root per bar as a MIDI number; the loop runs over this array and
            // indexes parts by the same bar, so the two must have equal counts.
            var lowD = new[]{50, 48, 46, 45, 50, 48, 46, 45, 50, 48, 46, 45, 50, 48, 45, 50,
                              53, 48, 50, 55, 53, 48, 46, 45, 50, 48, 46, 45, 50, 55, 45, 50};
            // Tune pitches indexed by a letter's position in the lookup string used below.
            var pitches = new[]{62, 64, 65, 67, 69, 70, 72, 73, 74, 76, 77};
            var rng = new Random(493);

            for (int bar = 0; bar < lowD.Length; bar++)
            {
                // Sample offset of the bar; bar 31 starts at 31 × 23520 = 729,120.
                int at = bar * 6 * Eighth;
                int root = lowD[bar];
                // fifth is root + 3 when the root is 50 or 55 and root + 4 otherwise; e.g. root 48
                // gives 52.
                int fifth = root + (root is 50 or 55 ? 3 : 4);
                int[] chord = {root, root + 7, fifth + 12, root + 12, root + 7, fifth + 12};
                // Odd bars put root + 12 and root + 7 at positions 2 and 5, so consecutive bars
                // differ.
                if ((bar & 1) != 0) (chord[2], chord[5]) = (root + 12, root + 7);
                for (int e = 0; e < 6; e++)
                {
                    // The middle eighth of each group lands 92 samples late, and every eighth gets
                    // 0–54 samples of jitter; the order of rng calls here fixes all later random
                    // draws.
                    int start = at + e * Eighth + (e % 3 == 1 ? 92 : 0) + rng.Next(0, 55);
                    bool downbeat = e % 3 == 0;
                    Note(lute, Instrument.Lute, start, chord[e], 2.4f, downbeat ? 0.35f : 0.22f);
                    if (downbeat)
                    {
                        // Bass sounds an octave below the root on the first beat and a fourth
                        // below on the second, e.g. root 50 gives 38 then 45.
                        Note(lute, Instrument.Bass, start, root - (e == 0 ? 12 : 5), 2.85f, 0.34f);
                        Note(echo, Instrument.Lute, start + 105, fifth + 12, 1.6f, 0.19f);
                        Note(echo, Instrument.Lute, start + 195, root + 19, 1.4f, 0.16f);
                        // Heavy 71 Hz hit on beat one and a lighter 143 Hz hit on beat two; Drum
                        // gives the low one little snare noise.
                        Drum(drum, rng, start, e == 0 ? 71 : 143, e == 0 ? 0.74f : 0.48f);
                    }
                    // Shakes on eighths 0, 2, 3 and 5, quieter on the downbeats.
                    if (e == 2 || e == 5 || downbeat)
                        Shaker(drum, rng, start, downbeat ? 0.15f : 0.24f);
                    // Off-beat echo hits fall on eighth 2 of every bar and on every off-beat of
                    // each fourth bar, pitched 171 - 12e, e.g. 147 Hz on eighth 2.
                    if (!downbeat && (e == 2 || bar % 4 == 3))
                    {
                        Drum(echo, rng, start, 171 - e * 12, 0.31f);
                    }
                    char sheet = parts[bar][e];
                    // Rests and tie marks start nothing; the note before a tie already covers its
                    // length.
                    if (sheet is '.' or '-') continue;
                    int ties = 1;
                    // Counts the following '.' characters within the bar; for "A..-GA" the A at
                    // eighth 0 gets ties = 3 and stops at '-'.
                    for (; e + ties < 6 && parts[bar][e + ties] == '.'; ties++) { }
                    // The letter's position in this string picks the pitch, e.g. 'X' is index 7,
                    // giving 73.
                    int pitch = pitches[@"DEFGABCXdef".IndexOf(sheet)];
                    // Length is slightly under whole eighths, leaving a small gap before the next
                    // note.
                    Note(fiddle, Instrument.Fiddle, start, pitch, ties * 0.97f, downbeat ? 0.42f : 0.32f);
                    // && binds tighter than ||: every note in the third and fourth bar of each
                    // four-bar group is doubled, plus downbeat notes from bar 16 on, an octave up
                    // and 95 samples late.
                    if (bar % 4 >= 2 || bar >= 16 && downbeat)
                        Note(echo, Instrument.Whistle, start + 95, pitch + 12, ties * 0.9f, 0.21f);
                }
            }
            // Each track gets its own echo level; Room then rescales it to a .47 peak.
            Room(lute, 0.17f);
            Room(fiddle, 0.24f);
            Room(drum, 0.09f);
            Room(echo, 0.20f);
            return new[] { lute, fiddle, drum, echo };
        }

        /// <summary>
        /// Adds one synthesised note into track starting at sample at, summing rather than
        /// overwriting. midi 69 gives 440 Hz with one semitone per step, so 62 is about 293.7 Hz.
        /// length is in eighths, so 2.4 lasts 9408 samples.
        /// </summary>
        static void Note(float[] track, Instrument voice, int at, int midi, float length, float gain)
        {
            float hz = 440 * MathF.Pow(2, (midi - 69) / 12f);
            float phase = 0;
            int total = (int)(length * Eighth);
            for (int i = 0; i < total; i++)
            {
                float time = i / (float)Rate;
                // Fiddle and whistle get a 5.3 Hz pitch wobble of ±0.4%, faded in over the first
                // 1/11 s.
                float breeze = voice is Instrument.Fiddle or Instrument.Whistle
                    ? .004f * Sine(5.3f * time) * Envelope(time * 11)
                    : 0;
                // Phase is kept in turns and wrapped below 1 so it never grows with note length.
                phase += hz / Rate * (1 + breeze);
                if (phase >= 1) phase -= 1;
                float p = Sine(phase);
                // Each voice mixes harmonics of one phase. Lute and bass decay exponentially, with
                // the lute's upper harmonics dying faster; the fiddle holds with a slow level
                // swell; any other voice, here the whistle, is a near-pure tone.
                float raw = voice switch
                {
                    Instrument.Lute =>
                        MathF.Exp(-6 * time) * (p + .37f * Sine(2 * phase)
                            + MathF.Exp(-22 * time) * (.45f * Sine(3 * phase)
                                                     + .24f * Sine(5 * phase))),
                    Instrument.Bass =>
                        MathF.Exp(-3.3f * time) * (p + .49f * Sine(2 * phase)
                                                   + .22f * Sine(3 * phase)),
                    Instrument.Fiddle =>
                        (.84f + .16f * Sine(5 * time)) * (.76f * p + .39f * Sine(2 * phase)
                            + .27f * Sine(3 * phase) + .11f * Sine(5 * phase)
                            + .18f * Sine(phase + time * 1.25f)),
                    _ => p + .09f * Sine(2 * phase),
                };
                // Attack of 44 samples for lute and 385 for other voices, and an 800-sample fade
                // at the note's end to avoid clicks.
                float envelope = Envelope(i / (float)(voice == Instrument.Lute ? 44 : 385))
                               * Envelope((total - i) / 800f);
                // Wrapping modulo Length lets notes from the last bars spill into the start, so
                // the loop seam stays continuous.
                track[(at + i) % Length] += gain * envelope * raw;
            }
        }

        /// <summary>
        /// Adds a 6700-sample (about 0.3 s) drum hit at sample at, wrapping like Note. Pitch starts
        /// at 2.46 times hz and drops toward hz within tens of milliseconds. An hz under 90 scales
        /// the snare noise to .2 instead of 1.24.
        /// </summary>
        static void Drum(float[] dst, Random rng, int at, float hz, float gain)
        {
            float phase = 0, smooth = 0;
            for (int i = 0; i < 6700; i++)
            {
                float time = i / (float)Rate;
                phase += hz / Rate * (1 + 1.46f * MathF.Exp(-55 * time));
                // One-pole low-pass of white noise forms the snare rattle.
                smooth += .54f * (Noise(rng) - smooth);
                float body = Sine(phase) + .21f * Sine(1.64f * phase);
                float snare = smooth * (hz < 90 ? .2f : 1.24f) * MathF.Exp(-21 * time);
                // i * 0.03 ramps the hit in over about 33 samples, avoiding a click at onset.
                dst[(at + i) % Length] += gain * Envelope(i * 0.03f)
                                        * (body * MathF.Exp(-17 * time) + snare);
            }
        }

        /// <summary>
        /// Adds a 2400-sample hiss. Differencing successive noise samples removes low frequencies;
        /// it has a 90-sample attack and a 520-sample decay constant.
        /// </summary>
        static void Shaker(float[] dst, Random rng, int at, float gain)
        {
            float before = 0;
            for (int i = 0; i < 2400; i++)
            {
                float current = Noise(rng);
                dst[(at + i) % Length] += gain * (current - before)
                                        * Envelope(i / 90f) * MathF.Exp(-i / 520f);
                before = current;
            }
        }

        /// <summary>
        /// Adds three weighted copies delayed by 1139, 1973 and 3941 samples, then normalizes to
        /// .47.
        /// </summary>
        static void Room(float[] samples, float wet)
        {
            // Taps read this unmodified copy, so echoes do not feed back into later echoes.
            float[] copy = (float[])samples.Clone();
            for (int i = 0; i < samples.Length; i++)
                samples[i] += wet * (copy[(i + samples.Length - 1139) % samples.Length]
                                   + .63f * copy[(i + samples.Length - 1973) % samples.Length]
                                   + .36f * copy[(i + samples.Length - 3941) % samples.Length]);
            Normalize(samples, .47f);
        }

        /// <summary>
        /// Scales the buffer in place so its largest absolute value equals peak, and returns the
        /// same array. The .001 floor avoids dividing by zero, so an all-silent buffer stays
        /// silent.
        /// </summary>
        static float[] Normalize(float[] samples, float peak)
        {
            float loudest = .001f;
            foreach (float v in samples) loudest = MathF.Max(loudest, MathF.Abs(v));
            for (int i = 0; i < samples.Length; i++) samples[i] *= peak / loudest;
            return samples;
        }

        /// <summary>
        /// Builds a looping sea bed: 7 s of bright foam or 11 s of deeper surf, each with its own
        /// seed. Three one-pole low-passes of one noise source give dark, soft and bright bands,
        /// and three slow sines make the level swell.
        /// </summary>
        public static float[] Sea(bool foam)
        {
            var random = new Random(foam ? 852 : 853);
            int length = Rate * (foam ? 7 : 11), seam = 11025;
            var wave = new float[length];
            float dark = 0, soft = 0, bright = 0;
            // Runs half a second past the end so the overrun can be blended into the start.
            for (int i = 0; i < length + seam; i++)
            {
                float time = i / (float)Rate, fresh = Noise(random);
                dark += .025f * (fresh - dark);
                soft += .15f * (fresh - soft);
                bright += .48f * (fresh - bright);
                float swell = .57f + .19f * Sine(time * .32f) + .13f * Sine(time * .77f)
                            + .1f * Sine(time * .15f);
                float current = swell * (foam
                    ? .38f * (bright - soft) + .42f * soft : dark + .23f * soft + .055f * bright);
                if (i < length) wave[i] = current;
                else { float t = (i - length) / (float)seam; wave[i - length] = wave[i - length] * t + current * (1 - t); }
            }
            return Normalize(wave, .47f);
        }

        /// <summary>
        /// 0.9 s thunder clap. A pitch sweep from 142 Hz toward 48 Hz with detuned overtones forms
        /// the rumble, slower filtered noise forms the tail, and raw noise decaying at rate 83
        /// forms the crack.
        /// </summary>
        public static float[] Thunder()
        {
            var random = new Random(117);
            var wave = new float[Rate * 9 / 10];
            float before = 0, smooth = 0, phase = 0;
            for (int i = 0; i < wave.Length; i++)
            {
                float time = i / (float)Rate, fresh = Noise(random);
                before += .18f * (fresh - before);
                smooth += .025f * (before - smooth);
                phase += (48 + 94 * MathF.Exp(-28 * time)) / Rate;
                float rumble = (Sine(phase) + .5f * Sine(phase * 2.03f)
                              + .3f * Sine(phase * 3.12f) + 4 * before) * MathF.Exp(-9 * time);
                float tail = 6 * smooth * MathF.Exp(-4.7f * time);
                float crack = fresh * 1.45f * MathF.Exp(-83 * time);
                // Attack of about 1.5 ms (1/650 s) and a 540-sample fade at the end.
                wave[i] = (rumble + tail + crack) * Envelope(time * 650)
                        * Envelope((wave.Length - i) / 540f);
            }
            return Normalize(wave, .86f);
        }

        /// <summary>
        /// 0.2 s knock at hz with partials at 1.73 and 3.8 times hz. seed changes only the splinter
        /// noise, so different seeds give variants at the same pitch.
        /// </summary>
        public static float[] Knock(float hz, int seed)
        {
            var random = new Random(seed);
            var wave = new float[Rate / 5];
            for (int i = 0; i < wave.Length; i++)
            {
                float time = i / (float)Rate;
                float tone = Sine(hz * time) + .56f * Sine(1.73f * hz * time)
                           + .27f * Sine(3.8f * hz * time);
                float splinter = Noise(random) * MathF.Exp(-170 * time);
                wave[i] = Envelope(i * .05f) * (tone * MathF.Exp(-33 * time) + splinter);
            }
            return Normalize(wave, .53f);
        }

        /// <summary>
        /// 1.36 s creak whose pitch climbs from about 84 to 148 Hz as mix goes from 0 to 1, wobbled
        /// by a slow sine and filtered noise. It fades in over the first quarter and out over the
        /// last third.
        /// </summary>
        public static float[] Creak()
        {
            var random = new Random(303);
            var wave = new float[(int)(Rate * 1.36f)];
            float phase = 0, grain = 0;
            for (int i = 0; i < wave.Length; i++)
            {
                float mix = i / (float)wave.Length;
                grain += .052f * (Noise(random) - grain);
                phase += (84 + 64 * mix + 11 * Sine(3 * mix) + 28 * grain) / Rate;
                float body = Sine(phase) + .52f * Sine(phase * 2.1f) + .32f * Sine(phase * 4.2f);
                float groan = .46f + .32f * Sine(mix * 9) + .19f * Sine(mix * 24);
                wave[i] = Envelope(mix * 4) * Envelope((1 - mix) * 3) * groan
                        * (body + .6f * grain);
            }
            return Normalize(wave, .36f);
        }

        /// <summary>
        /// Builds a crowd voice: cues 0–3 have their own lengths, and any other value gives the 1.6
        /// s four-voice clip. Each call to Call adds one syllable at an offset in seconds, and that
        /// offset plus its length must fit in the buffer. The final echo reads samples it has
        /// already echoed, so each 1063-sample repeat repeats again at .17 of its level.
        /// </summary>
        public static float[] Vocal(int cue)
        {
            const int Format = Rate;
            var rng = new Random(200 + cue);
            var samples = new float[(int)((cue switch { 0 => .66f, 1 => .35f, 2 => .24f, 3 => .71f, _ => 1.6f })
                                          * Format)];
            // pitch is the base in Hz; lift is a rise peaking mid-syllable; fall is a linear drop
            // by the end; mouth is the opening that moves the two lower resonances.
            void Call(float offset, float seconds, float pitch, float lift, float fall, float mouth)
            {
                var roof = new Formant();
                var reed = new Formant();
                var cavity = new Formant();
                // This resonance stays fixed, while roof and reed retune from the mouth opening.
                cavity.Tune(2540, 178);
                int length = (int)(seconds * Format);
                float phase = 0, before = 0, grain = 0;
                for (int i = 0; i < length; i++)
                {
                    float moment = i / (float)length;
                    // Cues 0 and 4 open gradually and voice almost at once; the others open fully
                    // and start voicing later.
                    bool decay = cue == 0 || cue == 4;
                    float open = mouth * (decay
                        ? .14f + .86f * Envelope(moment * 3) : 1) * Envelope(2.7f - 2.3f * moment);
                    // Retunes every 32 samples; Tune leaves last and prior untouched, so output
                    // stays continuous across retunes.
                    if (i % 32 == 0)
                    {
                        roof.Tune(340 + open * 445, 90);
                        reed.Tune(830 + open * (cue == 3 ? 760 : 520), 138);
                    }
                    float fresh = Noise(rng);
                    grain += .03f * (fresh - grain);
                    float here = pitch + lift * MathF.Sin(moment * 3.12f) - fall * moment
                               + 4 * Sine(4 * moment) + (decay ? 55 : 94) * grain;
                    phase += here / Format;
                    if (phase >= 1) phase -= 1;
                    // Pulse source: half a sine over the first 44% of each period, then silence.
                    float voiced = phase < .44f ? Sine(phase / .88f) : 0;
                    float buzz = Envelope((moment - (decay ? .02f : .16f)) * 12)
                               * Envelope((.94f - moment) * 6);
                    float throb = .87f + .13f * Sine(moment * (decay ? 3 : 7));
                    // Differences of the pulse, scaled by 18, drive the resonators while voicing
                    // is on; noise fills the breathy start and end where buzz is low.
                    float source = (voiced - before) * 18 * buzz * throb
                                 + fresh * (.1f + 1.75f * (1 - buzz) + (decay ? .05f : .12f));
                    before = voiced;
                    float sound = roof.Filter(source) + .58f * reed.Filter(source)
                                + .25f * cavity.Filter(source);
                    float window = Envelope(22 * moment)
                                 * Envelope((1 - moment) * 3.6f);
                    // Writes from the offset's sample index, so several syllables overlap and sum.
                    samples[(int)(offset * Format) + i] += window *
                        (sound + .022f * voiced * buzz + .025f * fresh * (1 - buzz));
                }
            }
            // Each cue is a fixed set of syllables: cue 3 has three quick calls, and the default
            // has four overlapping voices at different pitches.
            switch (cue)
            {
                case 0: Call(.01f, .61f, 141, 144, -17, .56f); break;
                case 1: Call(0, .32f, 136, 17, 63, .75f); break;
                case 2: Call(0, .23f, 142, 71, 25, .9f); break;
                case 3: Call(0, .19f, 186, 43, 55, .98f);
                        Call(.192f, .166f, 160, 26, 44, 1); Call(.374f, .303f, 165, 26, 57, .92f); break;
                default: Call(0, .94f, 136, 73, 31, .95f); Call(.095f, 1.22f, 184, 98, -19, .54f);
                         Call(.23f, .86f, 108, 51, 27, .85f); Call(.59f, .93f, 152, 142, 27, .38f); break;
            }
            // Delayed echo tail.
            for (int i = 1063; i < samples.Length; i++)
                samples[i] += .17f * samples[i - 1063] * Envelope((samples.Length - i) / 550f);
            return Normalize(samples, .52f);
        }

        // A two-pole resonator used as a vocal formant.
        struct Formant
        {
            /// <summary>
            /// feedback and damping are pole coefficients set by Tune; last and prior hold the two
            /// previous outputs.
            /// </summary>
            float feedback, damping, gain, last, prior;

            public void Tune(float hz, float bandwidth)
            {
                // Pole radius falls as bandwidth grows, e.g. 90 Hz gives about .987, so wider
                // bands ring for a shorter time.
                float radius = MathF.Exp(-MathF.PI * bandwidth / Rate);
                feedback = 2 * radius * MathF.Cos(Tau * hz / Rate);
                damping = radius * radius;
                gain = (1 - radius) * MathF.Sin(Tau * hz / Rate);
            }

            /// <summary>
            /// Two-pole recurrence: each output mixes the input with the two previous outputs,
            /// starting from zero in a new Formant.
            /// </summary>
            public float Filter(float sample)
            {
                float output = feedback * last - damping * prior + gain * sample;
                prior = last;
                last = output;
                return output;
            }
        }
    }
}
