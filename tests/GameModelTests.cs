/*
 * Unit tests for three client models. ChatHistory should drop repeated ids and blank messages,
 * page five records at a time, and clamp scrolling at the oldest record. OnlineRoster should
 * describe the local pet, a bus rider and a walker, each at its own position. WalkControls should
 * map clicks to actions, with one set of results on foot and another while riding. Each test
 * builds its own objects, so the tests share no state.
 */
using System.Linq;
using JalriNia;
using Xunit;

public class GameModelTests {
    static ChatRecord Record(int id) {
        return new ChatRecord { messageId = id.ToString(), nickname = "旅客", text = "湖边见" };
    }

    [Fact]
    public void ChatHistoryPagesScrollsAndSkipsRepeatedIds() {
        // The second record with id 1 and the blank record "x" must be dropped. Scroll(11, 5) is
        // expected to reach ids 1 to 5, which holds only if the kept list is exactly ids 1 to 16.
        var history = new ChatHistory(new[] { Record(1), Record(1), new ChatRecord { messageId = "x", text = " " } });
        for (int id = 2; id <= 16; id++) history.Add(Record(id));
        int changes = 0;
        history.Changed += delegate { changes++; };
        history.Add(Record(16));
        history.Latest();
        Assert.Equal(new[] { "12", "13", "14", "15", "16" }, history.Page().Select(r => r.messageId));
        Assert.Equal("旅客：湖边见", history.Page()[0].DisplayLine());
        // A positive amount scrolls toward older records: from the page starting at 12, going back
        // 11 gives the page starting at 1.
        history.Scroll(11, 5);
        Assert.Equal(new[] { "1", "2", "3", "4", "5" }, history.Page().Select(r => r.messageId));
        history.Scroll(3, 5);
        Assert.Equal("1", history.Page()[0].messageId);
        // The duplicate add, Latest and the two scrolls together are expected to raise Changed
        // only once.
        Assert.Equal(1, changes);
    }

    [Fact]
    public void OnlineRosterListsSelfRiderAndWalkerAndRemoves() {
        var route = new Route();
        var pet = new Pet(); pet.SetOnTrail(Route.Station(0));
        var roster = new OnlineRoster("self", pet, route, () => 2000);
        roster.Receive(null, 1000);
        // The local player is shown at the pet's own spot, Station(0), not at a received x.
        roster.Receive(new WorldPlayer { id = "self", nickname = "小河" }, 1000);
        // Bus index 3 is expected to be shown as route 4, placed where the local route's bus 3 is.
        roster.Receive(new WorldPlayer { id = "b-rider", nickname = "松柏", busId = 3 }, 1000);
        // With direction -1, a stamp of 1000 and a clock of 2000, the walker is expected to be
        // shown 51 to the left of Station(5).
        roster.Receive(new WorldPlayer { id = "c-walker", nickname = "山风", x = Route.Station(5), direction = -1 }, 1000);
        Assert.Equal(new[] {
            "小河（自己）    " + WorldTerrain.Place(Route.Station(0)),
            "松柏  ·  4路公交    " + WorldTerrain.Place(route.Fleet[3].X),
            "山风    " + WorldTerrain.Place(Route.Station(5) - 51) }, roster.Lines);
        roster.Remove("b-rider");
        Assert.Equal(2, roster.Count);
        Assert.Equal("山风    " + WorldTerrain.Place(Route.Station(5) - 51), roster.Lines[1]);
    }

    [Fact]
    public void WalkControlsFollowTheRoute() {
        var route = new Route();
        var pet = new Pet(); pet.SetOnTrail(Route.Station(0));
        Assert.Equal(WalkControl.Left, WalkControls.At(69, 47, 280, 94, 0, route));
        Assert.Equal(WalkControl.Right, WalkControls.At(210, 47, 280, 94, 0, route));
        Assert.Equal(WalkControl.Jump, WalkControls.At(140, 47, 280, 94, 0, route));
        Assert.Equal(WalkControl.Pause, WalkControls.At(70, 47, 280, 94, 1, route));
        while (!route.Riding) route.Advance(.025, pet, 0, true);
        Assert.Equal(WalkControl.Right, WalkControls.At(260, 47, 280, 94, 0, route));
        Assert.Equal(WalkControl.None, WalkControls.At(140, 47, 280, 94, 0, route));
        // Advancing just past the bus's remaining time is expected to leave neither screen side
        // clickable.
        route.Advance(route.PassengerBus.Remaining + .05, pet, 0, true);
        Assert.Equal(WalkControl.None, WalkControls.At(20, 47, 280, 94, 0, route));
        Assert.Equal(WalkControl.None, WalkControls.At(260, 47, 280, 94, 0, route));
    }
}
