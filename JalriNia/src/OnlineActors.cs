/*
 * Tracks remote players from network samples and turns them into drawable pets, bus passengers and
 * speech bubbles for each frame. Receive checks a sample with ReadPose and hands it to a per-id
 * Avatar, which projects the pose along the sample's trail and eases out any jump between the
 * shown and the new position over 100 ms. PrepareFrame rebuilds the visitor and passenger lists
 * from the avatars, so it must run before Visitors or Passengers are read in a frame. Advance ages
 * speech, DrawSpeech places the bubbles, and Remove and Dispose release them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace JalriNia {
    internal sealed class OnlineActors : IDisposable {
        /// <summary>
        /// One avatar's bubbles, with screen X and head Y, gathered so bubbles can be sorted before
        /// drawing.
        /// </summary>
        struct SpeechAnchor { public SpeechBubbles Speech; public double X, Head; }
        sealed class Avatar {
            public AnimalKind Animal; public SpeechBubbles Speech;
            public int? BusId;
            WorldPlayer target; AnimalMotion motion;
            /// <summary>
            /// start is when the latest sample arrived; ageAtArrival is how old that sample already
            /// was; the drift fields hold the gap between the shown pose and the new trail, faded
            /// out after arrival.
            /// </summary>
            double start, ageAtArrival, driftX, driftHeight;
            public readonly Pet Pose = new Pet();
            /// <summary>
            /// A rider speaks from its bus position, not from its own pose.
            /// </summary>
            public double SpeechX(Route route) { return BusId.HasValue ? route.Fleet[BusId.Value].X : Pose.X; }
            public void Receive(WorldPlayer state, AnimalKind animal, AnimalMotion nextMotion, long sampleTime, double now, bool teleport) {
                // Without teleport, the pose is first brought up to now so the drift below is
                // measured from what is on screen.
                if (!teleport) Update(now);
                start = now; ageAtArrival = sampleTime > 0 && state.direction != null ? Math.Max(0, now - sampleTime) : 0;
                // At blend 0 the drift is added back in full, so the pose does not jump when a
                // sample arrives.
                driftX = teleport ? 0 : Route.Offset(state.TrailPosition(ageAtArrival), Pose.X);
                driftHeight = teleport ? 0 : Pose.Height - state.TrailHeight(ageAtArrival);
                target = state; motion = nextMotion; Animal = animal; BusId = state.busId;
                // Teleport keeps zero drift and updates last, snapping the pose straight onto the
                // new trail.
                if (teleport) Update(now);
            }
            public void Update(double now) {
                if (target == null) return;
                // ratio climbs from 0 to 1 over 100 ms; at 50 ms after arrival half of the drift
                // remains.
                double blend = Math.Max(0, now - start), ratio = Math.Min(1, blend / 100), age = ageAtArrival + blend;
                double x = target.direction == null ? target.x : target.TrailPosition(age), height = target.direction == null ? target.height : target.TrailHeight(age);
                // Height never drops below 0 while the drift fades; motion time is given in
                // seconds.
                Pose.SetOnlinePose(Route.Wrap(x + driftX * (1 - ratio)), Math.Max(0, height + driftHeight * (1 - ratio)), target.facing, Animal, motion, (target.motionMs + age) / 1000);
            }
        }
        readonly Dictionary<string, Avatar> avatars = new Dictionary<string, Avatar>();
        readonly List<Pet> visitors = new List<Pet>();
        /// <summary>
        /// One sorted passenger list per bus, so a bus id must be 0–11.
        /// </summary>
        readonly SortedList<string, Pet>[] riders = new SortedList<string, Pet>[12];
        readonly List<SpeechAnchor> speakers = new List<SpeechAnchor>();
        readonly List<RectangleF> occupied = new List<RectangleF>();
        public IEnumerable<Pet> Visitors { get { return visitors; } }
        public OnlineActors() {
            for (int i = 0; i < riders.Length; i++) riders[i] = new SortedList<string, Pet>(Landscape.PassengerCapacity, StringComparer.Ordinal);
        }
        public void Receive(WorldPlayer state, long sampleTime, double now, bool teleport = false) {
            AnimalKind animal; AnimalMotion action;
            if (state == null || !state.ReadPose(out animal, out action)) return;
            Avatar avatar;
            if (!avatars.TryGetValue(state.id, out avatar)) {
                avatar = new Avatar();
                // A new avatar starts on the trail position it has now, so it has no drift to ease
                // out.
                double elapsed = sampleTime > 0 && state.direction != null ? now - sampleTime : 0;
                avatar.Pose.X = state.TrailPosition(elapsed); avatar.Pose.Height = state.TrailHeight(elapsed);
                avatars.Add(state.id, avatar);
            }
            avatar.Receive(state, animal, action, sampleTime, now, teleport);
        }
        public void ChangeAnimal(string id, AnimalKind animal) { Avatar avatar; if (id != null && avatars.TryGetValue(id, out avatar)) avatar.Animal = animal; }
        public void PrepareFrame(double now, double camera, string self, Pet local, Route route) {
            visitors.Clear();
            foreach (var bus in riders) bus.Clear();
            // The local player is added before remote avatars, so on a full bus it may be evicted
            // by ids that sort earlier.
            if (route.Riding) AddPassenger(route.PassengerBus.Id, self, local);
            foreach (var pair in avatars) {
                Avatar avatar = pair.Value; avatar.Update(now);
                if (avatar.BusId != null) AddPassenger(avatar.BusId.Value, pair.Key, avatar.Pose);
                else {
                    double x = ScreenX(camera, avatar.Pose.X);
                    // Only walkers inside a 32-unit margin beyond the 0–280 speech range are kept
                    // as visitors.
                    if (x > -32 && x < 312) visitors.Add(avatar.Pose);
                }
            }
        }
        /// <summary>
        /// Keeps at most PassengerCapacity pets per bus, choosing the ordinally smallest ids: when
        /// full, a new id that sorts after the last seated id is dropped, otherwise the last one is
        /// evicted.
        /// </summary>
        void AddPassenger(int bus, string id, Pet pet) {
            var seated = riders[bus];
            if (seated.Count == Landscape.PassengerCapacity) {
                int last = seated.Count - 1;
                if (string.CompareOrdinal(id, seated.Keys[last]) >= 0) return;
                seated.RemoveAt(last);
            }
            seated.Add(id, pet);
        }
        /// <summary>
        /// Returns the list's live Values view, which the next PrepareFrame clears and refills.
        /// </summary>
        public IList<Pet> Passengers(int bus) { return riders[bus].Values; }
        public double? Say(string id, string text, double now, Route route) {
            Avatar avatar;
            if (id == null || !avatars.TryGetValue(id, out avatar)) return null;
            if (avatar.Speech == null) avatar.Speech = new SpeechBubbles();
            avatar.Speech.Add(text);
            // Updating first makes the returned X match the pose at the moment of speaking; null
            // means the id is unknown.
            avatar.Update(now);
            return avatar.SpeechX(route);
        }
        public void Advance(double elapsed) {
            // Bubbles are disposed and dropped once none remain, so a null Speech means silent.
            foreach (var avatar in avatars.Values) if (avatar.Speech != null) { avatar.Speech.Advance(elapsed); if (avatar.Speech.Count <= 0) { avatar.Speech.Dispose(); avatar.Speech = null; } }
        }
        public void DrawSpeech(Graphics graphics, Rectangle viewport, double camera, Route route, SpeechBubbles ownSpeech, double ownX, double ownHead) {
            speakers.Clear(); occupied.Clear();
            // The local bubble is drawn first and claims its space in occupied before any remote
            // bubble.
            if (ownSpeech.Count > 0) ownSpeech.Draw(graphics, viewport, ownX, ownHead, occupied);
            foreach (var pair in avatars) {
                Avatar avatar = pair.Value;
                if (avatar.Speech == null) continue;
                Pet pet = avatar.Pose;
                double x = ScreenX(camera, avatar.SpeechX(route));
                if (x < 0 || x >= 280) continue;
                // Riders speak from a fixed height of 24; others from ground plus the animal's
                // speech top, raised by jump height.
                double head = avatar.BusId != null ? 24 : Grove.ActorGround + AnimalArt.SpeechTop(pet.Animal) - pet.Height;
                speakers.Add(new SpeechAnchor { Speech = avatar.Speech, X = x, Head = head });
            }
            // Highest LatestOrder is drawn first, so later bubbles place around those already in
            // occupied.
            speakers.Sort((first, second) => second.Speech.LatestOrder.CompareTo(first.Speech.LatestOrder));
            foreach (var anchor in speakers) anchor.Speech.Draw(graphics, viewport, anchor.X, anchor.Head, occupied);
        }
        /// <summary>
        /// camera + 140 is the world X at screen X 140, and Offset measures from there across the
        /// wrap.
        /// </summary>
        static double ScreenX(double camera, double x) { return 140 + Route.Offset(camera + 140, x); }
        public void Remove(string id) { Avatar avatar; if (id != null && avatars.TryGetValue(id, out avatar)) { if (avatar.Speech != null) avatar.Speech.Dispose(); avatars.Remove(id); } }
        public void Dispose() {
            foreach (var avatar in avatars.Values) if (avatar.Speech != null) avatar.Speech.Dispose();
            avatars.Clear(); visitors.Clear(); foreach (var bus in riders) bus.Clear(); speakers.Clear();
        }
    }
}
