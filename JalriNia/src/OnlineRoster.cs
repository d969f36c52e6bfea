/*
 * Keeps the latest server state of each online player and turns it into the roster window's lines.
 * Receive and Remove update the ordinal-sorted table and rebuild the lines at the clock's time.
 * Calling RefreshLocations with a later server time moves walkers along between updates. Changed
 * fires only when the lines differ, and OnlineRosterWindow redraws its count and list on each
 * Changed until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace JalriNia {
    /// <summary>
    /// The players online, as lines for the roster window: the local player first, then the
    /// others in ordinal id order. Places follow the local pet, a rider's bus or a walker's trail.
    /// </summary>
    internal sealed class OnlineRoster {
        /// <summary>
        /// SampleTime is the server time in ms at which State held; walkers are moved forward from
        /// it.
        /// </summary>
        struct Entry { public WorldPlayer State; public long SampleTime; }
        readonly SortedList<string, Entry> players = new SortedList<string, Entry>(StringComparer.Ordinal);
        readonly string self;
        readonly Pet pet;
        readonly Route route;
        readonly Func<double> clock;
        string[] lines = new string[0];
        public event Action Changed = delegate { };
        public int Count { get { return players.Count; } }
        public IReadOnlyList<string> Lines { get { return lines; } }
        public OnlineRoster(string selfId, Pet pet, Route route, Func<double> clock) {
            self = selfId; this.pet = pet; this.route = route; this.clock = clock;
        }
        /// <summary>
        /// The latest state wins; null states and states without an id are ignored.
        /// </summary>
        public void Receive(WorldPlayer player, long serverTimeMs) {
            if (player == null || string.IsNullOrEmpty(player.id)) return;
            // A newer state for an id replaces the older one along with its sample time.
            players[player.id] = new Entry { State = player, SampleTime = serverTimeMs };
            RefreshLocations(clock());
        }
        public void Remove(string id) {
            if (id != null && players.Remove(id)) RefreshLocations(clock());
        }
        /// <summary>
        /// now is server time in ms. Changed is raised only when a line differs.
        /// </summary>
        public void RefreshLocations(double now) {
            var next = new List<string>();
            Entry own;
            // The local line appears only after the server has sent a state for self, and its
            // place comes from the local pet, not from that state.
            if (self != null && players.TryGetValue(self, out own))
                next.Add(own.State.nickname + "（自己）    " + WorldTerrain.Place(pet.X));
            foreach (var pair in players) {
                if (pair.Key == self) continue;
                WorldPlayer state = pair.Value.State;
                // A rider is placed at its bus's current X, and busId + 1 is shown as the route
                // number. A walker is placed by TrailPosition with the ms since its sample, e.g.
                // now 5000 and sample 4000 pass 1000.
                next.Add(state.busId != null
                    ? state.nickname + "  ·  " + (state.busId.Value + 1) + "路公交    " + WorldTerrain.Place(route.Fleet[state.busId.Value].X)
                    : state.nickname + "    " + WorldTerrain.Place(state.TrailPosition(now - pair.Value.SampleTime)));
            }
            string[] result = next.ToArray();
            // Lines that are equal item by item leave Changed unraised.
            if (result.SequenceEqual(lines)) return;
            lines = result;
            Changed();
        }
        internal static void Verify() {
            Route route = new Route();
            Pet pet = new Pet(); pet.SetOnTrail(Route.Station(2));
            double now = 5000;
            var roster = new OnlineRoster("me", pet, route, () => now);
            int changes = 0;
            roster.Changed += delegate { changes++; };
            // The null state changes nothing, so the three real states give exactly three Changed
            // events.
            roster.Receive(null, 0);
            roster.Receive(new WorldPlayer { id = "walker", nickname = "松柏", x = Route.Station(4), direction = 1 }, 4000);
            roster.Receive(new WorldPlayer { id = "me", nickname = "小河" }, 4000);
            roster.Receive(new WorldPlayer { id = "rider", nickname = "山风", busId = 7 }, 4000);
            // Bus 7 is listed as 8, and the walker sampled 1000 ms earlier is expected 51 units
            // past Station(4).
            if (roster.Count != 3 || changes != 3 || roster.Lines[0] != "小河（自己）    " + WorldTerrain.Place(Route.Station(2)) ||
                    roster.Lines[1] != "山风  ·  8路公交    " + WorldTerrain.Place(route.Fleet[7].X) ||
                    roster.Lines[2] != "松柏    " + WorldTerrain.Place(Route.Station(4) + 51)) {
                throw new InvalidOperationException("The roster lists the local player first, then riders and walkers with their places.");
            }
            // At 51 units per second, 23040 × 1000 / 51 ms more should put the walker 51 past
            // Station(5).
            now = 5000 + 23040 * 1000.0 / 51;
            roster.RefreshLocations(now);
            if (changes != 4 || roster.Lines[2] != "松柏    " + WorldTerrain.Place(Route.Station(5) + 51)) {
                throw new InvalidOperationException("A walking player's place follows the trail.");
            }
            roster.Remove("rider");
            // Removing an unknown id raises nothing, so only the rider's removal counts.
            roster.Remove("nobody");
            if (roster.Count != 2 || changes != 5 || roster.Lines[1] != "松柏    " + WorldTerrain.Place(Route.Station(5) + 51)) {
                throw new InvalidOperationException("A departing player leaves the roster at once.");
            }
        }
    }

    /// <summary>
    /// Follows the roster while open and unsubscribes when disposed.
    /// </summary>
    internal sealed class OnlineRosterWindow : Form {
        private readonly OnlineRoster roster;
        private readonly Label count = new Label { AutoSize = true, Margin = new Padding(0, 0, 0, 6) };
        private readonly ListBox list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        public OnlineRosterWindow(OnlineRoster roster) {
            this.roster = roster;
            Text = "在线名单"; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(420, 300);
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10),
                ColumnCount = 1, RowCount = 2 };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.Controls.Add(count, 0, 0); panel.Controls.Add(list, 0, 1);
            Controls.Add(panel);
            // Filled once here for the current state, since Changed reports only later
            // differences.
            Fill();
            roster.Changed += Fill;
        }
        private void Fill() {
            count.Text = "当前在线：" + roster.Count;
            // BeginUpdate and EndUpdate hold repainting until the whole list is replaced.
            list.BeginUpdate(); list.Items.Clear();
            foreach (string line in roster.Lines) list.Items.Add(line);
            list.EndUpdate();
        }
        protected override void Dispose(bool disposing) {
            // Unsubscribing stops the roster from calling Fill on disposed controls and from
            // keeping the closed window reachable.
            if (disposing) roster.Changed -= Fill;
            base.Dispose(disposing);
        }
    }
}
