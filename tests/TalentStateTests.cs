/*
 * Unit tests of TalentState: points follow the highest level ever observed, purchases are refused
 * while a node is locked, points run out, a node is full or the state is read-only, and Decode
 * keeps the data of any save it cannot accept. Parallel runs are turned off for the whole
 * assembly.
 */
using SkillTalentTrees;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TalentStateTests
{
    static TalentState At(int level) { var s = new TalentState(); s.Observe(level); return s; }

    [Fact]
    public void PointsFollowTheHighestLevelReached()
    {
        // Levels 4, 5, 99 and 100 earn 0, 1, 19 and 25 points.
        Assert.Equal(new[] { 0, 1, 19, 25 }, new[] { 4, 5, 99, 100 }.Select(l => At(l).Earned));
        TalentState s = At(100);
        // Dropping to level 30 keeps the 25 points earned at 100.
        s.Observe(30);
        Assert.Equal(25, s.Available);
    }

    [Fact]
    public void BuyIsRefusedWhenLockedOutOfPointsFullOrReadOnly()
    {
        TalentState s = At(100);
        Assert.False(s.Buy(1));
        for (int i = 0; i < 5; i++) Assert.True(s.Buy(0));
        Assert.False(s.Buy(0));
        for (int i = 0; i < 5; i++) Assert.True(s.Buy(2));
        Assert.True(s.Buy(4)); // either parent at 5/5 unlocks
        TalentState poor = At(5);
        Assert.True(poor.Buy(0));
        Assert.False(poor.Buy(0));
        Assert.False(TalentState.Decode("junk").Buy(0));
        s.Reset();
        Assert.Equal(0, s.Spent);
    }

    [Fact]
    public void DecodeTakesOverOldSavesAndKeepsUnreadableOnesReadOnly()
    {
        Assert.Equal("2;100;5;5;0;0;3;0;0;0", TalentState.Decode("2;100;5;5;0;0;3;0;0;0").Encode());
        TalentState legacy = TalentState.Decode("1;60;5;3;0;0");
        Assert.Equal((60, 0, false), (legacy.HighestLevel, legacy.Spent, legacy.ReadOnly));
        // Each of these is refused and read-only: a level that is not a number, a rank of 6, ranks
        // beyond what level 10 earns, a child rank without its parent, an unknown version 3 and an
        // old save with a rank on a locked node.
        foreach (string bad in new[] { "2;x;0;0;0;0;0;0;0;0", "2;100;6;0;0;0;0;0;0;0", "2;10;5;5;0;0;0;0;0;0", "2;100;0;5;0;0;0;0;0;0", "3;100;0;0;0;0;0;0;0;0", "1;60;0;0;3;0" })
            Assert.True(TalentState.Decode(bad).ReadOnly, bad);
    }
}
