/*
 * Tests the plug-in end to end through TestWorld, feeding it the same commands a typed session
 * would. They check that loading patches the game and destroying the loader unpatches it, and that
 * only the WoodCutting row gets an enabled arrow. They also cover buying ranks in the talent
 * panel, the two-step reset, practice mode and where the panel sits on screen. Saved strings are
 * read as a version, a highest level and then one rank per node.
 */
using HarmonyLib;
using SkillTalentTrees;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class JobTests
{
    [Fact]
    public void LoadingPatchesTheGameAndDestroyingThePluginUnpatchesIt()
    {
        // Node 0 at 5/5 brings attack stamina from 20 down to 12; once the loader is destroyed,
        // the base 20 returns.
        using var w = new TestWorld("2;100;5;0;0;0;0;0;0;0");
        Assert.True(Harmony.HasAnyPatches(Plugin.Id));
        Assert.Equal(12f, w.Attack().GetAttackStamina(), 3);
        UnityEngine.Object.Destroy(w.Loader);
        Assert.False(Harmony.HasAnyPatches(Plugin.Id));
        Assert.Equal(20f, w.Attack().GetAttackStamina());
    }

    [Fact]
    public void OnlyWoodcuttingGetsAnEnabledArrowEvenBeforeItIsLearnt()
    {
        using var w = new TestWorld();
        w.Run("skills");
        // Running skills twice checks that setting the dialog up again still leaves one arrow per
        // row.
        w.Run("skills");
        Assert.Equal(new[] { "Axes:False:This skill's talent tree is not built yet.:1", "Run:False:This skill's talent tree is not built yet.:1", "WoodCutting:True:Open the Woodcutting talent tree:1" },
            w.Dialog.m_elements.Select(r => { Button b = r.GetComponentInChildren<Button>(); return $"{r.GetComponentInChildren<TMPro.TMP_Text>().text}:{b.interactable}:{b.GetComponent<UITooltip>().m_text}:{r.GetComponentsInChildren<Button>().Length}"; }));
    }

    static TestWorld Opened(string saved = null)
    {
        var w = new TestWorld(saved);
        // Level 40, open the skills dialog, then press the WoodCutting arrow so the talent panel
        // is open.
        w.Do("level 40", "skills", "arrow WoodCutting");
        return w;
    }

    [Fact]
    public void ClickingBuysOnlyUnlockedRanksAndSavesThem()
    {
        using TestWorld w = Opened();
        w.Run("hover 1");
        Assert.Contains("Careful Edge  0/5", w.Texts[10]);
        Assert.Contains("Requires Steady Swing 5/5", w.Texts[10]);
        // Node 1 is locked behind node 0 at 5/5, so this click buys nothing. The click on node 0
        // buys one rank, and it is written to the save at once.
        w.Run("click 1");
        w.Run("click 0");
        Assert.Equal("2;40;1;0;0;0;0;0;0;0", w.Player.m_customData[TestWorld.Key]);
        // Level 40 earns 8 points; one is spent, so 7 remain.
        Assert.StartsWith("Level 40  |  Points: 7", w.Texts[1]);
        Assert.Equal(.42f, w.Nodes[1].colors.normalColor.r);
    }

    [Fact]
    public void ResetNeedsASecondClickAndAnyOtherClickCancelsIt()
    {
        using TestWorld w = Opened("2;40;2;0;0;0;0;0;0;0");
        w.Run("reset");
        Assert.Equal("Confirm reset", w.Buttons[1].GetComponentInChildren<Text>().text);
        // The click cancels the armed reset and also buys a rank, taking node 0 from 2/5 to 3/5.
        // The next reset only arms again, and the one after clears the ranks.
        w.Run("click 0");
        w.Run("reset");
        Assert.Equal("3/5", w.Texts[2]);
        w.Run("reset");
        Assert.Equal("2;40;0;0;0;0;0;0;0;0", w.Player.m_customData[TestWorld.Key]);
    }

    [Fact]
    public void PracticeAppliesTemporaryPointsWithoutTouchingTheSave()
    {
        using TestWorld w = Opened();
        w.Run("practice");
        for (int i = 0; i < 5; i++) w.Run("click 0");
        // Console output is captured around one frame to catch the practice banner that Frame
        // prints.
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        w.Frame();
        Console.SetOut(console);
        Assert.Contains("WOODCUTTING PRACTICE ACTIVE", output.ToString());
        Assert.StartsWith("Level 40  |  Points: 20\nPRACTICE ALLOCATIONS", w.Texts[1]);
        // Practice ranks lower stamina like real ones while the saved string keeps zero ranks;
        // leaving practice restores 20.
        Assert.Equal(12f, w.Attack().GetAttackStamina(), 3);
        Assert.Equal("2;40;0;0;0;0;0;0;0;0", w.Player.m_customData[TestWorld.Key]);
        w.Run("practice");
        Assert.Equal(20f, w.Attack().GetAttackStamina());
    }

    [Fact]
    public void PanelStandsBesideTheWindowInsideTheScreenAndHidesOnDeath()
    {
        using TestWorld w = Opened();
        Assert.True(World.ScreenRect(w.Panel).xMin > World.ScreenRect(w.Window).xMax);
        // On a 1000 × 700 screen the panel moves to the window's left and stays inside the screen.
        w.Do("screen 1000 700");
        Rect panel = World.ScreenRect(w.Panel);
        Assert.True(panel.xMax < World.ScreenRect(w.Window).xMin && panel.xMin >= 0 && panel.yMin >= 0 && panel.yMax <= 700);
        w.Do("die");
        Assert.False(w.Panel.gameObject.activeInHierarchy);
    }
}
