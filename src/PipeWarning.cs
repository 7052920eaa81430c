/*
 * Builds one stereo clip at runtime from cut time ranges of loaded announcer clips and static,
 * plays it through a single shared AudioSource, and shows matching red subtitles. Play collects
 * clips through Clips and reads each clip's samples once into a per-call cache. It then appends
 * the alert tone, and for each line appends voice or static pieces through Add or AddNoise, pads
 * the line to a reading time and records its length. Those lengths set the subtitle timing in the
 * Subtitles coroutine, which invokes the callback at the end. The static fields persist between
 * calls: the built clip, the speaker and the static read cursor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuameNix {
    /// <summary>A spoken lift warning stitched together from the game's announcer clips,
    /// with static and an alert tone, shown as red subtitles while it plays.</summary>
    internal static class PipeWarning {
        /// <summary>
        /// A cut of clip from 'from' to 'to' seconds; with a null clip only the difference is used,
        /// as a length of static.
        /// </summary>
        private struct Bit {
            public string clip; public float from, to;  // clip == null: static for to - from seconds
            public Bit(string clip, float from, float to) { this.clip = clip; this.from = from; this.to = to; }
        }
        private static Bit W(string clip, float from, float to) { return new Bit(clip, from, to); }
        /// <summary>
        /// Because from is 0, AddNoise receives to - from, which is exactly the requested seconds.
        /// </summary>
        private static Bit X(float seconds) { return new Bit(null, 0f, seconds); }

        private const string Tone  = "ann_alert";
        private const string Noise = "ANN_EmergencyActivationProtocols_Corrupt";
        private const string Seal  = "ANN_Event_PHI_SealReadyFinal";
        private const string Start = "ANN_Event_PHI_SealStart";
        private const string Locks = "ANN_Event_PHI_SecurityLocksStillInPlace";
        private const string Door  = "ANN_HydraulicDoor";
        private const string Evac  = "ANN_M3_EventElevator_Evacuate";
        private const string Fog   = "ANN_Event_Fog_Start_02";
        private const string Waste = "ANN_WasteDisposal";
        private const string Drones = "ANN_Event_Drones_01";
        private const string Valves = "ANN_Chimney_AlertTempValves";
        /// <summary>
        /// Bits reused by several lines, so each appears in the mix as often as a line lists it.
        /// </summary>
        private static readonly Bit Error = W(Start, 36.68f, 37f);
        private static readonly Bit Maintenance = W(Waste, 7.76f, 8.58f);
        private static readonly Bit BrakeWord = W(Evac, 1.84f, 2.24f);

        private static readonly (string, Bit[])[] Lines = {
            ("Alert: Emergency personnel lift requested.",
                new[] { W(Locks, 6.96f, 8f), W(Seal, 8.41f, 10.75f), W(Fog, 13.72f, 14.72f) }),
            ("Lift is parked at Habitation Yellow. Recalling.",
                new[] { W(Evac, 6.05f, 6.74f), X(1.0f), W(Locks, 1.42f, 2.82f), X(1.0f) }),
            ("Error: Drive motor not responding.",
                new[] { Error, X(2.4f) }),
            ("Hydraulic brakes have engaged for your safety.",
                new[] { W(Door, 0.08f, 0.7f), BrakeWord, X(0.4f), W(Start, 10.3f, 10.92f), W(Drones, 7.7f, 9.12f) }),
            ("Contacting maintenance.",
                new[] { W(Start, 25.22f, 26.04f), Maintenance }),
            ("Error: Maintenance is missing.",
                new[] { Error, Maintenance, W(Start, 23.76f, 24.6f) }),
            ("Manual descent will be required.",
                new[] { W(Locks, 12.84f, 13.54f), X(0.7f), W(Locks, 14.19f, 15.85f) }),
            ("Please release the brake valves to continue.",
                new[] { W(Locks, 3.7f, 4.15f), X(0.8f), BrakeWord, W(Valves, 3.0f, 3.5f), X(1.1f) }),
            ("Have a good day.",
                new[] { W(Seal, 11.32f, 13.1f) }),
        };
        /// <summary>
        /// Lines[7] is read during static initialization, which works because Lines is declared
        /// above ShortLines and is initialized first in textual order.
        /// </summary>
        private static readonly (string, Bit[])[] ShortLines = {
            ("Error: Elevator security locks are still in place.",
                new[] { Error, W(Locks, 8.87f, 12.6f) }),
            Lines[7],
        };

        /// <summary>
        /// Every source clip must be 44100 Hz stereo, or load rejects it; all sample buffers are
        /// interleaved, so a frame is Channels floats.
        /// </summary>
        private const int Rate = 44100, Channels = 2;
        private const float Fade = 0.008f;                       // seconds at each voice edge
        private const float LineGap = 0.25f;                     // silence between lines
        /// <summary>
        /// Target audio length of a line; "Have a good day." has 16 characters, giving 0.5 + 16 *
        /// 0.065 = 1.54 s.
        /// </summary>
        private const float ReadBase = 0.5f, ReadPerLetter = 0.065f;
        private const float NoiseFrom = 1.5f, NoiseTo = 12.7f;   // safe static stretch inside Noise
        private const float VoiceLevel = 0.20f, NoiseLevel = 0.30f, ToneLevel = 0.16f;
        /// <summary>
        /// Caps the normalizing gain in Add.
        /// </summary>
        private const float MostGain = 6f;                       // at most this much louder
        /// <summary>
        /// Threshold of the soft clip in Limit; magnitudes at or below it pass unchanged.
        /// </summary>
        private const float LimitFrom = 0.7f;

        /// <summary>
        /// Clip from the previous Play, destroyed before a new one is made.
        /// </summary>
        private static AudioClip made;
        private static AudioSource speaker;
        /// <summary>
        /// Read cursor in seconds inside the static clip, advanced by AddNoise so successive gaps
        /// use different stretches.
        /// </summary>
        private static float noiseAt;

        /// <summary>True while the warning is playing.</summary>
        public static bool Busy { get { return speaker != null && speaker.isPlaying; } }

        /// <summary>Load the source clips' audio data ahead of time.</summary>
        public static void Prepare() {
            // Only clips currently found in memory are loaded; names with no matching clip are
            // skipped silently.
            foreach (AudioClip c in Clips().Values)
                if (c.loadState != AudioDataLoadState.Loaded) c.LoadAudioData();
        }

        /// <summary>
        /// Gathers every clip name used by either table, plus the tone and static, and searches all
        /// loaded AudioClip objects. GroupBy keeps the first clip per name, so duplicate names
        /// don't make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, AudioClip> Clips() {
            var names = new HashSet<string>(
                from l in Lines.Concat(ShortLines)
                from b in l.Item2 where b.clip != null select b.clip);
            names.Add(Tone);
            names.Add(Noise);
            return Resources.FindObjectsOfTypeAll<AudioClip>()
                .Where(c => c != null && names.Contains(c.name))
                .GroupBy(c => c.name).ToDictionary(g => g.Key, g => g.First());
        }

        /// <summary>Play the warning and show its subtitles, then call <paramref name="done"/>.
        /// If the audio can't be built, only the subtitles are shown.
        /// <paramref name="brief"/> picks the shorter warning.</summary>
        public static void Play(Action done = null, bool brief = false) {
            var lines = brief ? ShortLines : Lines;
            var lengths = new float[lines.Length];
            // Stays 0 if the build fails early, so the subtitles then start without waiting.
            float toneLength = 0f;
            try {
                var clips = Clips();
                var data = new Dictionary<string, float[]>();
                // Caches nulls too, so a clip that can't be read is warned about once per Play
                // instead of once per bit.
                float[] load(string name) {
                    if (data.TryGetValue(name, out float[] cached)) return cached;
                    float[] samples = null;
                    if (clips.TryGetValue(name, out AudioClip c) && c.frequency == Rate && c.channels == Channels) {
                        if (c.loadState != AudioDataLoadState.Loaded) c.LoadAudioData();
                        var buf = new float[c.samples * Channels];
                        // Samples are kept only if the data is loaded now and GetData succeeds.
                        if (c.loadState == AudioDataLoadState.Loaded && c.GetData(buf, 0)) samples = buf;
                    }
                    if (samples == null)
                        ArenaPlugin.Log.LogWarning("PipeWarning: can't read clip '" + name + "'");
                    return data[name] = samples;
                }

                var mix = new List<float>();
                float[] noise = load(Noise);
                float[] bleep = load(Tone);
                if (bleep != null) Add(mix, bleep, 0f, bleep.Length / (float)(Rate * Channels), ToneLevel);
                toneLength = Seconds(mix);
                // Resetting the cursor makes each build take its static from the same stretches.
                noiseAt = NoiseFrom;
                for (int i = 0; i < lines.Length; i++) {
                    float at = Seconds(mix);
                    foreach (Bit b in lines[i].Item2) {
                        float[] src = b.clip != null ? load(b.clip) : null;
                        // A voice bit whose clip can't be read is replaced by static of the same
                        // length.
                        if (src != null) Add(mix, src, b.from, b.to, VoiceLevel);
                        else if (noise != null) AddNoise(mix, noise, b.to - b.from);
                    }
                    // Pad the line out to how long it ought to read for.
                    float read = ReadBase + lines[i].Item1.Length * ReadPerLetter - (Seconds(mix) - at);
                    // Padding is silence of at least LineGap; for "Have a good day." the voice
                    // runs 13.1 - 11.32 = 1.78 s, so read is 1.54 - 1.78 = -0.24 and 0.25 s is
                    // added.
                    mix.AddRange(new float[Mathf.RoundToInt(Mathf.Max(LineGap, read) * Rate) * Channels]);
                    // Includes the padding, so the lengths sum to the clip's length minus the
                    // tone.
                    lengths[i] = Seconds(mix) - at;
                }

                if (made != null) UnityEngine.Object.Destroy(made);
                // Length is in frames, so the interleaved count is divided by Channels.
                made = AudioClip.Create("arena_lift_warning", mix.Count / Channels, Channels, Rate, false);
                made.SetData(mix.ToArray(), 0);

                // The announcer speaker nearest to the player.
                var player = ENT_Player.playerObject;
                var announcers = AnnouncementController.instance != null
                    ? AnnouncementController.instance.announcers : null;
                // Only called when player is non-null, because the Where filter drops every
                // announcer when player is null, leaving nearest null.
                float near(AnnouncementSource a) {
                    return Vector3.Distance(a.transform.position, player.transform.position);
                }
                AnnouncementSource nearest = announcers == null ? null
                    : announcers.Where(a => a != null && player != null).OrderBy(near).FirstOrDefault();

                // One source for everything, so the public address system never talks over
                // itself if a window triggers while the warning is still playing.
                if (speaker == null) {
                    var go = new GameObject("arena_warning_speaker");
                    go.transform.SetParent(CL_GameManager.gMan.transform, false);
                    speaker = go.AddComponent<AudioSource>();
                    speaker.playOnAwake = false;
                    speaker.spatialBlend = 0f;
                }
                // Routes the warning through the nearest announcer's mixer group; with no
                // announcer or no AudioSource, the group is null and the default output is used.
                speaker.outputAudioMixerGroup = nearest != null
                    ? nearest.GetComponent<AudioSource>()?.outputAudioMixerGroup : null;
                speaker.clip = made;
                speaker.volume = 1f;
                speaker.Play();
                ArenaPlugin.Log.LogInfo($"PipeWarning: {Seconds(mix):0.#} s on {nearest?.name ?? "no announcer"}'s channel");
            } catch (Exception ex) {
                // Zeroed lengths make Subtitles fall back to its own per-line estimates.
                ArenaPlugin.Log.LogWarning("PipeWarning: " + ex.Message + ", subtitles only");
                for (int i = 0; i < lines.Length; i++) lengths[i] = 0f;
            }
            // Runs on the game manager in both paths, so subtitles and the callback happen even
            // without audio.
            CL_GameManager.gMan.StartCoroutine(Subtitles(lines, toneLength, lengths, done));
        }

        private static float Seconds(List<float> mix) { return mix.Count / (float)(Rate * Channels); }

        private static void Add(List<float> mix, float[] from, float start, float end, float level) {
            // Frame indices clamped to the clip; b is never below a, so an inverted range adds
            // nothing.
            int a = Mathf.Clamp(Mathf.RoundToInt(start * Rate), 0, from.Length / Channels);
            int b = Mathf.Clamp(Mathf.RoundToInt(end * Rate), a, from.Length / Channels);
            double sum = 0;
            for (int i = a * Channels; i < b * Channels; i++) sum += from[i] * from[i];
            // RMS over all samples of the cut, both channels.
            float rms = b > a ? Mathf.Sqrt((float)(sum / ((b - a) * Channels))) : 0f;
            // Normalizes the cut to the target level: an RMS of 0.05 at level 0.2 gives gain 4,
            // while an RMS of 0.02 would give 10 and is capped at 6; a silent cut keeps gain 1.
            float gain = rms > 0f ? Mathf.Min(level / rms, MostGain) : 1f;  // quietest delivery cannot go to full
            // 8 ms at 44100 Hz is 352.8 frames.
            var ramp = Rate * Fade;
            for (int f = a; f < b; f++) {
                // Linear fade in and out over the ramp at each edge, so the first and last frames
                // of every cut are silent and joins don't click.
                float x = gain * Mathf.Clamp01(Mathf.Min(f - a, b - f - 1) / ramp);
                for (int c = 0; c < Channels; c++) mix.Add(Limit(from[f * Channels + c] * x));
            }
        }

        /// <summary>Soft clip: linear until 'LimitFrom', then eased toward 1.</summary>
        internal static float Limit(float x) {
            float s = Mathf.Abs(x);
            if (s <= LimitFrom) return x;
            float span = NoiseLevel;  // headroom between LimitFrom and 1
            // Eases toward LimitFrom + NoiseLevel, which is 1.0 with the current values; x = 0.9
            // gives 0.7 + 0.3 * (1 - e^(-0.667)) ≈ 0.846.
            return Mathf.Sign(x) * (LimitFrom + span * (1 - Mathf.Exp(-(s - LimitFrom) / span)));
        }

        /// <summary>Cut a stretch straight from the static, in order, wrapping back to the
        /// start of the usable stretch when it runs out.</summary>
        private static void AddNoise(List<float> mix, float[] noise, float seconds) {
            // With noiseAt at 12.0, a 1.0 s request would end at 13.0, past 12.7, so it starts
            // again at 1.5.
            if (noiseAt + seconds > NoiseTo) noiseAt = NoiseFrom;  // wrap instead
            Add(mix, noise, noiseAt, noiseAt + seconds, NoiseLevel);
            noiseAt += seconds;
        }

        private static IEnumerator Subtitles((string, Bit[])[] lines, float wait, float[] lengths, Action done) {
            // Holds the subtitles back while the alert tone plays.
            if (wait > 0f) yield return new WaitForSeconds(wait);
            var bits = new List<string>();
            float total = 0f;
            for (int i = 0; i < lines.Length; i++) {
                string text = "<color=red>" + lines[i].Item1;
                // Fallback duration from the tagged text's length; "<color=red>Have a good day."
                // has 27 characters, giving 3.5 s.
                float est = text.Length * 0.1f + 0.8f;
                // The delay tag holds the line's audio length minus that estimate, formatted with
                // an invariant culture so the decimal point is always a dot.
                string delayed = lengths[i] > 0f
                    ? "<delay=" + (lengths[i] - est).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ">" : "";
                bits.Add(delayed + text);
                // The total follows the audio lengths when they exist, otherwise the estimates.
                total += lengths[i] > 0f ? lengths[i] : est;
            }
            // All lines are shown by one call, separated by line breaks.
            CL_UIManager.ShowSubtitle(string.Join("<br>", bits), "");
            yield return new WaitForSeconds(total);
            // The callback fires once the summed time has passed, whether or not audio played.
            done?.Invoke();
        }
    }
}
