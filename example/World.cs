// The host's part: loads the plug-in as BepInEx does, makes the small world the jobs need, and plays the game's
// side from typed commands, one a line; after each command the clock moves on half a second and one frame runs.
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class World
{
    /// <summary>
    /// Each word names a case of Run; the line is printed whenever Run refuses a command, whether
    /// the word is unknown or its arguments fail their checks.
    /// </summary>
    public const string Usage = "usage: level N | skills | arrow SKILL | hover N | click N | reset | practice | x | close | screen W H | die | chop | weight | save | relog";
    /// <summary>
    /// Destroying Loader removes the plug-in components placed on it, which is how the tests take
    /// the plug-in out. TreePrefab is assigned once, in the constructor.
    /// </summary>
    public readonly GameObject Loader = new GameObject("BepInEx_Manager"), TreePrefab;
    public readonly SkillsDialog Dialog;
    public readonly Vector3 TreeSpot = new Vector3(0, 0, 1.5f);
    public Player Player;
    readonly string file;

    public static void Main(string[] args)
    {
        // The optional first argument is the character file that Login reads and that the save and
        // relog commands use; without it those two commands print the usage line.
        var world = new World(args.Length > 0 ? args[0] : null);
        // Reading stops at end of input, and each line goes through Do, so every typed line costs
        // exactly one frame.
        for (string line; (line = Console.ReadLine()) != null;) world.Do(line);
    }

    /// <summary>Runs each command (the usage line for a bad one), then moves the clock on and runs a frame.</summary>
    public void Do(params string[] lines)
    {
        // A refused command still moves the clock and runs a frame.
        foreach (string line in lines) { if (!Run(line)) Console.WriteLine(Usage); Frame(); }
    }

    public World(string file = null)
    {
        this.file = file;
        // BepInEx's chainloader: each [BepInPlugin] type of the plug-in's assembly goes on the manager object.
        foreach (Type type in Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SkillTalentTrees.dll")).GetTypes())
            if (type.GetCustomAttribute<BepInPlugin>() != null) Loader.AddComponent(type);
        // Prefabs hang under this inactive object so they stay out of the running world, while
        // copies made from them by Instantiate are active.
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var db = new GameObject("ObjectDB", typeof(ObjectDB)).GetComponent<ObjectDB>();
        // Resin weighs 0.5 and every other item 2. The three axes share the Axes skill, 40 chop
        // damage and tool tier 1.
        foreach (string name in new[] { "Wood", "RoundLog", "FineWood", "Resin", "AxeStone", "AxeBronze", "AxeIron", "BeltStrength" })
        {
            var prefab = new GameObject(name, typeof(ItemDrop));
            prefab.transform.SetParent(prefabs.transform);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
            // Each item's drop prefab points back at its own prefab, so copies made by Item keep a
            // link to the prefab they came from.
            item.m_dropPrefab = prefab;
            item.m_shared.m_icons = new[] { new Sprite() };
            item.m_shared.m_weight = name == "Resin" ? 0.5f : 2f;
            if (name.StartsWith("Axe")) { item.m_shared.m_skillType = Skills.SkillType.Axes; item.m_shared.m_damages.m_chop = 40; item.m_shared.m_toolTier = 1; }
            db.m_items.Add(prefab);
        }
        // Before any talent changes it, a 40-chop axe fells the default 100-health tree on its
        // third hit (100, 60, 20, then -20). It breaks this 80-health log on its second hit (80,
        // 40, then 0).
        var log = new GameObject("BeechLog", typeof(ZNetView), typeof(TreeLog)).GetComponent<TreeLog>();
        log.m_health = 80;
        log.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = db.GetItemPrefab("RoundLog"), m_weight = 1 });
        log.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = db.GetItemPrefab("FineWood"), m_weight = 1 });
        var tree = new GameObject("Beech", typeof(ZNetView), typeof(TreeBase)).GetComponent<TreeBase>();
        tree.m_logPrefab = log.gameObject;
        tree.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = db.GetItemPrefab("Wood"), m_weight = 1 });
        log.transform.SetParent(prefabs.transform);
        tree.transform.SetParent(prefabs.transform);
        TreePrefab = tree.gameObject;
        // This is the single tree standing at start; Chop plants a new one at TreeSpot once
        // nothing is left in reach.
        UnityEngine.Object.Instantiate(TreePrefab, TreeSpot, Quaternion.identity);
        var canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        Dialog = new GameObject("SkillsDialog", typeof(RectTransform), typeof(SkillsDialog)).GetComponent<SkillsDialog>();
        // Passing false to SetParent keeps the dialog's local layout instead of its world
        // position.
        Dialog.transform.SetParent(canvas.transform, false);
        // Login comes last because Item looks its prefabs up in the ObjectDB filled above.
        Login();
    }

    /// <summary>Makes the local player, then loads its character from the file when there is one.</summary>
    void Login()
    {
        Player = new GameObject("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        // Axes and Run are given levels here; WoodCutting keeps its starting level until a "level
        // N" command sets it.
        Player.GetSkills().SetLevel(Skills.SkillType.Axes, 20);
        Player.GetSkills().SetLevel(Skills.SkillType.Run, 15);
        Player.m_rightItem = Item("AxeBronze", 1);
        // Starting weight is 2 for the axe, 50 × 2 for the wood and 2 for the belt, 104 in all,
        // which is the untalented figure the tests expect.
        Player.GetInventory().m_inventory.AddRange(new[] { Player.m_rightItem, Item("Wood", 50), Item("BeltStrength", 1) });
        // Loading runs after the defaults are set, so a saved character replaces them; with no
        // file, or a path that does not exist yet, the character starts fresh.
        if (file != null && File.Exists(file)) Player.Load(new ZPackage(File.ReadAllBytes(file)));
        // The local player is set only after loading, so it is never a half-built character.
        Player.m_localPlayer = Player;
    }

    static ItemDrop.ItemData Item(string name, int stack)
    {
        ItemDrop.ItemData prefab = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;
        // The new item takes the prefab's shared data and drop prefab and gets its own stack
        // count.
        return new ItemDrop.ItemData { m_shared = prefab.m_shared, m_dropPrefab = prefab.m_dropPrefab, m_stack = stack };
    }

    /// <summary>
    /// Window and Panel are looked up by name on each use; Panel can be absent, so Run and Frame
    /// test it before touching it.
    /// </summary>
    public Transform Window => Utils.FindChild(Dialog.transform, "bkg");
    public Transform Panel => Utils.FindChild(Dialog.transform, "WoodcuttingTalentSidePanel");
    /// <summary>
    /// Talent nodes are the buttons that carry an EventTrigger, in hierarchy order with inactive
    /// ones included; this order gives the indexes 0 to 7 used by hover and click.
    /// </summary>
    public Button[] Nodes => Panel.GetComponentsInChildren<EventTrigger>(true).Select(t => t.GetComponent<Button>()).ToArray();
    /// <summary>The panel's "x", reset and practice buttons.</summary>
    public Button[] Buttons => Panel.GetComponentsInChildren<Button>(true).Where(b => !b.GetComponent<EventTrigger>()).ToArray();
    /// <summary>The panel's title, summary, eight rank labels, detail and hint.</summary>
    public string[] Texts => Panel.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).ToArray();
    /// <summary>
    /// This is the WoodCutting skill's accumulator, or 0 while that skill is not in the list.
    /// </summary>
    public float Xp => Player.GetSkills().GetSkillList().Find(s => s.m_info.m_skill == Skills.SkillType.WoodCutting)?.m_accumulator ?? 0;

    public bool Run(string line)
    {
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int n = 0, m = 0;
        // n stays 0 when the second word does not parse. node is true only for 0 to 7 with the
        // panel present, so "hover 9" falls through to default and prints the usage line.
        bool number = a.Length > 1 && int.TryParse(a[1], out n), node = number && n >= 0 && n < 8 && Panel;
        switch (a.FirstOrDefault())
        {
            case "level" when number: Player.GetSkills().SetLevel(Skills.SkillType.WoodCutting, n); break;
            case "skills":
                Dialog.Setup(Player);
                foreach (GameObject row in Dialog.m_elements)
                {
                    Button arrow = row.transform.Find("WoodcuttingTalentArrow").GetComponent<Button>();
                    Console.WriteLine(row.GetComponentInChildren<TMP_Text>().text + ": arrow " + (arrow.interactable ? "enabled" : "disabled") + ", " + arrow.GetComponent<UITooltip>().m_text);
                }
                break;
            // The row is found by its exact label, as in "arrow WoodCutting".
            case "arrow" when a.Length > 1 && Dialog.m_elements.Find(r => r.GetComponentInChildren<TMP_Text>().text == a[1]) is GameObject row:
                row.transform.Find("WoodcuttingTalentArrow").GetComponent<Button>().OnPointerClick(new PointerEventData()); break;
            case "hover" when node: Nodes[n].GetComponent<EventTrigger>().OnPointerEnter(new PointerEventData()); break;
            case "click" when node: Nodes[n].OnPointerClick(new PointerEventData()); break;
            // The command word's index picks the button: x gives 0, reset 1 and practice 2, the
            // same order as Buttons.
            case "x" or "reset" or "practice" when Panel: Buttons[Array.IndexOf(new[] { "x", "reset", "practice" }, a[0])].OnPointerClick(new PointerEventData()); break;
            case "close": Dialog.OnClose(); break;
            // Both numbers must parse; width comes from n and height from m.
            case "screen" when number && a.Length > 2 && int.TryParse(a[2], out m): Screen.SetResolution(n, m, false); break;
            case "die": Player.m_health = 0; Player.GetSkills().OnDeath(); break;
            case "chop": Chop(); break;
            case "weight": Console.WriteLine("weight " + Player.GetInventory().GetTotalWeight()); break;
            case "save" when file != null: var pkg = new ZPackage(); Player.Save(pkg); File.WriteAllBytes(file, pkg.GetArray()); break;
            // The old player is destroyed and Login reads the saved file into a new one.
            case "relog" when file != null: UnityEngine.Object.Destroy(Player.gameObject); Login(); break;
            default: return false;
        }
        return true;
    }

    /// <summary>The player swings its axe at what stands in reach; a new tree grows when nothing is left.</summary>
    void Chop()
    {
        var attack = new Attack { m_character = Player, m_weapon = Player.m_rightItem };
        // Each target's health, the axe's durability, the xp and the count of created items are
        // all taken before the swing, so the lines printed after it are differences.
        MonoBehaviour[] targets = attack.GetTargets();
        float[] health = targets.Select(Health).ToArray();
        float durability = attack.m_weapon.m_durability, xp = Xp;
        int made = ItemDrop.s_created.Count;
        Console.WriteLine("stamina " + attack.GetAttackStamina());
        attack.DoMeleeAttack();
        Console.WriteLine("durability " + durability + " -> " + attack.m_weapon.m_durability);
        // A target destroyed by the swing tests false and is shown as 0.
        for (int i = 0; i < targets.Length; i++) Console.WriteLine(targets[i].gameObject.name + " health " + health[i] + " -> " + (targets[i] ? Health(targets[i]) : 0));
        Console.WriteLine("woodcutting xp +" + (Xp - xp));
        // Only items created during this swing are counted, grouped by name.
        foreach (var drops in ItemDrop.s_created.Skip(made).GroupBy(d => d.gameObject.name)) Console.WriteLine("appeared " + drops.Key + " x" + drops.Count());
        // When nothing is in reach after the swing, a new tree is planted at TreeSpot.
        if (attack.GetTargets().Length == 0) UnityEngine.Object.Instantiate(TreePrefab, TreeSpot, Quaternion.identity);
    }

    /// <summary>
    /// The ZDO value is read with the piece's own m_health as default, the same rule TreeBase.Hit
    /// uses, so an unhit piece reports full health. A target that is neither TreeBase nor TreeLog
    /// makes the cast throw.
    /// </summary>
    static float Health(MonoBehaviour target) => target.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, target is TreeBase tree ? tree.m_health : ((TreeLog)target).m_health);

    public void Frame()
    {
        // Only unscaled time is advanced, by 0.5 seconds per frame.
        Time.unscaledTime += 0.5f;
        MonoBehaviour.Frame();
        // Nothing is printed while the panel is missing or hidden.
        if (!Panel || !Panel.gameObject.activeInHierarchy) return;
        string[] t = Texts;
        // From Texts this prints the summary (1), the eight rank labels (2 to 9), the detail (10)
        // and the hint (11); the title at 0 is left out.
        Console.WriteLine(t[1] + "\n" + string.Join(" ", t.Skip(2).Take(8)) + "\n" + t[10] + "\n" + t[11]);
        // Skipping the first button leaves the reset and practice labels.
        Console.WriteLine(string.Join(" | ", Buttons.Skip(1).Select(b => b.GetComponentInChildren<Text>().text)));
        foreach (var (name, r) in new[] { ("panel", ScreenRect(Panel)), ("window", ScreenRect(Window)) }) Console.Write($"{name} ({r.xMin:0},{r.yMin:0})-({r.xMax:0},{r.yMax:0}) ");
        Console.WriteLine();
    }

    public static Rect ScreenRect(Transform t)
    {
        var c = new Vector3[4];
        ((RectTransform)t).GetWorldCorners(c);
        // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that order,
        // so corners 0 and 2 span the rectangle.
        return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y);
    }
}
