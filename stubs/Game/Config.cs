// Stand-in for the game's own assembly (not the real game): its config nodes, parsed from the
// game's .cfg text, and the database of those loaded from GameData.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Parse reads the text line by line, cutting each line at "//", and keeps a stack of open nodes:
/// every "key = value" goes into the innermost open node, a bare word names the node that the next
/// "{" opens, and "}" closes it. A stray "}" or an unclosed node throws FormatException. Load
/// parses every .cfg file in ordinal path order, and GetConfigNodes picks out the top nodes of one
/// name.
/// </summary>
public class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    public bool HasValue(string key) => values.Any(v => v.Key == key);
    public string GetValue(string key) => values.Where(v => v.Key == key).Select(v => v.Value).FirstOrDefault();
    public bool HasNode(string key) => nodes.Any(n => n.name == key);
    public ConfigNode[] GetNodes() => nodes.ToArray();
    public ConfigNode[] GetNodes(string key) => nodes.Where(n => n.name == key).ToArray();
    public void AddValue(string key, string value) { values.Add(new KeyValuePair<string, string>(key, value)); }
    public void AddNode(ConfigNode node) { nodes.Add(node); }

    /// <summary>Sets the first value of that key; adds it when missing and createIfNotFound.</summary>
    public bool SetValue(string key, string value, bool createIfNotFound = false)
    {
        int at = values.FindIndex(v => v.Key == key);
        if (at >= 0) { values[at] = new KeyValuePair<string, string>(key, value); return true; }
        if (!createIfNotFound) return false;
        AddValue(key, value);
        return true;
    }

    /// <summary>Reads the game's .cfg text: "key = value" lines and "NAME { ... }" nodes, with // comments.</summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            line = line.Trim();
            while (line.Length > 0)
            {
                int brace = line.IndexOfAny(new[] { '{', '}' });
                string head = (brace < 0 ? line : line.Substring(0, brace)).Trim();
                if (head.Length > 0)
                {
                    int eq = head.IndexOf('=');
                    if (eq >= 0) { open.Peek().AddValue(head.Substring(0, eq).Trim(), head.Substring(eq + 1).Trim()); pending = null; }
                    else pending = head;
                }
                if (brace < 0) break;
                if (line[brace] == '{')
                {
                    var node = new ConfigNode(pending ?? "");
                    open.Peek().AddNode(node);
                    open.Push(node);
                    pending = null;
                }
                else if (open.Count > 1) open.Pop();
                else throw new FormatException("a '}' closes nothing");
                line = line.Substring(brace + 1).Trim();
            }
        }
        if (open.Count > 1) throw new FormatException("node " + open.Peek().name + " is not closed");
        return root;
    }
}

public static class UrlDir
{
    public class UrlConfig
    {
        public readonly string url;
        public readonly ConfigNode config;
        public UrlConfig(string url, ConfigNode config) { this.url = url; this.config = config; }
    }
}

public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();
    public readonly Root root = new Root();

    public class Root
    {
        public readonly List<UrlDir.UrlConfig> AllConfigs = new List<UrlDir.UrlConfig>();
    }

    public ConfigNode[] GetConfigNodes(string type) => root.AllConfigs.Where(c => c.config.name == type).Select(c => c.config).ToArray();

    /// <summary>Loads every .cfg under a GameData folder, as the game does at its start: each top node is one config.</summary>
    public void Load(string gameData)
    {
        foreach (string file in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            foreach (ConfigNode node in ConfigNode.Parse(File.ReadAllText(file)).GetNodes())
                root.AllConfigs.Add(new UrlDir.UrlConfig(file.Substring(gameData.Length).TrimStart('/') + "/" + node.name, node));
    }
}
