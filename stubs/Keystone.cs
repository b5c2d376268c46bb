// Stand-in for Keystone, the settings kit other mods build on: the pages it holds, each page's settings by key,
// its log, the water's height, the recordings it holds for a mod, and a transform riding the moving frame.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Keystone
{
    public static class Kit
    {
        static readonly Dictionary<string, Mod> pages = new Dictionary<string, Mod>();
        // The lines written to the game's log, each with its mod's tag.
        public static readonly List<string> Lines = new List<string>();

        public static Mod Register(string name, string version, string description)
        {
            var page = new Mod(name, version, description);
            pages[name] = page;
            return page;
        }

        public static Mod Find(string name) => pages.TryGetValue(name, out Mod page) ? page : null;

        public static void Log(string mod, string text) => Lines.Add("[" + mod + "] " + text);
    }

    public abstract class Setting
    {
        public string key, title, description;
        public bool advanced;
        // The setting's value written out, and read back from text.
        public abstract string Text { get; set; }
    }

    public sealed class Toggle : Setting
    {
        public bool Value;
        public override string Text { get => Value.ToString(); set => Value = bool.Parse(value); }
        public static implicit operator bool(Toggle t) => t.Value;
    }

    public sealed class Slider : Setting
    {
        public float Value, least, most;
        public string unit;
        public int digits;
        public override string Text { get => Value.ToString(System.Globalization.CultureInfo.InvariantCulture); set => Value = Mathf.Clamp(float.Parse(value, System.Globalization.CultureInfo.InvariantCulture), least, most); }
        public static implicit operator float(Slider s) => s.Value;
    }

    public sealed class Mod
    {
        public readonly string name, version, description;
        public readonly List<Setting> Settings = new List<Setting>();
        bool advanced;
        // Drawn under the page's settings.
        public Action Panel;

        public Mod(string name, string version, string description) { this.name = name; this.version = version; this.description = description; }

        public void Advanced() => advanced = true;
        public void Simple() => advanced = false;

        public Setting this[string key] => Settings.Find(s => s.key == key);

        public Toggle Toggle(string key, string title, bool value, string description) =>
            Add(new Toggle { key = key, title = title, Value = value, description = description });

        public Slider Slider(string key, string title, float value, float least, float most, string unit, int digits, string description) =>
            Add(new Slider { key = key, title = title, Value = value, least = least, most = most, unit = unit, digits = digits, description = description });

        T Add<T>(T s) where T : Setting
        {
            s.advanced = advanced;
            Settings.Add(s);
            return s;
        }
    }

    public static class Host
    {
        public static readonly GUIStyle Small = new GUIStyle();
    }

    public static class Water
    {
        // Null unless a mod that makes waves sets one.
        public static Func<Vector3d, float> Provider;
        public static float HeightAt(Vector3d world) => Provider(world);
    }

    public static class Sounds
    {
        // The recordings held for each mod, by name.
        public static readonly Dictionary<string, Dictionary<string, AudioClip>> Held = new Dictionary<string, Dictionary<string, AudioClip>>();

        public static IEnumerable<string> Names(string mod) => Held.TryGetValue(mod, out var held) ? held.Keys : (IEnumerable<string>)new string[0];

        public static void Get(string mod, string name, Action<AudioClip> got) =>
            got(Held.TryGetValue(mod, out var held) && held.TryGetValue(name, out AudioClip clip) ? clip : null);
    }

    public static class Motion
    {
        // The frame does not move here, so riding it keeps the transform where it is.
        public static void RideWithFrame(Transform t) { }
    }
}
