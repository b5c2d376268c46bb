// Stand-in for the game's ConfigNode: named values and nodes in order, written as the text of a save and read back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// Holds named values and child nodes in insertion order. ToString writes them as tab-indented
/// blocks, each a name followed by lines in braces, and Parse reads that text back. Parse takes
/// only the first node and throws FormatException when a name has no opening brace after it.
/// </summary>
public class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    // A bool is written True or False, as the game writes it.
    public void AddValue(string key, object value) =>
        values.Add(new KeyValuePair<string, string>(key, Convert.ToString(value, CultureInfo.InvariantCulture)));

    public string GetValue(string key) => values.FirstOrDefault(v => v.Key == key).Value;
    public string[] GetValues(string key) => values.Where(v => v.Key == key).Select(v => v.Value).ToArray();

    public ConfigNode AddNode(string key)
    {
        var n = new ConfigNode(key);
        nodes.Add(n);
        return n;
    }

    public ConfigNode AddNode(ConfigNode n)
    {
        nodes.Add(n);
        return n;
    }

    public ConfigNode GetNode(string key) => nodes.FirstOrDefault(n => n.name == key);
    public ConfigNode[] GetNodes(string key) => nodes.Where(n => n.name == key).ToArray();

    public override string ToString()
    {
        var text = new StringBuilder();
        Write(text, 0);
        return text.ToString();
    }

    void Write(StringBuilder text, int depth)
    {
        string tabs = new string('\t', depth);
        text.Append(tabs).Append(name).Append('\n').Append(tabs).Append("{\n");
        foreach (var v in values) text.Append(tabs).Append('\t').Append(v.Key).Append(" = ").Append(v.Value).Append('\n');
        foreach (ConfigNode n in nodes) n.Write(text, depth + 1);
        text.Append(tabs).Append("}\n");
    }

    // Reads the text that ToString writes: the first node in it.
    public static ConfigNode Parse(string text)
    {
        string[] lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        int at = 0;
        return Read(lines, ref at);
    }

    static ConfigNode Read(string[] lines, ref int at)
    {
        var node = new ConfigNode(lines[at++]);
        if (at >= lines.Length || lines[at] != "{") throw new FormatException("no { after " + node.name);
        at++;
        while (at < lines.Length && lines[at] != "}")
        {
            int eq = lines[at].IndexOf(" = ", StringComparison.Ordinal);
            if (eq >= 0) { node.values.Add(new KeyValuePair<string, string>(lines[at].Substring(0, eq), lines[at].Substring(eq + 3))); at++; }
            else if (lines[at].EndsWith(" =", StringComparison.Ordinal)) { node.values.Add(new KeyValuePair<string, string>(lines[at].Substring(0, lines[at].Length - 2), "")); at++; }
            else node.nodes.Add(Read(lines, ref at));
        }
        at++;
        return node;
    }
}
