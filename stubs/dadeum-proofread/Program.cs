// Stand-in for the bundled proofreading checker proofreading/dadeum-proofread.exe, which is not
// part of this project. It finds suggestions for real, with the program's public Spacing rules
// and the word list data/words.txt in its data folder, and speaks the NDJSON protocol that
// ProofreadingWindow uses: one JSON object per line, UTF-8, over stdin and stdout. With
// DADEUM_PROOFREAD_TRACE set, it logs each word it looks at to stderr, as a checker's log does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Dadeum.Proofread {
  // Filled in by JavaScriptSerializer, which the compiler cannot see.
#pragma warning disable CS0649
  internal sealed class Request { public string request_id, document_id, revision, text; public string[] protected_words; }
  internal sealed class Message { public int schema_version; public string command, request_id; public Request request; }
#pragma warning restore CS0649

  internal static class Program {
    // Words (runs of Hangul syllables) looked at per request; more sets limited.
    private const int MaxWords = 4096;
    // ProofreadingContract.Preview refuses longer replacements.
    private const int MaxSuggestionBytes = 256;
    // Diagnostics per report; at about 300 characters each the reply stays far below 262144.
    private const int MaxDiagnostics = 256;
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 32 };
    private static readonly HashSet<string> cancelled = new HashSet<string>();
    private static List<KeyValuePair<string, string>> words;
    private static readonly bool trace = Environment.GetEnvironmentVariable("DADEUM_PROOFREAD_TRACE") != null;

    public static int Main(string[] args) {
      if (args.Length != 4 || args[0] != "--serve" || args[1] != "--rules" || args[2] != "--dictionary") {
        Console.Error.WriteLine("usage: dadeum-proofread --serve --rules --dictionary <folder>"); return 2;
      }
      try { words = Load(Path.Combine(args[3], "words.txt")); }
      catch (Exception e) { Console.Error.WriteLine("dadeum-proofread: cannot read word list: " + e.Message); return 2; }
      StreamReader input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false, true), false);
      StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
      output.WriteLine(json.Serialize(new { schema_version = 1, @event = "ready" }));
      // The reader thread records cancels as soon as they arrive, so a check still queued or
      // being worked on when its cancel comes in is never answered.
      BlockingCollection<string> lines = new BlockingCollection<string>();
      bool broken = false;
      Thread reader = new Thread(() => {
        try {
          string line;
          while ((line = input.ReadLine()) != null) {
            Message m = Parse(line);
            if (m != null && m.command == "cancel" && m.request_id != null) { lock (cancelled) cancelled.Add(m.request_id); continue; }
            lines.Add(line);
          }
        } catch (DecoderFallbackException) { broken = true; } finally { lines.CompleteAdding(); }
      }) { IsBackground = true };
      reader.Start();
      foreach (string line in lines.GetConsumingEnumerable()) {
        string reply = Handle(line);
        if (reply != null) output.WriteLine(reply);
      }
      if (broken) { Console.Error.WriteLine("dadeum-proofread: input is not valid UTF-8"); return 1; }
      return 0;
    }

    private static Message Parse(string line) {
      try { return json.Deserialize<Message>(line); } catch { return null; }
    }

    private static bool IsCancelled(string id) { lock (cancelled) return cancelled.Contains(id); }

    // One reply line for one input line, or null when nothing is to be sent.
    private static string Handle(string line) {
      if (line.Trim().Length == 0) return null;
      Message m = Parse(line);
      if (m == null) return Error(null, "malformed");
      string id = m.request != null ? m.request.request_id : m.request_id;
      if (m.schema_version != 1) return Error(id, "unsupported_schema");
      if (m.command != "check") return Error(id, "unknown_command");
      Request r = m.request;
      if (r == null || r.request_id == null || r.text == null) return Error(id, "malformed");
      if (IsCancelled(r.request_id)) return null;
      object report;
      try { report = Check(r); } catch { return Error(r.request_id, "internal"); }
      // A cancel may have arrived while the check ran.
      if (IsCancelled(r.request_id)) return null;
      return json.Serialize(new { schema_version = 1, @event = "result", request_id = r.request_id, code = "ok", report = report });
    }

    private static string Error(string id, string code) {
      return json.Serialize(new { schema_version = 1, @event = "error", request_id = id, code = code });
    }

    private static object Check(Request r) {
      string text = r.text;
      HashSet<string> protectedWords = new HashSet<string>((r.protected_words ?? new string[0]).Where(w => w != null).Select(w => w.Normalize()));
      List<object> diagnostics = new List<object>();
      int checkedWords = 0; bool limited = false;
      int i = 0;
      while (i < text.Length) {
        if (!Syllable(text[i])) { i++; continue; }
        int j = i; while (j < text.Length && Syllable(text[j])) j++;
        // Stopping here keeps checked_words honest and the reply well under the window's frame limit.
        if (checkedWords == MaxWords || diagnostics.Count == MaxDiagnostics) { limited = true; break; }
        checkedWords++;
        string word = text.Substring(i, j - i);
        if (trace) Console.Error.WriteLine("dadeum-proofread: " + r.request_id + " " + i + " " + word);
        // Candidates for this word, the longer span first: the rule one covers the whole word,
        // the dictionary one only the listed wrong form at its start (longest entry first).
        List<Tuple<int, string, string>> candidates = new List<Tuple<int, string, string>>();
        // Spacing leaves words over its MaxLength unchanged, so those count as not checked.
        if (word.Length > Spacing.MaxLength) limited = true;
        else {
          List<string> rules = new List<string>();
          string spaced = Spacing.Correct(word, rules);
          if (spaced != word) candidates.Add(Tuple.Create(word.Length, spaced, string.Join(",", rules.Distinct())));
        }
        KeyValuePair<string, string> entry = words.FirstOrDefault(e => word.StartsWith(e.Key, StringComparison.Ordinal));
        if (entry.Key != null) candidates.Add(Tuple.Create(entry.Key.Length, entry.Value, (string)null));
        // At most one diagnostic per word, so none overlap and they come out sorted by start.
        foreach (Tuple<int, string, string> c in candidates) {
          string original = word.Substring(0, c.Item1);
          if (protectedWords.Contains(original.Normalize()) || Encoding.UTF8.GetByteCount(c.Item2) > MaxSuggestionBytes) continue;
          int end = i + c.Item1;
          diagnostics.Add(new {
            kind = c.Item3 == null ? "dictionary" : "spacing", original = original, rule_id = c.Item3, suggestions = new[] { c.Item2 },
            utf8 = new { start = Encoding.UTF8.GetByteCount(text.Substring(0, i)), end = Encoding.UTF8.GetByteCount(text.Substring(0, end)) },
            utf16 = new { start = i, end = end } });
          break;
        }
        i = j;
      }
      return new {
        schema_version = 1, request_id = r.request_id, document_id = r.document_id, revision = r.revision, snapshot_sha256 = Hash(text),
        limited = limited, checked_words = checkedWords, diagnostics = diagnostics };
    }

    // Lines "<wrong> → <right>"; blank lines and # comments are skipped, and so is any entry whose
    // sides are not Hangul syllables (and spaces on the right).
    private static List<KeyValuePair<string, string>> Load(string path) {
      List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
      foreach (string raw in File.ReadAllLines(path, new UTF8Encoding(false, true))) {
        string line = raw.Trim();
        if (line.Length == 0 || line[0] == '#') continue;
        int arrow = line.IndexOf('→'); if (arrow < 0) continue;
        string wrong = line.Substring(0, arrow).Trim(), right = line.Substring(arrow + 1).Trim();
        if (wrong.Length == 0 || right.Length == 0 || !wrong.All(Syllable) || !right.All(c => c == ' ' || Syllable(c))) continue;
        list.Add(new KeyValuePair<string, string>(wrong, right));
      }
      return list.OrderByDescending(e => e.Key.Length).ToList();
    }

    private static bool Syllable(char c) { return c >= '\uAC00' && c <= '\uD7A3'; }

    // Lowercase hex SHA-256 of the UTF-8 bytes, as ProofreadingContract.Hash computes it.
    private static string Hash(string text) {
      using (SHA256 digest = SHA256.Create()) return BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }
  }
}
