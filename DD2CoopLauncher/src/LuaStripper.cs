using System.Text;

namespace DD2CoopLauncher;

// Strips Lua source to what the game runs: comments go, every run of blank space becomes one
// space (or one line break where the run held one), and blank lines and indentation disappear.
// String literals ('…', "…" and long brackets [[…]] / [==[…]==]) are copied exactly as they
// stand. The output depends only on the input, so hashes of it compare between machines, and
// stripping it again changes nothing.
public static class LuaStripper
{
    public static string Strip(string source)
    {
        var output = new StringBuilder(source.Length);
        bool space = false, lineBreak = false;
        int i = 0, n = source.Length;
        while (i < n)
        {
            char c = source[i];
            if (c is '\n' or '\r') { lineBreak = true; i++; continue; }
            if (c is ' ' or '\t' or '\f' or '\v') { space = true; i++; continue; }
            if (c == '-' && i + 1 < n && source[i + 1] == '-')
            {
                int level = LongBracketLevel(source, i + 2);
                // A block comment stands for a space, so the tokens on each side stay apart.
                if (level >= 0) { i = SkipLongBracket(source, i + 2, level); space = true; }
                else while (i < n && source[i] is not ('\n' or '\r')) i++;
                continue;
            }

            // Separator owed from the blank space before this token; none at the start.
            if (output.Length > 0 && (lineBreak || space)) output.Append(lineBreak ? '\n' : ' ');
            space = lineBreak = false;

            int start = i;
            if (c is '"' or '\'')
            {
                // Up to the closing quote; an escape skips the character after the backslash (both
                // characters of an escaped CR LF). An unescaped line break ends an unfinished
                // string, as in Lua.
                i++;
                while (i < n && source[i] != c && source[i] is not ('\n' or '\r'))
                    i += source[i] != '\\' ? 1 : i + 2 < n && source[i + 1] == '\r' && source[i + 2] == '\n' ? 3 : 2;
                if (i < n && source[i] == c) i++;
                i = Math.Min(i, n);
            }
            else if (c == '[' && LongBracketLevel(source, i) is var depth and >= 0)
                i = SkipLongBracket(source, i, depth);
            else i++;
            output.Append(source, start, i - start);
        }
        if (output.Length > 0) output.Append('\n');
        return output.ToString();
    }

    // The level of a long bracket opening at pos ("[", any number of "=", "["), or -1 if none opens
    // there.
    private static int LongBracketLevel(string s, int pos)
    {
        if (pos >= s.Length || s[pos] != '[') return -1;
        int j = pos + 1;
        while (j < s.Length && s[j] == '=') j++;
        return j < s.Length && s[j] == '[' ? j - pos - 1 : -1;
    }

    // The index just past the long bracket of this level that opens at pos, or the end of the
    // text if it is never closed.
    private static int SkipLongBracket(string s, int pos, int level)
    {
        string close = "]" + new string('=', level) + "]";
        int end = s.IndexOf(close, pos + level + 2, StringComparison.Ordinal);
        return end < 0 ? s.Length : end + close.Length;
    }
}
