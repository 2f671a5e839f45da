/*
 * Applies the user dictionary's "<그르친말> → <고친말>" lines to text: dictionary.txt first, then
 * dictionary-subscription.txt. Words listed with "nofix" in either file are left alone, and " #"
 * starts a comment, as in SubscriptionUrl.
 */
namespace Dadeum;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// 우리 사전의 교정 줄을 글에 적용한다.
static class Autocorrect
{
    internal static string Correct(string text)
    {
        var fixes = new List<KeyValuePair<string, string>>();
        var nofix = new HashSet<string>(StringComparer.Ordinal);
        foreach (string path in new[] { UserDictionary.LocalPath, UserDictionary.SubscriptionPath })
        {
            string content;
            try { content = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : ""; }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            foreach (string line in content.Split('\n'))
            {
                int hash = line.IndexOf(" #", StringComparison.Ordinal);
                string body = (hash >= 0 ? line.Substring(0, hash) : line).Trim().TrimStart('\uFEFF');
                if (body.StartsWith("#", StringComparison.Ordinal)) continue;
                int arrow = body.IndexOf('→');
                if (arrow > 0)
                {
                    string wrong = body.Substring(0, arrow).Trim(), right = body.Substring(arrow + 1).Trim();
                    if (wrong.Length > 0) fixes.Add(new KeyValuePair<string, string>(wrong, right));
                }
                else if (body.StartsWith("nofix", StringComparison.Ordinal) && body.Length > 5 && char.IsWhiteSpace(body[5]))
                    nofix.Add(body.Substring(5).Trim());
            }
        }
        // 먼저 나온 줄(로컬 사전)이 앞선다.
        foreach (var fix in fixes)
            if (!nofix.Contains(fix.Key)) text = text.Replace(fix.Key, fix.Value);
        return text;
    }
}
