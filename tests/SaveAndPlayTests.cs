/*
 * Plays single attacks and chops against stub trees with different saved talent strings and checks
 * stamina, wear, weight, xp and the bonus items. Other tests check that ranks survive a save, a
 * reload and a relog. Data under the old key is taken over, and a save with an impossible rank is
 * kept as it is with talents off. The last test sends the bonus RPC by hand to show that a
 * repeated package, a player owned by another peer and a hit that does no damage give no extra
 * drop.
 */
using UnityEngine;
using Xunit;

public class SaveAndPlayTests
{
    [Fact]
    public void SavedRanksComeBackOnLoadAndRelog()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sav");
        using var w = new TestWorld(null, file);
        // Two ranks are saved before a third is bought, so reloading the file must bring back 2/5.
        w.Do("level 40", "skills", "arrow WoodCutting", "click 0", "click 0", "save", "click 0");
        w.Player.Load(new ZPackage(File.ReadAllBytes(file)));
        w.Frame();
        Assert.Equal("2/5", w.Texts[2]);
        w.Do("relog");
        Assert.Equal("2;40;2;0;0;0;0;0;0;0", w.Player.m_customData[TestWorld.Key]);
        File.Delete(file);
    }

    [Fact]
    public void OldSavesAreTakenOverAndUnreadableOnesKeptWithTalentsOff()
    {
        using (var w = new TestWorld())
        {
            // The old key holds version-1 data; after a frame the new key holds the level 60 from
            // it and no ranks.
            w.Player.m_customData["brothers.woodcuttingtalents.v1"] = "1;60;5;3;0;0";
            w.Frame();
            Assert.Equal("2;60;0;0;0;0;0;0;0;0", w.Player.m_customData[TestWorld.Key]);
        }
        // A rank of 9 cannot be valid, so the save is read-only: clicks leave it unchanged, the
        // hint says so and stamina stays 20.
        using (var w = new TestWorld("2;100;5;0;0;0;0;0;0;9"))
        {
            w.Do("skills", "arrow WoodCutting", "click 0");
            Assert.Equal("2;100;5;0;0;0;0;0;0;9", w.Player.m_customData[TestWorld.Key]);
            Assert.Equal("Save data preserved; see game log.", w.Texts[11]);
            Assert.Equal(20f, w.Attack().GetAttackStamina());
        }
    }

    /// <summary>
    /// One melee attack, returning its stamina cost, durability lost, inventory weight and
    /// woodcutting xp gained, all rounded to three places.
    /// </summary>
    static (float stamina, float wear, float weight, float xp) Play(string saved)
    {
        using var w = new TestWorld(saved);
        Attack attack = w.Attack();
        float durability = attack.m_weapon.m_durability, xp = w.Xp, stamina = attack.GetAttackStamina();
        attack.DoMeleeAttack();
        return (MathF.Round(stamina, 3), MathF.Round(durability - attack.m_weapon.m_durability, 3), MathF.Round(w.Player.GetInventory().GetTotalWeight(), 3), MathF.Round(w.Xp - xp, 3));
    }

    [Fact]
    public void TalentsLowerStaminaWearAndWoodWeightAndRaiseXp()
    {
        // Untalented: 20 stamina, 1 wear, 104 weight (see the starting inventory) and 1 xp.
        Assert.Equal((20f, 1f, 104f, 1f), Play(null));
        Assert.Equal((12f, .5f, 34f, 1f), Play("2;100;5;5;0;5;0;0;5;0"));
        Assert.Equal(2f, Play("2;100;5;0;5;0;0;5;0;0").xp);
    }

    const string Kindling = "2;100;5;5;0;0;5;0;0;0";

    [Fact]
    public void KindlingGivesOneWoodEachDamagingHitAndNoResin()
    {
        using var w = new TestWorld(Kindling);
        // Stub trees drop nothing themselves, so the five Wood are exactly one bonus per damaging
        // hit.
        Assert.Equal(Enumerable.Repeat("Wood", 5), w.Chop(5));
    }

    [Fact]
    public void ResinTapperGivesResin()
    {
        // A fixed seed makes the random bonus drops repeat from run to run.
        UnityEngine.Random.InitState(7);
        using var w = new TestWorld("2;100;5;0;5;0;0;5;0;5");
        Assert.Contains("Resin", w.Chop(5));
    }

    [Fact]
    public void LuckyChopGivesWoodThatThisTreeOrItsLogsDrop()
    {
        UnityEngine.Random.InitState(7);
        using var w = new TestWorld("2;100;5;0;5;0;0;0;0;0");
        string[] drops = w.Chop(5);
        Assert.NotEmpty(drops);
        Assert.All(drops, d => Assert.Contains(d, new[] { "Wood", "RoundLog", "FineWood" }));
    }

    [Fact]
    public void NoBonusForAReplayedTokenAStrangeSenderOrAnUndamagingHit()
    {
        using var w = new TestWorld(Kindling);
        var pkg = new ZPackage();
        // The hand-built payload is one 32-character string and three ints, followed by the
        // serialized hit. Sending the same package twice must give only one drop; each delivery
        // reads a fresh copy from its start.
        pkg.Write(new string('a', 32)); pkg.Write(0); pkg.Write(0); pkg.Write(5);
        var hit = new HitData { m_toolTier = 1, m_attacker = w.Player.GetComponent<ZNetView>().GetZDO().m_uid };
        hit.m_damage.m_chop = 40;
        hit.Serialize(ref pkg);
        MonoBehaviour tree = w.Attack().GetTargets()[0];
        int before = ItemDrop.s_created.Count;
        for (int i = 0; i < 2; i++) tree.GetComponent<ZNetView>().InvokeRPC("BrothersWoodcutting_Hit_v2", pkg);
        Assert.Equal(1, ItemDrop.s_created.Count - before);
        // With the player owned by peer 2, a chop gives no bonus.
        w.Player.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        Assert.Empty(w.Chop(1));
        w.Player.GetComponent<ZNetView>().GetZDO().SetOwner(ZNetView.Peer);
        ((TreeBase)tree).m_minToolTier = 5;
        Assert.Empty(w.Chop(1));
    }
}
