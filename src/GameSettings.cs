using System.Globalization;
using System.IO;

namespace NfsmwLauncher;

// The game's options (controls, sound, view, ...) live in its config file as [section] key = value.
// The Settings tab edits them directly instead of making the player hand-edit TOML.
public sealed class GameSettings
{
    private readonly Dictionary<string, string> _values;       // current raw value per flat key
    private readonly string _path;
    // Only the keys this session changed, as TOML-ready value text (bools unquoted, the rest quoted).
    private readonly Dictionary<string, string> _changes = new(StringComparer.OrdinalIgnoreCase);

    private GameSettings(string path, Dictionary<string, string> values)
    {
        _path = path;
        _values = values;
    }

    public static GameSettings Load(string path) => new(path, Toml.Read(path));

    // --- typed getters (missing key / unreadable value -> the fallback) --------------------------
    public string Get(string key, string fallback) =>
        _values.TryGetValue(key, out var v) && v.Length > 0 ? v : fallback;

    /// <summary>
    /// Any present value other than "true" (any case) or "1" reads as false; only a missing key
    /// gives the fallback.
    /// </summary>
    public bool GetBool(string key, bool fallback) =>
        _values.TryGetValue(key, out var v)
            ? v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1"
            : fallback;

    public int GetInt(string key, int fallback) =>
        _values.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : fallback;

    public double GetDouble(string key, double fallback) =>
        _values.TryGetValue(key, out var v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? n
            : fallback;

    // --- typed setters: only a real change is queued for the next Save ---------------------------
    private void Set(string key, string toml, string plain)
    {
        // Compares the unquoted text, so setting a value already in the file queues nothing and
        // Save leaves the file alone.
        if (_values.TryGetValue(key, out var cur) && cur == plain) return;   // unchanged -> no write
        _values[key] = plain;
        _changes[key] = toml;
    }

    public void SetBool(string key, bool v) => Set(key, v ? "true" : "false", v ? "true" : "false");

    public void SetInt(string key, int v) =>
        Set(key, v.ToString(CultureInfo.InvariantCulture), v.ToString(CultureInfo.InvariantCulture));

    public void SetDouble(string key, double v)
    {
        // Two decimals at most: 1.234 -> "1.23", 2.0 -> "2". The rounded text is what gets stored
        // and compared.
        var s = v.ToString("0.##", CultureInfo.InvariantCulture);
        Set(key, s, s);
    }

    /// <summary>
    /// Backslashes are escaped before quotes; the other order would double the backslash added for
    /// each quote. a"b -&gt; "a\"b".
    /// </summary>
    public void SetString(string key, string v) =>
        Set(key, "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"", v);

    // Rewrite only the changed keys, preserving the game's own comments and formatting.
    public void Save()
    {
        if (_changes.Count == 0) return;
        Toml.Write(_path, _changes);
        // Cleared only after Write returns, so a failed write keeps the changes for the next Save.
        _changes.Clear();
    }
}

// A minimal, format-preserving reader/writer for the game's settings file: flat
// [section] key = value tables, so edits must not strip comments.
internal static class Toml
{
    private static readonly System.Text.RegularExpressions.Regex TableRx =
        new(@"^\s*\[\s*([A-Za-z0-9_\.\-]+)\s*\]\s*(#.*)?$");
    /// <summary>
    /// Bare keys only: quoted or dotted keys don't match, so they are skipped on read and never
    /// patched.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex KeyRx =
        new(@"^\s*([A-Za-z0-9_\-]+)\s*=\s*(.*?)\s*$");

    // The value of a `key = value` line, unwrapped: `"scene 800"` -> scene 800, `true # note` -> true.
    // A value is either one quoted string or a bare scalar with a trailing comment.
    private static string CleanValue(string raw)
    {
        raw = raw.Trim();
        if (raw.Length > 0 && raw[0] == '"')
        {
            var sb = new System.Text.StringBuilder();
            for (var i = 1; i < raw.Length; i++)
            {
                var c = raw[i];
                if (c == '"') break;
                // Only \" and \\ are unescaped; any other backslash is kept as it is. The first
                // unescaped quote ends the value, dropping a trailing comment; with no closing
                // quote the rest of the line is taken.
                if (c == '\\' && i + 1 < raw.Length && (raw[i + 1] == '"' || raw[i + 1] == '\\')) c = raw[++i];
                sb.Append(c);
            }
            return sb.ToString();
        }
        var hash = raw.IndexOf('#');
        // A bare value ends at the first '#'.
        if (hash >= 0) raw = raw.Substring(0, hash);
        return raw.Trim();
    }

    // "section.key" -> raw value text, with strings unquoted so the launcher can show them.
    public static Dictionary<string, string> Read(string path)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(path)) return map;   // no config yet -> every getter falls back to its default
            // Keys before any table header are stored as ".key".
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var t = raw.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                var m = TableRx.Match(raw);
                if (m.Success) { section = m.Groups[1].Value; continue; }
                m = KeyRx.Match(raw);
                if (!m.Success) continue;
                // A repeated key keeps its last value; keys match case-insensitively.
                map[section + "." + m.Groups[1].Value] = CleanValue(m.Groups[2].Value);
            }
        }
        catch { /* an unreadable file just means defaults */ }
        return map;
    }

    // Update/insert only the changed keys in place; other lines keep their comments and layout.
    public static void Write(string path, Dictionary<string, string> changes)
    {
        var lines = new List<string>();
        if (File.Exists(path)) lines.AddRange(File.ReadAllLines(path));

        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Updated for the header and for every non-blank, non-comment line. New keys therefore
        // land after a section's last entry and ahead of its trailing comments and blank lines,
        // and an empty section gets them right after its header.
        var lastLine = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);   // section -> last index

        // Pass 1: patch existing keys in place.
        var section = "";
        for (var i = 0; i < lines.Count; i++)
        {
            var m = TableRx.Match(lines[i]);
            if (m.Success) { section = m.Groups[1].Value; lastLine[section] = i; continue; }
            var t = lines[i].Trim();
            if (t.Length == 0 || t[0] == '#') continue;
            lastLine[section] = i;
            m = KeyRx.Match(lines[i]);
            if (!m.Success) continue;
            var key = section + "." + m.Groups[1].Value;
            if (!changes.TryGetValue(key, out var val)) continue;
            // The patched line is rebuilt from key and value, so its indentation and inline
            // comment are not kept.
            lines[i] = m.Groups[1].Value + " = " + val;
            written.Add(key);
        }

        // Pass 2: anything not already present is appended to its section (or a new one at the end).
        var additions = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in changes)
        {
            if (written.Contains(kv.Key)) continue;
            var dot = kv.Key.IndexOf('.');
            // Every change key needs a dot; the section is the text before the first one.
            var sec = kv.Key[..dot];
            if (!additions.TryGetValue(sec, out var list)) additions[sec] = list = new List<string>();
            list.Add(kv.Key[(dot + 1)..] + " = " + kv.Value);
        }
        var insertions = new Dictionary<int, List<string>>();   // insertion index -> lines
        var newSecEnd = new List<string>();
        foreach (var kv in additions)
        {
            if (lastLine.TryGetValue(kv.Key, out var idx))
                insertions[idx] = kv.Value;                      // keys belong right after that section's last line
            else
            {
                // Sections not yet in the file go at its end, each after a blank line.
                newSecEnd.Add("");
                newSecEnd.Add("[" + kv.Key + "]");
                newSecEnd.AddRange(kv.Value);
            }
        }
        // Inserting from the highest index down keeps the lower recorded indices valid.
        foreach (var idx in insertions.Keys.OrderByDescending(k => k))
            lines.InsertRange(idx + 1, insertions[idx]);
        lines.AddRange(newSecEnd);

        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = path + ".launcher-tmp";
        // The whole file goes to a temp copy first (CRLF, UTF-8 without BOM, trailing newline), so
        // a failed write leaves the original intact; a stop before the delete leaves the temp file
        // behind.
        File.WriteAllText(tmp, string.Join("\r\n", lines) + "\r\n", new System.Text.UTF8Encoding(false));
        File.Copy(tmp, path, overwrite: true);
        File.Delete(tmp);
    }
}

// WPF <-> TOML keybind name maps (names are lower_snake, e.g. "right_trigger").
public static class Keybind
{
    // WPF Key enum -> game key name (letters/digits, function keys, keypad, punctuation, modifiers).
    public static string? ToGameName(System.Windows.Input.Key k)
    {
        // These ranges rely on WPF's Key values being contiguous: Key.C -> "c", NumPad3 ->
        // "keypad_3", F5 -> "f5". F1 lies outside the F range and has no case below, so it maps to
        // null.
        if (k >= System.Windows.Input.Key.A && k <= System.Windows.Input.Key.Z)
            return ((char)('a' + (k - System.Windows.Input.Key.A))).ToString();
        if (k >= System.Windows.Input.Key.D0 && k <= System.Windows.Input.Key.D9)
            return ((char)('0' + (k - System.Windows.Input.Key.D0))).ToString();
        if (k >= System.Windows.Input.Key.NumPad0 && k <= System.Windows.Input.Key.NumPad9)
            return "keypad_" + (k - System.Windows.Input.Key.NumPad0);
        if (k >= System.Windows.Input.Key.F2 && k <= System.Windows.Input.Key.F12)
            return "f" + (2 + (k - System.Windows.Input.Key.F2));
        // null means the key has no game name.
        return k switch
        {
            System.Windows.Input.Key.Enter => "return",
            System.Windows.Input.Key.Escape => "escape",
            System.Windows.Input.Key.Back => "backspace",
            System.Windows.Input.Key.Tab => "tab",
            System.Windows.Input.Key.Space => "space",
            System.Windows.Input.Key.OemMinus => "minus",
            System.Windows.Input.Key.OemPlus => "equals",
            System.Windows.Input.Key.OemOpenBrackets => "left_bracket",
            System.Windows.Input.Key.OemCloseBrackets => "right_bracket",
            System.Windows.Input.Key.OemPipe => "backslash",
            System.Windows.Input.Key.OemSemicolon => "semicolon",
            System.Windows.Input.Key.OemQuotes => "apostrophe",
            System.Windows.Input.Key.OemTilde => "grave",
            System.Windows.Input.Key.OemComma => "comma",
            System.Windows.Input.Key.OemPeriod => "period",
            System.Windows.Input.Key.OemQuestion => "slash",
            System.Windows.Input.Key.OemBackslash => "non_us_backslash",
            System.Windows.Input.Key.CapsLock => "caps_lock",
            System.Windows.Input.Key.Insert => "insert",
            System.Windows.Input.Key.Home => "home",
            System.Windows.Input.Key.PageUp => "page_up",
            System.Windows.Input.Key.Delete => "delete",
            System.Windows.Input.Key.End => "end",
            System.Windows.Input.Key.PageDown => "page_down",
            System.Windows.Input.Key.Right => "right",
            System.Windows.Input.Key.Left => "left",
            System.Windows.Input.Key.Down => "down",
            System.Windows.Input.Key.Up => "up",
            System.Windows.Input.Key.Divide => "keypad_divide",
            System.Windows.Input.Key.Multiply => "keypad_multiply",
            System.Windows.Input.Key.Subtract => "keypad_minus",
            System.Windows.Input.Key.Add => "keypad_plus",
            System.Windows.Input.Key.Decimal => "keypad_period",
            System.Windows.Input.Key.LeftCtrl => "left_ctrl",
            System.Windows.Input.Key.LeftShift => "left_shift",
            System.Windows.Input.Key.LeftAlt => "left_alt",
            System.Windows.Input.Key.RightCtrl => "right_ctrl",
            System.Windows.Input.Key.RightShift => "right_shift",
            System.Windows.Input.Key.RightAlt => "right_alt",
            _ => null
        };
    }

    // TOML key for each binding, with display label + default, in the game's own order.
    public static readonly (string key, string label, string def)[] All =
    {
        ("right_trigger", "Gas (RT)", "w"),
        ("left_trigger", "Brake / reverse (LT)", "s"),
        ("left_stick_left", "Steer left", "a"),
        ("left_stick_right", "Steer right", "d"),
        ("left_stick_up", "Left stick up (menus)", "up"),
        ("left_stick_down", "Left stick down (menus)", "down"),
        ("a", "A", "space"),
        ("b", "B", "backspace"),
        ("x", "X", "left_shift"),
        ("y", "Y", "left_ctrl"),
        ("lb", "LB", "q"),
        ("rb", "RB", "e"),
        ("dpad_up", "D-pad up", "up"),
        ("dpad_down", "D-pad down", "down"),
        ("dpad_left", "D-pad left", "left"),
        ("dpad_right", "D-pad right", "right"),
        ("start", "Start / pause", "return"),
        ("back", "Back", "escape"),
        ("right_stick_up", "Right stick up", "o"),
        ("right_stick_down", "Right stick down", "l"),
        ("right_stick_left", "Right stick left", "k"),
        ("right_stick_right", "Right stick right", "semicolon"),
        ("left_stick_click", "Left stick click", "z"),
        ("right_stick_click", "Right stick click", "c"),
    };
}
