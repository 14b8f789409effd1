// Stand-in for Valheim's own classes (assembly_valheim) that the mod names: the player, its skills and inventory,
// the Skills dialog, attacks, items and the object database. Plain behaviour, just enough for the mod's jobs.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public Skills m_skills = new Skills();
    public bool IsDead() => m_health <= 0f;
    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType type) => m_skills.GetSkillLevel(type);
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_rightItem;
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public long m_playerID;
    public long GetPlayerID() => m_playerID;

    /// <summary>
    /// Writes only the skills and the custom data, unlike Valheim's Player.Save, which stores far
    /// more of the player's state.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        m_skills.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    public void Load(ZPackage pkg)
    {
        m_skills.Load(pkg);
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
    }
}

public class Skills
{
    public enum SkillType { None, Axes, WoodCutting, Run }
    public class SkillDef { public SkillType m_skill; }
    public class Skill { public SkillDef m_info; public float m_level, m_accumulator; }
    readonly List<Skill> m_skills = new List<Skill>();

    Skill GetSkill(SkillType type)
    {
        Skill skill = m_skills.Find(s => s.m_info.m_skill == type);
        if (skill == null) m_skills.Add(skill = new Skill { m_info = new SkillDef { m_skill = type } });
        return skill;
    }
    public List<Skill> GetSkillList() => m_skills;
    public float GetSkillLevel(SkillType type) => m_skills.Find(s => s.m_info.m_skill == type)?.m_level ?? 0f;
    public void SetLevel(SkillType type, float level) => GetSkill(type).m_level = level;
    /// <summary>
    /// Only adds the factor to the accumulator, so a level never rises here; Valheim's RaiseSkill
    /// also turns accumulated progress into level gains.
    /// </summary>
    public void RaiseSkill(SkillType type, float factor = 1f) => GetSkill(type).m_accumulator += factor;
    /// <summary>A death costs every skill 5% of its level.</summary>
    public void OnDeath() { foreach (Skill s in m_skills) s.m_level *= 0.95f; }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skills.Count);
        foreach (Skill s in m_skills) { pkg.Write((int)s.m_info.m_skill); pkg.Write(s.m_level); pkg.Write(s.m_accumulator); }
    }
    public void Load(ZPackage pkg)
    {
        m_skills.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) { Skill s = GetSkill((SkillType)pkg.ReadInt()); s.m_level = pkg.ReadSingle(); s.m_accumulator = pkg.ReadSingle(); }
    }
}

public class SkillsDialog : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_tooltipAnchor;
    public List<GameObject> m_elements = new List<GameObject>();
    RectTransform m_window;

    void Awake()
    {
        var window = new GameObject("bkg", typeof(RectTransform), typeof(Image));
        window.GetComponent<Image>().sprite = new Sprite();
        window.transform.SetParent(transform, false);
        m_window = (RectTransform)window.transform;
        m_window.sizeDelta = new Vector2(400, 600);
        m_tooltipAnchor = m_window;
        m_elementPrefab = new GameObject("SkillElement", typeof(RectTransform));
        foreach (string child in new[] { "name", "levelbar_total", "levelbar", "currentlevel", "leveltext" })
            new GameObject(child, typeof(RectTransform), child == "name" ? typeof(TextMeshProUGUI) : typeof(Image)).transform.SetParent(m_elementPrefab.transform, false);
        ((RectTransform)m_elementPrefab.transform.Find("levelbar_total")).anchorMax = new Vector2(1, .5f);
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Rows get just the skill name and a stacked position; the bars and level text of Valheim's
    /// dialog stay untouched here.
    /// </summary>
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        foreach (GameObject row in m_elements) Destroy(row);
        m_elements.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            GameObject row = Instantiate(m_elementPrefab, m_window);
            row.GetComponentInChildren<TMP_Text>().text = skill.m_info.m_skill.ToString();
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0, 250 - 32 * m_elements.Count);
            m_elements.Add(row);
        }
    }

    public void OnClose() => gameObject.SetActive(false);
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackStamina = 20f, m_attackRange = 2f;

    public float GetAttackStamina() => m_attackStamina;
    /// <summary>The trees and logs standing within reach of the character.</summary>
    public MonoBehaviour[] GetTargets() => MonoBehaviour.s_all.Where(m => (m is TreeBase || m is TreeLog) && m.gameObject.activeInHierarchy &&
        Vector3.Distance(m.transform.position, m_character.transform.position) <= m_attackRange).ToArray();

    /// <summary>Hits every tree and log in reach, then wears the weapon and raises its skill (and Woodcutting on wood).</summary>
    public void DoMeleeAttack()
    {
        Vector3 from = m_character.transform.position;
        MonoBehaviour[] targets = GetTargets();
        foreach (MonoBehaviour m in targets)
        {
            var hit = new HitData { m_damage = m_weapon.m_shared.m_damages, m_toolTier = m_weapon.m_shared.m_toolTier, m_point = m.transform.position,
                m_dir = (m.transform.position - from).normalized, m_attacker = m_character.GetComponent<ZNetView>().GetZDO().m_uid };
            if (m is TreeBase tree) tree.Damage(hit); else ((TreeLog)m).Damage(hit);
        }
        m_weapon.m_durability -= m_weapon.m_shared.m_useDurabilityDrain;
        m_character.GetSkills().RaiseSkill(m_weapon.m_shared.m_skillType);
        if (targets.Length > 0) m_character.GetSkills().RaiseSkill(Skills.SkillType.WoodCutting);
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public float GetTotalWeight() { float total = 0f; foreach (ItemDrop.ItemData item in m_inventory) total += item.GetWeight(-1); return total; }
    /// <summary>No item here is spawned with cheats.</summary>
    public bool CheatedDamagingItemEquipped() => false;
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_created = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    /// <summary>Registers a new item that appeared in the world.</summary>
    public static void OnCreateNew(GameObject go, bool cheated) => s_created.Add(go.GetComponent<ItemDrop>());

    public class SharedData
    {
        public float m_weight = 1f, m_useDurabilityDrain = 1f;
        public Sprite[] m_icons = new Sprite[0];
        public Skills.SkillType m_skillType;
        public HitData.DamageTypes m_damages;
        public int m_toolTier;
    }
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;
        public float GetWeight(int stack = -1) => m_shared.m_weight * (stack < 0 ? m_stack : stack);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class UITooltip : MonoBehaviour
{
    public string m_topic, m_text;
    /// <summary>
    /// The anchor and offset are ignored here; only the topic and text are kept.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 offset = default) { m_topic = topic; m_text = text; }
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }
    /// <summary>
    /// searchType is ignored, so the search is always depth-first here; Valheim's FindChild honours
    /// the chosen order.
    /// </summary>
    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        foreach (Transform child in parent.m_children)
        {
            if (child.gameObject.name == name) return child;
            Transform found = FindChild(child, name);
            if (found != null) return found;
        }
        return null;
    }
}
