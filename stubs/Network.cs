// Stand-in for Valheim's network layer and trees (ZNetView, ZDO, ZDOVars, ZPackage, HitData, TreeBase, TreeLog,
// DropTable): one peer that owns every object; an RPC is delivered at once to the object's own handler.
using UnityEngine;

public class ZPackage
{
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    /// <summary>A package to read from its start.</summary>
    public ZPackage(byte[] data) : this() { writer.Write(data); stream.Position = 0; }
    public byte[] GetArray() => stream.ToArray();
    public void Write(int v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(string v) => writer.Write(v);
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}

public static class ZDOVars { public static readonly int s_health = "health".GetHashCode(); }

public class ZDO
{
    static long s_next;
    public readonly long m_uid = ++s_next;
    long m_owner = ZNetView.Peer;
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string v) ? v : defaultValue;
    public void Set(string name, string value) => m_strings[name] = value;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>This peer's id.</summary>
    public const long Peer = 1;
    ZDO m_zdo;
    Dictionary<string, Action<long, object>> m_functions;
    void Awake() { m_zdo = new ZDO(); m_functions = new Dictionary<string, Action<long, object>>(); }
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.GetOwner() == Peer;
    public ZDO GetZDO() => m_zdo;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, arg) => f(sender, (T)arg);
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out var f)) f(Peer, parameters[0] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[0]);
    }
}

public class HitData
{
    public struct DamageTypes { public float m_chop; }
    public enum DamageModifier { Normal, Resistant, Weak, Immune }
    public struct DamageModifiers { public DamageModifier m_chop; }
    static readonly float[] s_factors = { 1f, 0.5f, 1.5f, 0f };

    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point, m_dir;
    /// <summary>The attacker's network id (its ZDO's).</summary>
    public long m_attacker;

    public Character GetAttacker()
    {
        foreach (MonoBehaviour m in MonoBehaviour.s_all) if (m is ZNetView view && view.GetZDO()?.m_uid == m_attacker) return view.GetComponent<Character>();
        return null;
    }
    public HitData Clone() => (HitData)MemberwiseClone();
    /// <summary>
    /// Only chop damage exists here: the resistance factor and GetTotalDamage both use chop alone,
    /// whereas Valheim's HitData applies resistances to, and sums, all of its damage types.
    /// </summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier) { significantModifier = modifiers.m_chop; m_damage.m_chop *= s_factors[(int)modifiers.m_chop]; }
    public float GetTotalDamage() => m_damage.m_chop;
    public bool CheckToolTier(int minToolTier, bool alwaysAllowTierZero = false) => m_toolTier >= minToolTier || (alwaysAllowTierZero && minToolTier == 0);
    public void Serialize(ref ZPackage pkg) { pkg.Write(m_damage.m_chop); pkg.Write(m_toolTier); pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_attacker); }
    public void Deserialize(ref ZPackage pkg) { m_damage.m_chop = pkg.ReadSingle(); m_toolTier = pkg.ReadInt(); m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_attacker = pkg.ReadLong(); }
}

public class DropTable
{
    public struct DropData { public GameObject m_item; public float m_weight; }
    public List<DropData> m_drops = new List<DropData>();
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }
    public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);
    void RPC_Damage(long sender, HitData hit) => Hit(this, m_nview, hit, m_damageModifiers, m_minToolTier, m_health, m_logPrefab);

    /// <summary>The owner's side of a hit on a tree or log: lowers its health and, at 0, fells it, leaving what comes next.</summary>
    internal static void Hit(Component target, ZNetView view, HitData hit, HitData.DamageModifiers modifiers, int minToolTier, float maxHealth, GameObject next)
    {
        if (!view.IsOwner()) return;
        hit.ApplyResistance(modifiers, out _);
        if (!hit.CheckToolTier(minToolTier, true)) return;
        float health = view.GetZDO().GetFloat(ZDOVars.s_health, maxHealth) - hit.GetTotalDamage();
        view.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        // A felled tree or log here only spawns its next piece and is destroyed; nothing from
        // m_dropWhenDestroyed is dropped, unlike Valheim's trees. Every item that appears when
        // chopping therefore comes from the plug-in.
        if (next) Instantiate(next, target.transform.position, target.transform.localRotation);
        Destroy(target.gameObject);
    }
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }
    public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);
    void RPC_Damage(long sender, HitData hit) => TreeBase.Hit(this, m_nview, hit, m_damages, m_minToolTier, m_health, m_subLogPrefab);
}
