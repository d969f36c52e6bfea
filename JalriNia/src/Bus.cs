/*
 * Simulates a day/night sky and a fixed-schedule bus loop around a wrapping world, and moves a pet
 * on and off the buses. Route keeps one clock. Each Advance adds dt to it, recomputes every bus
 * from that clock through SetPhase, then handles boarding or stepping off and pins a riding pet to
 * its bus. Bus derives its position, speed, stop and countdowns from a phase alone, so no bus
 * state carries over between frames. Server state can replace the local schedule through
 * SetOnlineFleet and SetOnlinePassenger. Daylight turns elapsed seconds into light levels and
 * paints the sky into a Grove.Pixels surface.
 */
using System;
using System.Collections.Generic;

namespace JalriNia
{
    /// <summary>
    /// Day/night cycle of DayLength seconds. Paints the sky gradient, stars at
    /// low light, drifting clouds and the sun or the moon.
    /// </summary>
    struct Daylight
    {
        public const double DayLength = 720;
        public readonly double Phase, Altitude, Ambient, Twilight;

        public Daylight(double seconds)
        {
            // For non-negative seconds Phase lies in [0,1); for example 900 s gives 180/720 =
            // 0.25.
            Phase = (seconds % DayLength) / DayLength;
            // Altitude is -1 at phase 0, 0 at phase 0.25 and 1 at phase 0.5.
            Altitude = -Math.Cos(Phase * 2 * Math.PI);
            double a = Math.Max(0, Math.Min(1, (Altitude + 0.16) / 0.7));
            // Smoothstep of the clamped value: Altitude -0.16 gives 0, 0.54 gives 1, and 0.19
            // gives a = 0.5 and Ambient 0.5.
            Ambient = a * a * (3 - 2 * a);
            // Twilight is 1 at the horizon and reaches 0 once |Altitude| is 0.58 or more.
            Twilight = Math.Max(0, 1 - Math.Abs(Altitude) / 0.58);
        }

        public void PaintSky(Grove.Pixels g, int camera, int viewWidth)
        {
            int top = Mix(0x253957, 0x79ABCE, Ambient);
            int bottom = Mix(0x75809A, 0xE3CAA7, Ambient);
            // Before midday (Phase < .5) the horizon takes one warm tint, and after midday
            // another.
            bottom = Mix(bottom, Phase < .5 ? 0xE9AE99 : 0xCB8190, Twilight * .86);
            // Rows 0 to 65 blend from top to bottom, and the 28 rows below are solid bottom
            // colour.
            for (int y = 0; y < 66; y++) g.Box(Mix(top, bottom, y / 65.0), 0, y, viewWidth, 1);
            g.Box(bottom, 0, 66, viewWidth, 28);

            double centre = camera + viewWidth / 2.0;
            // Scenery moves at 0.14 of world speed, so a world distance of viewWidth/.28 fills
            // half the screen. The margins catch items whose anchor lies just off-screen.
            double half = viewWidth / .28;
            if (Ambient < 0.68)
            {
                foreach (SceneryField.Site star in SceneryField.Between(SceneryField.Kind.Star,
                    centre - half - 16, centre + half + 16))
                {
                    int x = viewWidth / 2 + (int)Math.Round(Route.Offset(centre, star.X) * .14);
                    int y = 3 + (int)(SceneryField.Unit(star.Seed, 11) * 38);
                    int sky = Mix(top, bottom, y / 65.0);
                    // The star colour reaches the sky colour as Ambient nears .68, so stars fade
                    // out instead of popping off at the threshold.
                    int ink = Mix(0xD5D6C6, sky, Ambient / .68);
                    g.Box(ink, x, y, SceneryField.Unit(star.Seed, 21) > .93 ? 2 : 1, 1);
                }
            }

            // The clouds swing ±56 world units over a day, which is about ±8 pixels after the 0.14
            // scale.
            double drift = 56 * Math.Sin(2 * Math.PI * Phase);
            foreach (SceneryField.Site cloud in SceneryField.Between(SceneryField.Kind.Cloud,
                centre - half - 520, centre + half + 520))
            {
                int x = viewWidth / 2 + (int)Math.Round((Route.Offset(centre, cloud.X) + drift) * .14);
                int y = 9 + (int)(SceneryField.Unit(cloud.Seed, 61) * 29);
                int width = 10 + (int)(SceneryField.Unit(cloud.Seed, 71) * 48);
                int lobes = 2 + (int)(SceneryField.Unit(cloud.Seed, 85) * 4);
                int sky = Mix(top, bottom, y / 65.0);
                int light = Mix(sky, 0xF2DAC2, .18 + Ambient * .47 + Twilight * .10);
                for (int lobe = 0; lobe < lobes; lobe++)
                {
                    // Each lobe starts cap pixels in, and odd lobes are shortened by twice cap.
                    // The width never falls below 2.
                    int cap = (int)(SceneryField.Unit(cloud.Seed, 99 + lobe) * width * .36);
                    g.Box(SceneryInk.Tone(light, -lobe * 2), x - width / 2 + cap, y + lobe,
                        Math.Max(2, width - cap * (lobe % 2 + 1)), 1);
                }
            }

            // Sun when Altitude is positive, moon when it is negative.
            bool sun = Altitude > 0;
            // The sun runs from phase .25 to .75 and the moon from .75 round to .25, each mapped
            // to 0..1. At phase 0 the moon gives (.25)/.5 = 0.5, which is mid-screen.
            double elapsed = sun ? (Phase - .25) / .5 : ((Phase + .25) % 1) / .5;
            int body = 23 + (int)(elapsed * (viewWidth - 46));
            // A body at the horizon sits on row 43 and rises to row 16 at |Altitude| = 1.
            int level = 43 - (int)(Math.Abs(Altitude) * 27);
            int radius = sun ? 9 : 7;
            for (int bodyY = -radius; bodyY <= radius; bodyY++)
            {
                // The half chord of row bodyY builds the disc one scanline at a time.
                int halfChord = (int)Math.Sqrt(radius * radius - bodyY * bodyY);
                g.Box(sun ? Mix(0xFFD293, 0xFFECB8, Ambient) : 0xE5DBBE,
                    body - halfChord, level + bodyY, halfChord * 2 + 1, 1);
            }
            if (!sun)
            {
                g.Box(0xCBBFAE, body - 3, level - 1, 3, 2);
                g.Box(0xD0C9B4, body + 1, level + 3, 3, 1);
            }
        }

        static int Mix(int first, int second, double t)
        {
            // Colours are packed 0xRRGGBB and each channel is interpolated and truncated. t = 0
            // gives first and t = 1 gives second.
            int r = MixChannel(first >> 16, second >> 16, t);
            int g = MixChannel((first >> 8) & 255, (second >> 8) & 255, t);
            int b = MixChannel(first & 255, second & 255, t);
            return (r << 16) | (g << 8) | b;
        }

        static int MixChannel(int a, int b, double t) { return (int)(a + (b - a) * t); }
    }

    struct StopCountdown
    {
        public readonly int Seconds;
        public readonly bool Departing;
        public StopCountdown(double seconds, bool departing)
        {
            // The epsilon stops float noise just above a whole second from rounding up. Negative
            // input shows 0.
            Seconds = Math.Max(0, (int)Math.Ceiling(seconds - 1e-9));
            Departing = departing;
        }
        /// <summary>
        /// For example 125 s gives "02:05".
        /// </summary>
        public string TimeText { get { int m = Seconds / 60; return m.ToString("00") + ":" + (Seconds % 60).ToString("00"); } }
    }

    /// <summary>
    /// One bus on the loop. Its position follows from a schedule phase: it
    /// dwells at a station, then travels to the next one, ramping its speed
    /// up and down at both ends of the trip.
    /// </summary>
    sealed class Bus
    {
        public readonly int Id;
        public double X { get; private set; }
        public double DistanceTravelled { get; private set; }
        public double SpeedFraction { get; private set; }
        public int Stop { get; private set; }
        public double Remaining { get; private set; }
        public double UntilNextStop { get; private set; }
        public bool Boarding { get; private set; }
        internal int StopVisit { get; private set; }

        public Bus(int id) { Id = id; }

        /// <summary>
        /// phase is this bus's schedule time in seconds. Each Headway holds Dwell seconds boarding
        /// at home and then TravelSeconds to the next station. Example: phase 250 gives visit 1,
        /// cycle 10, travel 0, Remaining 0, Stop 2 and UntilNextStop 230.
        /// </summary>
        public void SetPhase(double phase)
        {
            int wholeVisit = (int)Math.Floor(phase / Route.Headway);
            StopVisit = wholeVisit;
            double cycle = phase - wholeVisit * Route.Headway;
            int home = Route.WrapStop(wholeVisit);
            double travel = Math.Max(0, cycle - Route.Dwell);
            double distance = Route.TravelDistance(travel);
            // ramp is 0 at both ends of a trip and 1 from RampSeconds in until RampSeconds before
            // arrival. It is then smoothed.
            double ramp = Math.Min(1, Math.Min(travel, Route.TravelSeconds - travel) / Route.RampSeconds);
            SpeedFraction = ramp * ramp * (3 - 2 * ramp);
            X = Route.Wrap(Route.Station(home) + distance);
            DistanceTravelled = (wholeVisit + 1) * Route.RegionWidth + distance;
            Remaining = Math.Max(0, Route.Dwell - cycle);
            Boarding = Remaining > 0;
            // While dwelling, Stop is the current station; otherwise it is the station being
            // approached.
            Stop = Boarding ? home : Route.WrapStop(home + 1);
            UntilNextStop = Route.Headway - cycle;
        }

        public void SetOnline(WorldBus state, double now, long epoch)
        {
            // A "stopped" state is offset by Dwell, and transitionAtMs is when that state began.
            // All times here are in milliseconds.
            double phase = state.stationIndex * Route.Headway + (state.phase == "stopped" ? Route.Dwell : 0);
            double clientElapsed = phase + (now - state.transitionAtMs) / 1000;
            double epochElapsed = (now - epoch) / 1000 + Id * Route.Headway;
            double period = Route.Headway * Route.Names.Length;
            // Adds whole loops of Headway times the number of stops, so the position comes from
            // the reported state while the lap count comes from the nearest match to the epoch
            // estimate.
            SetPhase(clientElapsed + Math.Round((epochElapsed - clientElapsed) / period) * period);
        }

        public double ArrivalIn(int station)
        {
            // The next station this bus will reach. A bus dwelling at the asked station therefore
            // reports a nearly full loop.
            int transit = Boarding ? Route.WrapStop(Stop + 1) : Stop;
            return UntilNextStop + Route.WrapStop(station - transit) * Route.Headway;
        }
    }

    /// <summary>
    /// The bus loop and the pet's ride on it. Boarding happens when the pet
    /// stands still at a station while a bus dwells there; walking off a
    /// dwelling bus sets her down beside it.
    /// </summary>
    sealed class Route
    {
        public const int RegionWidth = 23040, WorldWidth = 276480;
        public const int StationRadius = 60;
        public const int WorldPixelsPerMeter = 8;
        public const double Dwell = 10, Headway = 240, TravelSeconds = 230, RampSeconds = 3;
        /// <summary>
        /// Equals RegionWidth/(TravelSeconds - RampSeconds). The two ramps together lose exactly
        /// RampSeconds of cruising, so a trip covers exactly one region.
        /// </summary>
        public const double CruiseSpeed = 101.49779735682819;
        public const int StartX = 11402;
        internal const string DisembarkHint = "到站后移动下车";
        readonly Bus[] fleet = new Bus[Names.Length];
        /// <summary>
        /// Starting the clock at -3 places bus 0 three seconds before reaching station 0.
        /// reboardDelay counts down the seconds before boarding is allowed again.
        /// </summary>
        double time = -3, reboardDelay;

        public static readonly string[] Names = Biomes.Names;
        public Bus PassengerBus { get; private set; }
        public bool Riding { get { return PassengerBus != null; } }
        internal bool RidingBetweenStops { get { return Riding && !PassengerBus.Boarding; } }
        internal string NextStopArrival
        {
            get
            {
                // Null unless the pet rides a bus that is between stations.
                if (!RidingBetweenStops) return null;
                StopCountdown countdown = new StopCountdown(PassengerBus.UntilNextStop, false);
                return countdown.TimeText + "后到达" + Names[PassengerBus.Stop];
            }
        }
        public IReadOnlyList<Bus> Fleet { get { return fleet; } }
        public int? PassengerIndex { get { return Riding ? (int?)PassengerBus.Id : null; } }
        public void SetOnlinePassenger(int? index) { PassengerBus = index == null ? null : fleet[index.Value]; }

        /// <summary>
        /// terrain is the 1-based region number.
        /// </summary>
        public void PlaceAfterPort(Pet pet, int terrain, int? offset)
        {
            int station = terrain - 1;
            int post = Station(station);
            // Place the traveller at the requested offset, but never on the
            // station's own ground: there she goes to its nearer edge.
            int placed = post;
            if (offset.HasValue)
            {
                placed = station * RegionWidth + Math.Min(offset.Value, RegionWidth - 1);
                int left = post - Math.Max(StationRadius, Landscape.StationLeftReach) - 1;
                int right = post + Math.Max(StationRadius, Landscape.StationRightReach) + 1;
                // The zone is the wider of StationRadius and the landscape reach on each side.
                // Ties go left. With both reaches at most 60, offset 11530 lands at post+10, which
                // is 71 from left and 51 from right, so it moves to right.
                if (placed > left && placed < right)
                    placed = placed - left <= right - placed ? left : right;
            }
            // Placing the pet always ends any ride and clears the reboard delay.
            PassengerBus = null; reboardDelay = 0; pet.SetOnTrail(placed);
        }

        public void SetOnlineFleet(WorldBus[] buses, double now, long epoch)
        {
            // busId indexes the fleet. Buses missing from the array keep their current schedule.
            foreach (WorldBus state in buses) fleet[state.busId].SetOnline(state, now, epoch);
        }
        public Route() { for (int i = 0; i < fleet.Length; i++) fleet[i] = new Bus(i); UpdateFleet(); }

        public static double Wrap(double x) { double v = x % WorldWidth; return v < 0 ? v + WorldWidth : v; }
        /// <summary>
        /// Returns the shortest signed distance around the loop. For example, from 276000 to 100
        /// gives 340.
        /// </summary>
        public static double Offset(double from, double to) { return Wrap(to - from + WorldWidth / 2) - WorldWidth / 2; }
        public static int Region(double x) { return (int)Wrap(x) / RegionWidth; }
        /// <summary>
        /// Handles negative stops, so -1 maps to the last stop.
        /// </summary>
        public static int WrapStop(int stop) { return ((stop % Names.Length) + Names.Length) % Names.Length; }
        public static int Station(int region) { return region * RegionWidth + RegionWidth / 2; }
        public static bool AtStation(double x) { return Math.Abs(Wrap(x) - Station(Region(x))) <= StationRadius; }
        internal static double TravelDistance(double seconds)
        {
            if (seconds < RampSeconds) return CruiseSpeed * RampDistance(seconds);
            double remaining = TravelSeconds - seconds;
            if (remaining < RampSeconds) return RegionWidth - CruiseSpeed * RampDistance(remaining);
            return CruiseSpeed * (seconds - RampSeconds / 2);
        }
        private static double RampDistance(double seconds)
        {
            double x = seconds / RampSeconds;
            return RampSeconds * x * x * x * (1 - x / 2);
        }
        internal static void StationDistances(double playerX, out double left, out double right)
        {
            double x = Wrap(playerX), post = Station((int)x / RegionWidth);
            // On a station both distances come out as a full RegionWidth, because 0 fails the > 0
            // test.
            double l = x - post; left = l > 0 ? l : RegionWidth + l;
            double r = post - x; right = r > 0 ? r : RegionWidth + r;
        }

        public Bus AtStop(int station) { foreach (Bus bus in fleet) if (bus.Boarding && bus.Stop == station) return bus; return null; }
        /// <summary>
        /// Ties keep the lower index.
        /// </summary>
        public Bus Nearest(double x) { Bus best = fleet[0]; double d = Math.Abs(Offset(x, best.X)); for (int i = 1; i < fleet.Length; i++) { double n = Math.Abs(Offset(x, fleet[i].X)); if (n < d) { best = fleet[i]; d = n; } } return best; }
        public double NextArrival(int station) { double next = double.PositiveInfinity; foreach (Bus bus in fleet) next = Math.Min(next, bus.ArrivalIn(station)); return next; }
        public StopCountdown CountdownAt(int station)
        {
            Bus bus = AtStop(station);
            // A dwelling bus counts down to departure; otherwise the countdown is to the soonest
            // arrival.
            return bus == null ? new StopCountdown(NextArrival(station), false) : new StopCountdown(bus.Remaining, true);
        }

        /// <summary>
        /// True when the pet is standing idle on a station, not riding, and past the reboard delay.
        /// </summary>
        internal bool WaitingAtStop(Pet pet, int direction)
        { return !Riding && direction == 0 && !pet.Walking && pet.Motion != AnimalMotion.Jump && reboardDelay == 0 && AtStation(pet.X); }
        /// <summary>
        /// Buses are spaced one Headway apart on the same timetable.
        /// </summary>
        void UpdateFleet() { for (int i = 0; i < fleet.Length; i++) fleet[i].SetPhase(time + i * Headway); }

        public void Advance(double dt, Pet pet, int walkingDirection, bool allowBoarding = true)
        {
            time += dt;
            reboardDelay = Math.Max(0, reboardDelay - dt);
            // The fleet is updated before the boarding checks so that they see this frame's
            // positions.
            UpdateFleet();
            // Walking while the bus dwells sets the pet 25 units to that side. That is still
            // within StationRadius, so the 0.85 s delay keeps her from boarding again at once.
            // Otherwise a still, grounded pet at a station boards whichever bus dwells there, if
            // any.
            if (Riding && PassengerBus.Boarding && walkingDirection != 0)
            {
                pet.SetOnTrail(PassengerBus.X + 20 * walkingDirection + 5 * walkingDirection);
                pet.Facing = walkingDirection;
                PassengerBus = null; reboardDelay = .85;
            }
            else if (allowBoarding && !Riding && reboardDelay == 0 && walkingDirection == 0 && AtStation(pet.X) && pet.Height == 0 && pet.Motion != AnimalMotion.Jump) PassengerBus = AtStop(Region(pet.X));
            if (Riding) pet.SetOnTrail(PassengerBus.X);
        }
    }
}
