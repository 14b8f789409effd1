using UnityEngine;

/// <summary>The example's world with a saved talent tree, taken down again after the test.</summary>
public sealed class TestWorld : World, IDisposable
{
    public const string Key = "brothers.skilltalenttrees.woodcutting.v1";

    public TestWorld(string saved = null, string file = null) : base(file) { if (saved != null) Player.m_customData[Key] = saved; }

    public Attack Attack() => new Attack { m_character = Player, m_weapon = Player.m_rightItem };

    /// <summary>Chops n times and returns the names of the items that appeared.</summary>
    public string[] Chop(int n)
    {
        // s_created keeps every drop ever made, so only the entries after this count are returned.
        int before = ItemDrop.s_created.Count;
        Do(Enumerable.Repeat("chop", n).ToArray());
        return ItemDrop.s_created.Skip(before).Select(d => d.gameObject.name).ToArray();
    }

    public void Dispose()
    {
        // Later tests share static lists and the screen, so every object is destroyed and the
        // default resolution restored.
        foreach (MonoBehaviour m in MonoBehaviour.s_all.ToArray()) UnityEngine.Object.Destroy(m.gameObject);
        Screen.SetResolution(1920, 1080, false);
    }
}
