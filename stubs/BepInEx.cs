// Stand-ins for the mod loaders: BepInEx (plug-in base, its attributes and logger), Jotunn (compatibility
// attribute and the GUIManager's panel, button and fonts), and HarmonyX's UnpatchSelf, handed on to Lib.Harmony.
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
        public string Name { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute { public BepInDependency(string guid, string minimumVersion) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute { public BepInIncompatibility(string guid) { } }

    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        /// <summary>
        /// Writes straight to the console here, whereas the real ManualLogSource raises a log event
        /// that BepInEx's listeners pass on to its console and log file.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   : " + source + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning: " + source + "] " + data);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }
        protected ManualLogSource Logger { get; }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes every patch of this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute { public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { } }
}

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public TMP_FontAsset TMP_AveriaSansLibre { get; } = new TMP_FontAsset { name = "AveriaSansLibre" };
        public TMP_FontAsset TMP_Norse { get; } = new TMP_FontAsset { name = "Norse" };

        /// <summary>
        /// The draggable argument is ignored and the sprite is empty here; Jotunn's CreateWoodpanel
        /// uses the game's wood panel sprite and, when draggable is true, lets the user drag the
        /// panel.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            GameObject panel = Create("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));
            panel.GetComponent<Image>().sprite = new Sprite();
            return panel;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject button = Create(text, parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            new GameObject("Text", typeof(RectTransform), typeof(Text)).transform.SetParent(button.transform, false);
            button.GetComponentInChildren<Text>().text = text;
            return button;
        }

        static GameObject Create(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            var go = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.anchoredPosition = position; r.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
