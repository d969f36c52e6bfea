/*
 * Streams a live stereo mix to the Windows waveOut device on a background thread, and renders WAV
 * previews and self-checks offline with the same Mixer. Game code calls PlayChatBubble or
 * PlayMotion, which push cues into a concurrent queue. The worker in Stream drains that queue into
 * the Mixer each time it refills one of five rotating buffers, mixing with the current Field,
 * Volumes and Suspended values, which are volatile because both threads read them. Dispose sets
 * stop and joins the worker, whose finally block resets, unprepares and closes the device.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace JalriNia {
    sealed class Soundscape : IDisposable {
        /// <summary>
        /// Frames per second; with two 16-bit channels each frame is 4 bytes, which is why ByteRate
        /// is Rate * 4 and Block is 4.
        /// </summary>
        const int Rate = 22050;
        /// <summary>
        /// Frames per device buffer: 384 frames is 768 shorts, about 17.4 ms at 22050 Hz, so five
        /// queued buffers hold about 87 ms.
        /// </summary>
        const int Frames = 384;
        const int QueueBuffers = 5;
        /// <summary>
        /// Passed as the waveOutOpen flags so the driver signals the event handle given as the
        /// callback.
        /// </summary>
        const uint CallbackEvent = 0x50000;
        const double FootstepVolume = 0.09;
        /// <summary>
        /// Bit the driver sets in a header's Flags once it has finished playing that buffer.
        /// </summary>
        const uint WhdrDone = 0x00000001;
        /// <summary>
        /// Distance at which a chat bubble's pan reaches full side: pan is offset / 160, so an
        /// offset of 80 pans 0.5.
        /// </summary>
        const double ChatRange = 160;
        static readonly int HeaderSize = Marshal.SizeOf(typeof(WaveHeader));
        /// <summary>
        /// Lets AudioBuffer read Flags straight from unmanaged header memory, which the driver
        /// updates, without marshalling the whole struct.
        /// </summary>
        static readonly int FlagsOffset = (int)Marshal.OffsetOf(typeof(WaveHeader), "Flags");
        readonly Mixer mixer = new Mixer();
        readonly ConcurrentQueue<Cue> pendingCues = new ConcurrentQueue<Cue>();
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        readonly ManualResetEvent bufferReady;
        readonly IntPtr device;
        readonly Thread worker;
        /// <summary>
        /// True only after the device opened, and cleared as soon as the worker leaves Stream for
        /// any reason.
        /// </summary>
        volatile bool available;
        /// <summary>
        /// Set the first time the worker finds a finished buffer; WaitForPlayback polls it.
        /// </summary>
        volatile bool played;
        /// <summary>
        /// Counts the wakes on which the whole ring had already drained.
        /// </summary>
        volatile int exhaustedQueues;
        int nextFootstep;
        public volatile bool Suspended;
        public volatile Acoustics Field;
        volatile SoundVolumes volumes = SoundVolumes.Full;
        /// <summary>
        /// Last setting with any audible channel; ToggleMute restores it.
        /// </summary>
        SoundVolumes lastAudible = SoundVolumes.Full;
        public SoundVolumes Volumes {
            get { return volumes; }
            // Only audible values are remembered, so unmuting never restores silence.
            set { if (value.Any) lastAudible = value; volumes = value; }
        }
        public bool IsSilent { get { return !volumes.Any || Suspended; } }
        public bool Available { get { return available; } }

        /// <summary>
        /// If waveOutOpen fails the constructor returns with available false and worker null: Play
        /// then drops every cue and Dispose skips the Join.
        /// </summary>
        public Soundscape(Acoustics initial = null) {
            Field = initial ?? Acoustics.Silence;
            WaveFormat format = new WaveFormat {
                Tag = 1, Channels = 2, Rate = Rate, ByteRate = Rate * 4,
                Block = 4, Bits = 16
            };
            bufferReady = new ManualResetEvent(false);
            // 0xFFFFFFFF is the wave mapper device id; bufferReady's raw handle is given to the
            // driver, so the event must outlive the open device.
            int opened = waveOutOpen(out device, 0xFFFFFFFF, ref format,
                bufferReady.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero,
                CallbackEvent);
            if (opened != 0) return;
            available = true;
            worker = new Thread(Stream) {
                IsBackground = true, Name = "Take A Walk audio",
                Priority = ThreadPriority.AboveNormal
            };
            worker.Start();
        }

        internal void CycleEnvironmentVolume() {
            // Goes through the Volumes setter so lastAudible stays current.
            Volumes = new SoundVolumes(
                VolumeLevels.Next(volumes.Environment), volumes.Footsteps);
        }
        internal void CycleFootstepVolume() {
            Volumes = new SoundVolumes(
                volumes.Environment, VolumeLevels.Next(volumes.Footsteps));
        }
        internal void ToggleMute() {
            Volumes = volumes.Any ? SoundVolumes.Silent : lastAudible;
        }

        public void PlayChatBubble(double offset) {
            double volume = ChatVolume(offset);
            Play(Recording.Chat, volume, offset / ChatRange);
        }

        // The world reports what it did.  Footstep volume is independent from the
        // environment slider.
        internal void PlayMotion(MotionEvent motion) {
            switch (motion) {
            case MotionEvent.Step:
                // Masking with 3 rotates through four consecutive step recordings; the mask keeps
                // the index in 0..3 even after the counter wraps negative.
                Play(Recording.StepA + (nextFootstep++ & 3), FootstepVolume, 0);
                break;
            case MotionEvent.Jump:
                Play(Recording.Takeoff, 0.36, 0);
                break;
            case MotionEvent.Land:
                Play(Recording.Touchdown, 0.56, 0);
                break;
            }
        }

        internal static double MotionDuration(MotionEvent motion) {
            switch (motion) {
            case MotionEvent.Land: return 0.110;
            case MotionEvent.Jump: return 0.095;
            // Step and any other motion share the 0.140 s duration.
            default: return 0.140;
            }
        }

        /// <summary>
        /// Cues are dropped rather than queued while output is unavailable, suspended or the clip's
        /// channel is at zero, so nothing bursts out after unmuting; volumes is read once so both
        /// channels come from one snapshot.
        /// </summary>
        void Play(Recording clip, double volume, double pan) {
            var mix = volumes;
            int channel = IsFootstep(clip) ? mix.Footsteps : mix.Environment;
            if (available && !Suspended && channel > 0 && volume > 0) {
                pendingCues.Enqueue(new Cue { Clip = clip, Volume = volume, Pan = pan });
            }
        }

        static bool IsFootstep(Recording clip) { return clip >= Recording.StepA && clip <= Recording.StepD; }

        // A performer's bubble decays to nothing at chatting distance.
        static double ChatVolume(double offset) {
            // Scales the square root of Acoustics.Source's value for this offset by 0.58.
            return 0.58 * Math.Sqrt(Acoustics.Source(offset, ChatRange));
        }

        /// <summary>
        /// All five buffers are prepared and queued while the device is paused, then playback
        /// restarts. The loop keeps i on the oldest submitted buffer; since buffers finish in order
        /// it refills from i until it meets one that is not done, then sleeps on stop or
        /// bufferReady. Any failing winmm call returns straight into the finally block.
        /// </summary>
        void Stream() {
            AudioBuffer[] blocks = new AudioBuffer[QueueBuffers];
            try {
                for (int j = 0; j < blocks.Length; j++) {
                    var block = blocks[j] = new AudioBuffer();
                    if (waveOutPrepareHeader(device, block.Header, HeaderSize) != 0) return;
                    block.Prepared = true;
                }
                // Restart is attempted only if the pause succeeded.
                bool paused = waveOutPause(device) == 0;
                foreach (var block in blocks) {
                    if (!Submit(block)) return;
                }
                if (paused && waveOutRestart(device) != 0) return;
                var events = new WaitHandle[] { stop, bufferReady };
                int i = 0;
                // WaitOne(0) polls the stop event without blocking.
                while (!stop.WaitOne(0)) {
                    // Reset comes before the flags are inspected, so a buffer finishing after this
                    // point sets the event again and the next wait returns at once instead of
                    // losing it.
                    bufferReady.Reset();
                    // The most recently submitted buffer has already played:
                    // the whole queue ran dry, so count it before catching up.
                    if ((blocks[(i + blocks.Length - 1) % blocks.Length].Flags & WhdrDone) != 0) {
                        exhaustedQueues++;
                    }
                    // At most one full ring is refilled per wake.
                    for (int tries = 0; tries < blocks.Length; tries++) {
                        var block = blocks[i];
                        if ((block.Flags & WhdrDone) == 0) break;
                        played = true;
                        if (!Submit(block)) return;
                        i = (i + 1) % blocks.Length;
                    }
                    // The 60 ms timeout doubles as a poll of stop and the flags if a signal is
                    // missed.
                    WaitHandle.WaitAny(events, 60);
                }
            } finally {
                // available is cleared first so Play stops queuing; waveOutReset returns pending
                // buffers so they can be unprepared before their memory is freed and the device
                // closed.
                available = false;
                waveOutReset(device);
                // Slots can still be null when preparing failed partway through the first loop.
                foreach (var block in blocks) if (block != null) {
                    if (block.Prepared) waveOutUnprepareHeader(device, block.Header, HeaderSize);
                    block.Dispose();
                }
                waveOutClose(device);
            }
        }

        bool Submit(AudioBuffer buffer) {
            Fill(buffer.Samples);
            return waveOutWrite(device, buffer.Header, HeaderSize) == 0;
        }

        /// <summary>
        /// Pending cues are all handed to the mixer first so they start in this buffer; Suspended
        /// forces silent gains, which the mixer ramps down rather than cutting.
        /// </summary>
        void Fill(short[] samples) {
            Cue cue;
            while (pendingCues.TryDequeue(out cue)) {
                mixer.Trigger(cue.Clip, cue.Volume, cue.Pan);
            }
            var mix = Suspended ? SoundVolumes.Silent : volumes;
            mixer.Fill(samples, Field, mix.Environment / 100.0, mix.Footsteps / 100.0);
        }

        /// <summary>
        /// Joining before disposing bufferReady ensures the worker has closed the device that
        /// signals that event.
        /// </summary>
        public void Dispose() {
            stop.Set();
            if (worker != null) worker.Join();
            if (bufferReady != null) bufferReady.Dispose();
            stop.Dispose();
        }

        // Waits until a queued buffer has actually been played, for at most
        // 750 ms.  This is measured audio playback, not a synthetic delay.
        internal bool WaitForPlayback() {
            var sw = Stopwatch.StartNew();
            while (available && !played && sw.ElapsedMilliseconds < 750) {
                Thread.Sleep(15);
            }
            return available && played;
        }

        internal int ExhaustedQueues { get { return exhaustedQueues; } }

        internal static byte[] PreviewAmbience(SceneElement item) {
            var field = Acoustics.ForAmbience(item);
            return RenderPreview(field, 3.5);
        }

        /// <summary>
        /// Step previews StepA at footstep volume, other motions use 0.56; 0.4 s is 8820 frames
        /// mixed over silence.
        /// </summary>
        internal static byte[] PreviewCue(MotionEvent motion) {
            Recording clip = motion == MotionEvent.Land ? Recording.Touchdown
                : motion == MotionEvent.Jump ? Recording.Takeoff : Recording.StepA;
            var player = new Mixer();
            player.Trigger(clip, motion == MotionEvent.Step ? FootstepVolume : 0.56, 0);
            return RenderPreview(Acoustics.Silence, 0.4, player);
        }

        /// <summary>
        /// Writes a 44-byte PCM WAV header matching the device format, then mixes whole 384-frame
        /// blocks and keeps only the frames still needed. The last 1984.5 frames (0.09 s) fade
        /// linearly to zero; e.g. 992 frames before the end the factor is about 0.5.
        /// </summary>
        static byte[] RenderPreview(Acoustics mix, double seconds, Mixer player = null) {
            // 3.5 s gives 77175 frames.
            int frames = (int)(seconds * Rate);
            var block = new short[Frames * 2];
            player = player ?? new Mixer();
            using (var output = new MemoryStream())
            using (var writer = new BinaryWriter(output)) {
                writer.Write(new char[] { 'R', 'I', 'F', 'F' });
                // RIFF size counts everything after this field: 36 header bytes plus the data,
                // e.g. 36 + 77175 * 4 = 308736.
                writer.Write(36 + frames * 4);
                writer.Write(new char[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)2);
                writer.Write(Rate);
                writer.Write(Rate * 4);
                writer.Write((short)4);
                writer.Write((short)16);
                writer.Write(new char[] { 'd', 'a', 't', 'a' });
                writer.Write(frames * 4);
                for (int start = 0; start < frames; start += Frames) {
                    // Unity gains match the mixer's initial last gains, so no ramp is applied.
                    player.Fill(block, mix, 1, 1);
                    int count = Math.Min(Frames, frames - start);
                    for (int i = 0; i < count * 2; i++) {
                        // i / 2 is the frame within the block, so both channels of a frame share
                        // one fade factor.
                        double fade = Math.Min(1.0, (frames - start - i / 2) / 1984.5);
                        writer.Write((short)(block[i] * fade));
                    }
                }
                writer.Flush();
                return output.ToArray();
            }
        }

        // Water sounds at two different places must preview as audible and
        // distinct recordings.
        internal static void VerifyEditorAudio() {
            var shore = SceneElement.Make("+check-shore", ElementKind.WaterSound,
                WorldTerrain.PlaceCenter(0), 0, 0, 1, 1, 180, 1);
            var lake = SceneElement.Make("+check-lake", ElementKind.WaterSound,
                WorldTerrain.PlaceCenter(6), 0, 0, 1, 1, 180, 1);
            var shorePreview = PreviewAmbience(shore);
            var lakePreview = PreviewAmbience(lake);
            bool voiced = false, differentBed = false;
            for (int i = 44; i < shorePreview.Length; i++) {
                voiced |= shorePreview[i] != 0;
                differentBed |= shorePreview[i] != lakePreview[i];
            }
            if (shorePreview[0] != 'R' || !voiced || !differentBed) {
                throw new InvalidDataException("The environment tracks must preview their local sound recordings.");
            }
        }

        /// <summary>
        /// Each bank sample must be at least 1102 samples long ((int)(22050 * 0.05)) and contain a
        /// sample above 300 in magnitude.
        /// </summary>
        internal static bool Verify() {
            // Every bundled sample must be audible.  A silent or truncated recording
            // is a media failure.
            foreach (var clip in SoundBank.Samples) {
                if (clip.Length < (int)(Rate * 0.05) || !Array.Exists(clip,
                        delegate(short sample) { return Math.Abs((int)sample) > 300; })) return false;
            }
            // A sound panned to the left must stay on the left.
            var outside = new Acoustics(false);
            // Sea panned to -0.9 must put more than twice as much energy on the left as on the
            // right over 16 blocks.
            outside.Add(Recording.Sea, 1, -0.9);
            var mixer = new Mixer();
            short[] block = new short[Frames * 2];
            long left = 0, right = 0;
            for (int i = 0; i < 16; i++) {
                mixer.Fill(block, outside, 1, 1);
                left += Energy(block, 0); right += Energy(block, 1);
            }
            if (left <= right * 2) return false;
            // Two fills are needed: the first still ramps the environment gain from 1 down to 0;
            // only the second has the bed fully removed.
            mixer.Fill(block, outside, 0, 1);   // footsteps can stay on alone
            mixer.Fill(block, outside, 0, 1);
            if (Energy(block, 0) + Energy(block, 1) != 0) return false;
            // A nearby chat is louder than a distant one, and a chat panned to
            // the right leans right.
            var nearChat = new Mixer();
            var farChat = new Mixer();
            // Near chat is at offset 0 and centred; far chat at offset 80 pans 0.5. The far one
            // must be quieter than the near one, lean right, still reach the left, and chat volume
            // must be exactly 0 at ChatRange.
            nearChat.Trigger(Recording.Chat, ChatVolume(0), 0);
            farChat.Trigger(Recording.Chat, ChatVolume(80), 0.5);
            long nearEnergy = 0, farLeftEnergy = 0, farRightEnergy = 0;
            for (int i = 0; i < 12; i++) {
                nearChat.Fill(block, Acoustics.Silence, 1, 1);
                nearEnergy += Energy(block, 0);
                farChat.Fill(block, Acoustics.Silence, 1, 1);
                farLeftEnergy += Energy(block, 0);
                farRightEnergy += Energy(block, 1);
            }
            if (nearEnergy <= farRightEnergy || farRightEnergy <= farLeftEnergy ||
                    farLeftEnergy <= 0 || ChatVolume(ChatRange) != 0) return false;
            // Walking sounds are centred: both channels carry the same energy.
            foreach (Recording step in new[] { Recording.StepA, Recording.Takeoff, Recording.Touchdown }) {
                var sound = new Mixer();
                sound.Trigger(step, 0.48, 0);
                sound.Fill(block, Acoustics.Silence, 1, 1);
                if (Energy(block, 0) <= 0 || Energy(block, 0) != Energy(block, 1)) return false;
            }
            return VerifyMixLevels() && VerifySeparateVolumes() && VerifyArrival();
        }

        // The arrival cue fires once when a bus docks at the stop: never before,
        // never again for the same visit or on the next lap, not for a mixer that
        // joins an already docked bus, and not when the sound was off as it docked.
        static bool VerifyArrival() {
            var bus = new Bus(0);
            var otherBus = new Bus(1);
            var block = new short[Frames * 2];
            double at = 240;
            var farAway = ArrivalField(bus, at - 5);
            var approaching = ArrivalField(bus, at - 0.15);
            var docked = ArrivalField(bus, at + 0.02);
            var nextLap = ArrivalField(bus, at + 10 + 0.3);
            var departed = ArrivalField(bus, at + 1);
            var otherDocked = ArrivalField(otherBus, at + 0.02);
            var mixer = new Mixer();
            if (CueEnergy(mixer, block, farAway) != 0 || CueEnergy(mixer, block, approaching) != 0 ||
                    CueEnergy(mixer, block, docked) == 0) return false;
            CueEnergy(mixer, block, docked, 160);
            if (CueEnergy(mixer, block, approaching) != 0 || CueEnergy(mixer, block, docked) != 0 ||
                    CueEnergy(mixer, block, nextLap) != 0) return false;
            mixer = new Mixer();
            if (CueEnergy(mixer, block, docked) != 0 || CueEnergy(mixer, block, approaching) != 0 ||
                    CueEnergy(mixer, block, departed) != 0 || CueEnergy(mixer, block, approaching) != 0 ||
                    CueEnergy(mixer, block, otherDocked) != 0) return false;
            mixer = new Mixer();
            mixer.Fill(block, approaching, 1, 1);
            mixer.Fill(block, docked, 0, 1);
            return CueEnergy(mixer, block, docked) == 0;
        }

        /// <summary>
        /// Mutates the given bus's phase before building a field whose nearby bus sound is read
        /// from it.
        /// </summary>
        static Acoustics ArrivalField(Bus bus, double phase) {
            bus.SetPhase(phase);
            return new Acoustics(true) { NearbyBus = new BusSound(bus, 0, true) };
        }

        /// <summary>
        /// 42 blocks are 16128 frames, about 0.73 s; only the left channel is summed.
        /// </summary>
        static long CueEnergy(Mixer mixer, short[] samples, Acoustics field, int blocks = 42) {
            long total = 0;
            for (int i = 0; i < blocks; i++) {
                mixer.Fill(samples, field, 1, 1);
                total += Energy(samples, 0);
            }
            return total;
        }

        // The environment gain scales the bed linearly, and inside a bus the
        // exterior is quieter and duller.
        static bool VerifyMixLevels() {
            var outside = new Acoustics(false);
            var inside = new Acoustics(true);
            outside.Add(Recording.Sea, 1, 0);
            inside.Add(Recording.Sea, 1, 0);
            var outsideMixer = new Mixer();
            var mutedMixer = new Mixer();
            var insideMixer = new Mixer();
            short[] baseSamples = new short[Frames * 2];
            short[] mutedSamples = new short[Frames * 2];
            short[] insideSamples = new short[Frames * 2];
            long baseEnergy = 0, mutedEnergy = 0, insideEnergy = 0;
            long outsideHighSum = 0, insideHighSum = 0;
            for (int i = 0; i < 60; i++) {
                outsideMixer.Fill(baseSamples, outside, 1, 1);
                mutedMixer.Fill(mutedSamples, outside, 0.25, 1);
                insideMixer.Fill(insideSamples, inside, 1, 1);
                if (i < 8) continue;
                baseEnergy += Energy(baseSamples, 0);
                mutedEnergy += Energy(mutedSamples, 0);
                insideEnergy += Energy(insideSamples, 0);
                // Steps by 2 from 2, so only left-channel neighbours are differenced.
                for (int j = 2; j < baseSamples.Length; j += 2) {
                    outsideHighSum += Math.Abs(baseSamples[j] - baseSamples[j - 2]);
                    insideHighSum += Math.Abs(insideSamples[j] - insideSamples[j - 2]);
                }
            }
            return baseEnergy > 0 && Math.Abs((double)mutedEnergy / baseEnergy - 0.25) < 0.01 &&
                insideEnergy > 0 && insideEnergy < baseEnergy * 0.6 &&
                (double)insideHighSum / insideEnergy < 0.85 * outsideHighSum / baseEnergy;
        }

        /// <summary>
        /// One mixer runs with only the environment gain and one with only the footstep gain, over
        /// the Creek bed. Triggering a step with the environment gain at 1 and the footstep gain at
        /// 0 must stay silent. At a footstep gain of 0.25 it must give a quarter of the full-gain
        /// step energy within 0.02.
        /// </summary>
        static bool VerifySeparateVolumes() {
            var field = new Acoustics(false);
            field.Add(Recording.Creek, 1, 0);
            var samples = new short[Frames * 2];
            var environment = new Mixer();
            var footsteps = new Mixer();
            for (int i = 0; i < 24; i++) { environment.Fill(samples, field, 1, 0); footsteps.Fill(samples, field, 0, 1); }
            footsteps.Fill(samples, field, 0, 1);
            if (Energy(samples, 0) != 0) return false;   // footsteps alone omit the bed
            footsteps.Trigger(Recording.StepA, FootstepVolume, 0);
            footsteps.Fill(samples, field, 0, 1);
            long footstepAlone = Energy(samples, 0);
            if (footstepAlone == 0) return false;
            environment.Fill(samples, field, 1, 0);
            long ambienceAlone = Energy(samples, 0);
            // With both volumes off, pending cues are dropped and the output is silent.
            environment.Trigger(Recording.StepA, FootstepVolume, 0);
            environment.Fill(samples, Acoustics.Silence, 0, 0);
            environment.Fill(samples, Acoustics.Silence, 0, 0);
            if (ambienceAlone == 0 || Energy(samples, 0) != 0) return false;
            var left = new Mixer();
            var right = new Mixer();
            left.Fill(samples, Acoustics.Silence, 1, 0);
            right.Fill(samples, Acoustics.Silence, 0, 0.25);
            left.Trigger(Recording.StepA, FootstepVolume, 0);
            right.Trigger(Recording.StepA, FootstepVolume, 0);
            left.Fill(samples, Acoustics.Silence, 1, 0);
            if (Energy(samples, 0) != 0) return false;   // muted never rejoins later
            right.Fill(samples, Acoustics.Silence, 0, 0.25);
            return Math.Abs((double)Energy(samples, 0) / footstepAlone - 0.25) < 0.02;
        }

        /// <summary>
        /// Samples are interleaved, so channel 0 sums the left side and 1 the right.
        /// </summary>
        static long Energy(short[] samples, int channel) {
            long total = 0;
            for (int i = channel; i < samples.Length; i += 2) total += Math.Abs(samples[i]);
            return total;
        }

        struct Cue { public Recording Clip; public double Volume, Pan; }

        // Mixes the looping beds, one-shot cues and footsteps.  Inside a bus the
        // exterior sound is heard low-passed and quieter; peaks past the knee are
        // rounded off softly instead of clipping.
        sealed class Mixer {
            /// <summary>
            /// One-pole low-pass coefficient for an 820 Hz cutoff: 1 - e^(-2π·820/22050) ≈ 0.208.
            /// </summary>
            static readonly double CabinLowPass = 1 - Math.Exp(-2 * Math.PI * 820.0 / Rate);
            const double OutsideLevelInCabin = 0.55;   // overall outdoor rejection
            /// <summary>
            /// Tracks below Motor are exterior loops that get the cabin filter; the Motor loop is
            /// mixed after filtering so it is heard unchanged.
            /// </summary>
            const int Motor = (int)Recording.BusMoving;
            static readonly int Count = (int)Recording.Count;
            readonly short[][] bank = SoundBank.Samples;
            /// <summary>
            /// Interleaved accumulators sized for one device buffer; Fill's target must be no
            /// longer than Frames * 2.
            /// </summary>
            readonly double[] bus = new double[Frames * 2];
            readonly double[] steps = new double[Frames * 2];
            /// <summary>
            /// Smoothed per-track loop gains, carried from one Fill to the next.
            /// </summary>
            readonly double[] left = new double[Count];
            readonly double[] right = new double[Count];
            readonly Voice[] cues = new Voice[16];
            // The last stop visit that fired an arrival, per bus.
            readonly int?[] lastDocking = new int?[12];
            /// <summary>
            /// Starting at unity means a first Fill at gain 1 does not ramp up from silence.
            /// </summary>
            double lastEnvironmentGain = 1, lastStepGain = 1;
            int cuesCount;
            /// <summary>
            /// Running frame count that sets each loop's read offset, so loops keep advancing even
            /// through silent fills.
            /// </summary>
            long position;

            struct Voice { public short[] Clip; public int Position; public double Left, Right; public bool Footstep; }

            // The same shared clips fan out to any number of simultaneous
            // renderers; only this mixer's own playhead differs.
            internal void Trigger(Recording clip, double volume, double pan) {
                if (cuesCount == cues.Length) return;   // impossible burst: drop it, never block the audio
                cues[cuesCount++] = new Voice { Clip = bank[(int)clip], Footstep = Soundscape.IsFootstep(clip),
                    Left = Acoustics.Channel(volume, pan), Right = Acoustics.Channel(volume, -pan) };
            }

            /// <summary>
            /// TrackArrival runs first, so dock visits are recorded even while muted. When both
            /// gains are zero now and were zero last time, it clears output, loop gains, cues and
            /// filter state and snaps the cabin blend; otherwise it mixes loops and cues and ramps
            /// both gains across the block.
            /// </summary>
            internal void Fill(short[] target, Acoustics field, double environmentGain = 1, double stepGain = 1) {
                int frames = target.Length / 2;
                TrackArrival(field.NearbyBus, environmentGain > 0);
                if (environmentGain == 0 && stepGain == 0 && lastEnvironmentGain == 0 && lastStepGain == 0) {
                    Array.Clear(target, 0, target.Length);
                    Array.Clear(left, 0, left.Length); Array.Clear(right, 0, right.Length);
                    cuesCount = 0; outsideLowL = outsideLowR = 0; cabinMix = field.InsideBus ? 1 : 0;
                    position += frames; return;
                }
                // Only the part used by this target is cleared.
                Array.Clear(bus, 0, target.Length); Array.Clear(steps, 0, target.Length);
                for (int track = 0; track < Motor; track++) MixLoop(track, frames, field.Left[track], field.Right[track]);
                FilterExterior(target.Length, field.InsideBus);
                MixLoop(Motor, frames, field.Left[Motor], field.Right[Motor]);
                // Walking backwards lets a finished voice be replaced by the last one, which has
                // already been mixed this block.
                for (int i = cuesCount - 1; i >= 0; i--) {
                    var cue = cues[i];
                    // Footsteps go to their own accumulator; other cues join the environment bus
                    // after filtering, so they are not muffled.
                    cue.Position = MixShot(cue.Footstep ? steps : bus, cue.Clip, cue.Position, frames,
                        cue.Left, cue.Right);
                    if (cue.Position >= cue.Clip.Length) cues[i] = cues[--cuesCount];
                    else cues[i] = cue;
                }
                // Per-frame ramp from the previous gain, e.g. 1 to 0.25 over 384 frames moves
                // about -0.00195 per frame and ends exactly at 0.25.
                double environmentStep = (environmentGain - lastEnvironmentGain) / frames;
                double stepStep = (stepGain - lastStepGain) / frames;
                double environment = lastEnvironmentGain, step = lastStepGain;
                for (int i = 0; i < target.Length; i += 2) {
                    environment += environmentStep; step += stepStep;
                    double l = bus[i] * environment + steps[i] * step;
                    double r = bus[i + 1] * environment + steps[i + 1] * step;
                    double peak = Math.Max(Math.Abs(l), Math.Abs(r));
                    // One gain for both sides keeps the stereo balance while limiting.
                    double gain = PeakGain(peak);
                    target[i] = (short)(l * gain);
                    target[i + 1] = (short)(r * gain);
                }
                lastEnvironmentGain = environmentGain; lastStepGain = stepGain; position += frames;
            }

            BusSound? lastBus;

            // Fires the arrival cue once per stop visit, when the same bus turns
            // from approaching to docked close to its stop.
            void TrackArrival(BusSound? current, bool audible) {
                var previous = lastBus;
                lastBus = current;
                // With no previous sound, as for a mixer joining an already docked bus, nothing
                // fires.
                if (current == null || previous == null) return;
                var sound = current.Value;
                var before = previous.Value;
                // Requires a change from undocked to docked on the same bus with the visit count
                // up by exactly one, not more than 0.55 s past the stop now and within 3.5 s of it
                // before.
                if (!sound.Docked || before.Docked || sound.Id != before.Id ||
                        sound.StopVisit != before.StopVisit + 1 ||
                        sound.SecondsToStop < -0.55 ||
                        before.SecondsToStop > 3.5) return;
                // A null entry compares false, so a bus's first visit passes.
                if (lastDocking[sound.Id] >= sound.StopVisit) return;
                // The visit is recorded before the audibility check, so a dock heard while muted
                // never fires later.
                lastDocking[sound.Id] = sound.StopVisit;
                if (audible && sound.Volume > 0.01)
                    Trigger(Recording.BusArrival, sound.Volume, sound.Pan);
            }

            // Inside a bus the exterior is heard low-passed and quieter; the
            // change eases in and out.
            void FilterExterior(int samples, bool insideBus) {
                double target = insideBus ? 1 : 0;
                for (int i = 0; i < samples; i += 2) {
                    // Eases 0.15% per frame towards the target, a time constant of about 667
                    // frames (30 ms).
                    cabinMix += (target - cabinMix) * 0.0015;
                    // The low-pass runs even outdoors, so its state is already warm when the cabin
                    // blend starts.
                    outsideLowL += CabinLowPass * (bus[i] - outsideLowL);
                    outsideLowR += CabinLowPass * (bus[i + 1] - outsideLowR);
                    bus[i] += cabinMix * (outsideLowL * OutsideLevelInCabin - bus[i]);
                    bus[i + 1] += cabinMix * (outsideLowR * OutsideLevelInCabin - bus[i + 1]);
                }
            }
            double cabinMix;
            double outsideLowL, outsideLowR;

            // Unity up to the knee, then a soft approach towards the ceiling.
            static double PeakGain(double peak) {
                const double knee = 21000, ceiling = 29500;
                if (peak <= knee) return 1;
                double joined = peak - knee;
                return (knee + (ceiling - knee) * joined / ((ceiling - knee) + joined)) / peak;
            }

            /// <summary>
            /// Skips a track that is silent and already faded out. The last fade samples of the
            /// loop are crossfaded into its first fade samples, and playback wraps at playable. For
            /// a 200000-sample loop, fade is 33075 and playable 166925, so offset 0 reads
            /// loop[166925] and the seam stays continuous.
            /// </summary>
            void MixLoop(int track, int frames, double targetL, double targetR) {
                if (targetL <= 0.0001 && targetR <= 0.0001 && left[track] <= 0.0001 && right[track] <= 0.0001) return;
                short[] loop = bank[track];
                int fade = Math.Min(33075, loop.Length / 4);
                int playable = loop.Length - fade;
                int offset = (int)(position % playable);
                double l = left[track], r = right[track];
                for (int i = 0, j = 0; i < frames; i++, j += 2) {
                    // Gains glide 0.038% per frame towards the field's target, a time constant of
                    // about 2632 frames (0.12 s).
                    l += 0.00038 * (targetL - l);
                    r += 0.00038 * (targetR - r);
                    double sample = loop[offset];
                    if (offset < fade) {
                        double b = offset / (double)fade;
                        b = b * b * (3 - 2 * b);   // zero velocity into both ends
                        sample = loop[offset + playable] * (1 - b) + sample * b;
                    }
                    // Each loop is mono; the one sample feeds both sides with separate gains.
                    bus[j] += sample * l; bus[j + 1] += sample * r;
                    if (++offset == playable) offset = 0;
                }
                left[track] = l; right[track] = r;
            }
            /// <summary>
            /// Adds as much of the clip as fits in this block from offset and returns where it
            /// stopped; callers treat an offset at the clip's length as finished.
            /// </summary>
            static int MixShot(double[] target, short[] clip, int offset, int frames, double l, double r) {
                for (int i = 0; i < frames && offset < clip.Length; i++, offset++) {
                    target[i * 2] += clip[offset] * l;
                    target[i * 2 + 1] += clip[offset] * r;
                }
                return offset;
            }
        }

        // A pinned sample block together with its unmanaged wave header.
        sealed class AudioBuffer : IDisposable {
            /// <summary>
            /// Pinned for the buffer's whole life so the driver can read it; the header's Length is
            /// in bytes, 768 · 2 = 1536.
            /// </summary>
            public readonly short[] Samples = new short[Frames * 2];
            public readonly IntPtr Header;
            readonly GCHandle pinned;
            /// <summary>
            /// Set only after a successful prepare, so cleanup unprepares only what was prepared.
            /// </summary>
            public bool Prepared;
            public uint Flags { get { return unchecked((uint)Marshal.ReadInt32(Header, FlagsOffset)); } }
            public AudioBuffer() {
                Header = Marshal.AllocHGlobal(HeaderSize);
                pinned = GCHandle.Alloc(Samples, GCHandleType.Pinned);
                Marshal.StructureToPtr(new WaveHeader { Data = pinned.AddrOfPinnedObject(),
                    Length = (uint)(Samples.Length * 2) }, Header, false);
            }
            /// <summary>
            /// Must run only after the device has released the buffer, i.e. after reset and
            /// unprepare.
            /// </summary>
            public void Dispose() { pinned.Free(); Marshal.FreeHGlobal(Header); }
        }

        /// <summary>
        /// Pack = 2 gives the 18-byte WAVEFORMATEX layout; Extra is the zero extra-size field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        struct WaveFormat { public ushort Tag, Channels; public uint Rate, ByteRate;
            public ushort Block, Bits, Extra; }
        /// <summary>
        /// Sequential layout matching WAVEHDR; the driver writes Flags while the buffer is queued.
        /// </summary>
        struct WaveHeader { public IntPtr Data; public uint Length, Recorded;
            public UIntPtr User; public uint Flags, Loops; public IntPtr Next; public UIntPtr Reserved; }

        /// <summary>
        /// Each winmm call returns 0 on success, and every caller here checks for 0.
        /// </summary>
        [DllImport("winmm.dll")]
        static extern int waveOutOpen(out IntPtr device, uint id, ref WaveFormat format,
            IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr device, IntPtr header, int size);
        [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr device, IntPtr header, int size);
        [DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr device, IntPtr header, int size);
        [DllImport("winmm.dll")] static extern int waveOutPause(IntPtr device);
        [DllImport("winmm.dll")] static extern int waveOutRestart(IntPtr device);
        [DllImport("winmm.dll")] static extern int waveOutReset(IntPtr device);
        [DllImport("winmm.dll")] static extern int waveOutClose(IntPtr device);
    }
}
