/*
 * Holds remote player and bus samples, with checks that reject out-of-range data and helpers that
 * project a player's position and jump height forward in time from the sample.
 */
using System;

namespace JalriNia {
    internal sealed class WorldPlayer {
        public string id { get; set; }
        public string nickname { get; set; }
        public double x { get; set; }
        public double height { get; set; }
        public int facing { get; set; }
        public string animal { get; set; }
        public string motion { get; set; }
        public long motionMs { get; set; }
        public int? busId { get; set; }
        public int? direction { get; set; }
        public long stateSeq { get; set; }
        /// <summary>
        /// Moves direction times WalkSpeed per second; a null direction means no movement and
        /// negative time counts as zero, so direction -1 over 500 ms moves back half of WalkSpeed
        /// before wrapping.
        /// </summary>
        public double TrailPosition(double elapsedMs) { return Route.Wrap(x + ((direction ?? 0) * Pet.WalkSpeed * Math.Max(0, elapsedMs) / 1000)); }
        public double TrailHeight(double elapsedMs) {
            // On the ground or without a direction the height is kept; otherwise motionMs is the
            // time already spent in the jump, giving upward speed JumpSpeed minus JumpGravity
            // times that, and the arc is clamped to 0–24.
            if (height == 0 || direction == null) return height;
            double elapsed = Math.Max(0, elapsedMs) / 1000;
            return Math.Max(0, Math.Min(24, height + (Pet.JumpSpeed - Pet.JumpGravity * motionMs / 1000) * elapsed - Pet.JumpGravity * elapsed * elapsed / 2));
        }
        public bool ReadPose(out AnimalKind kind, out AnimalMotion action) {
            kind = AnimalKind.Fox; action = AnimalMotion.Stand;
            // Checks written as !(x >= 0) also reject NaN; facing must be exactly -1 or 1.
            if (string.IsNullOrEmpty(id) || !(x >= 0) || !(x < Route.WorldWidth) || !(height >= 0) || !(height <= 24) || (facing != -1 && facing != 1) || motionMs < 0) return false;
            if (direction != null && (direction < -1 || direction > 1)) return false;
            if (busId != null && (busId < 0 || busId >= 12)) return false;
            // Enum.TryParse also accepts numeric strings, so IsDefined rejects numbers outside
            // AnimalKind; an unknown motion fails the whole pose.
            return Enum.TryParse(animal, true, out kind) && Enum.IsDefined(typeof(AnimalKind), kind) && TryMotion(motion, out action);
        }
        static bool TryMotion(string value, out AnimalMotion action) {
            action = AnimalMotion.Stand;
            switch (value) {
                case "stand": case "standAlternate": case "idleGestureOne": case "idleGestureTwo": case "emerge": return true;
                case "walk": action = AnimalMotion.Walk; return true;
                case "jump": action = AnimalMotion.Jump; return true;
                case "sleep": case "crouch": action = AnimalMotion.Sleep; return true;
                default: return false;
            }
        }
    }
    internal sealed class WorldBus {
        public int busId { get; set; }
        public double x { get; set; }
        public string phase { get; set; }
        public int stationIndex { get; set; }
        public long transitionAtMs { get; set; }
        public static bool FullFleet(WorldBus[] buses, long sampleTime) {
            if (buses == null || buses.Length != 12) return false;
            int present = 0;
            foreach (var bus in buses) {
                // Any invalid bus rejects the whole fleet.
                if (bus == null || bus.busId < 0 || bus.busId >= buses.Length || !(bus.x >= 0) || !(bus.x < Route.WorldWidth) || bus.stationIndex < 0 || bus.stationIndex >= 12 || (bus.phase != "stopped" && bus.phase != "moving")) return false;
                double need = bus.phase == "stopped" ? Route.Dwell : Route.TravelSeconds;
                long remaining = bus.transitionAtMs - sampleTime;
                // Time left before the next transition must lie between 0 and the full length of
                // the current phase in ms.
                if (remaining < 0 || remaining > need * 1000) return false;
                // Each bus sets its id bit; a repeated id leaves a bit unset, so only ids 0–11
                // each once reach 4095.
                present |= 1 << bus.busId;
            }
            return present == (1 << buses.Length) - 1;
        }
    }
}
