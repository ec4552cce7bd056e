// Stand-in for KSP's ConfigNode: reads and writes KSP's text format (`name = value` lines,
// a node's name followed by a { ... } block, // comments).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>
/// Reads KSP's text format by walking each line's text between braces, pushing the current node on
/// a stack at each { and popping it at each }, so values land in the innermost open node and a bare
/// word names the next child; Save and ToString write the tree back with one tab per level.
/// </summary>
public class ConfigNode
{
    public class Value
    {
        public string name, value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name) { this.name = name; }

    public void AddValue(string name, string value) => values.Add(new Value(name, value));
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public ConfigNode AddNode(string name) => AddNode(new ConfigNode(name));
    public ConfigNode[] GetNodes(string name) => nodes.Where(n => n.name == name).ToArray();
    public string GetValue(string name) => values.FirstOrDefault(v => v.name == name)?.value;

    // Writes the node's values and child nodes, not its own name.
    public bool Save(string fileFullName)
    {
        var sb = new StringBuilder();
        WriteBody(sb, 0);
        File.WriteAllText(fileFullName, sb.ToString());
        return true;
    }

    // Returns a node holding what the file holds, or null when there is no such file.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ConfigNode Load(string fileFullName)
    {
        if (!File.Exists(fileFullName)) return null;
        var root = new ConfigNode("root");
        var parents = new Stack<ConfigNode>();
        ConfigNode node = root;
        string pendingName = "";
        foreach (string fullLine in File.ReadAllLines(fileFullName))
        {
            int comment = fullLine.IndexOf("//");
            string line = comment < 0 ? fullLine : fullLine.Substring(0, comment);
            for (int start = 0; start <= line.Length;)
            {
                int brace = line.IndexOfAny(new[] { '{', '}' }, start);
                string part = (brace < 0 ? line.Substring(start) : line.Substring(start, brace - start)).Trim();
                int eq = part.IndexOf('=');
                if (eq >= 0) node.AddValue(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim());
                else if (part.Length > 0) pendingName = part;
                if (brace < 0) break;
                if (line[brace] == '{') { parents.Push(node); node = node.AddNode(pendingName); pendingName = ""; }
                else if (parents.Count > 0) node = parents.Pop();
                start = brace + 1;
            }
        }
        return root;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        Write(sb, 0);
        return sb.ToString();
    }

    void Write(StringBuilder sb, int depth)
    {
        string indent = new string('\t', depth);
        sb.Append(indent).Append(name).Append('\n').Append(indent).Append("{\n");
        WriteBody(sb, depth + 1);
        sb.Append(indent).Append("}\n");
    }

    void WriteBody(StringBuilder sb, int depth)
    {
        foreach (Value v in values) sb.Append('\t', depth).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode child in nodes) child.Write(sb, depth);
    }
}
