/*
 * Defines the JSON-shaped request, report and reply types exchanged with the checker process, plus
 * the checks that decide whether a report may be used. Matches ties a report to a request through
 * schema version, ids, revision and a SHA-256 digest of the exact text. Preview builds the full
 * text with one suggestion substituted, but only after re-checking the span in both UTF-16 and
 * UTF-8 offsets. It also refuses protected words and any replacement other than Hangul syllables
 * and spaces.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Dadeum {
  internal sealed class ProofRequest { public string request_id, document_id, revision, text; public string[] protected_words; }
  internal sealed class ProofSpan { public int start, end; }
  internal sealed class ProofDiagnostic { public string kind, original, rule_id; public string[] suggestions; public ProofSpan utf8, utf16; }
  internal sealed class ProofReport { public int schema_version; public string request_id, document_id, revision, snapshot_sha256; public bool limited; public int checked_words; public ProofDiagnostic[] diagnostics; }
  internal sealed class ProofReply { public int schema_version; public string @event, request_id, code; public ProofReport report; }

  internal static class ProofreadingContract {
    internal static string Hash(string text) {
      // BitConverter yields pairs like "AB-CD"; removing dashes and lowercasing gives 64 lowercase
      // hex characters of the UTF-8 bytes.
      using (SHA256 digest = SHA256.Create()) return BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The hash comparison rejects a report whose ids match but which was computed over different
    /// text.
    /// </summary>
    internal static bool Matches(ProofRequest request, ProofReport report) {
      return request != null && report != null && request.text != null && report.schema_version == 1 &&
        request.request_id == report.request_id && request.document_id == report.document_id && request.revision == report.revision &&
        Hash(request.text) == report.snapshot_sha256;
    }

    internal static string Preview(ProofRequest request, ProofReport report, int diagnostic, int candidate) {
      if (!Matches(request, report) || report.diagnostics == null || diagnostic < 0 || diagnostic >= report.diagnostics.Length) return null;
      ProofDiagnostic match = report.diagnostics[diagnostic];
      if (match == null || match.utf16 == null || match.utf8 == null || match.suggestions == null || candidate < 0 || candidate >= match.suggestions.Length) return null;
      int start = match.utf16.start, end = match.utf16.end;
      // Example: for text "가나 다" and utf16 span 3..4, Substring(3, 1) is "다" and must equal
      // original. Boundary rejects offsets that would split a surrogate pair.
      if (start < 0 || end < start || end > request.text.Length || !Boundary(request.text, start) || !Boundary(request.text, end) || request.text.Substring(start, end - start) != match.original) return null;
      // The UTF-8 prefix "가나 " is 3+3+1 = 7 bytes, so utf8.start must be 7 and utf8.end 10, or the
      // diagnostic is refused.
      if (Encoding.UTF8.GetByteCount(request.text.Substring(0, start)) != match.utf8.start || Encoding.UTF8.GetByteCount(request.text.Substring(0, end)) != match.utf8.end) return null;
      // Both sides are normalized before comparison, so composed and decomposed forms of a
      // protected word still match.
      if ((request.protected_words ?? new string[0]).Any(w => w.Normalize() == match.original.Normalize())) return null;
      string replacement = match.suggestions[candidate];
      // Allows at most 256 UTF-8 bytes, about 85 three-byte syllables. Every character must be a
      // space or lie in U+AC00–U+D7A3, so any Latin letter, digit or punctuation rejects the
      // suggestion.
      if (string.IsNullOrEmpty(replacement) || Encoding.UTF8.GetByteCount(replacement) > 256 ||
        replacement.Any(c => c != ' ' && (c < '\uAC00' || c > '\uD7A3'))) return null;
      return request.text.Substring(0, start) + replacement + request.text.Substring(end);
    }

    /// <summary>
    /// Offsets 0 and Length are always valid; any other offset is refused when the char there is a
    /// low surrogate.
    /// </summary>
    private static bool Boundary(string text, int offset) { return offset == 0 || offset == text.Length || !char.IsLowSurrogate(text[offset]); }
  }
}
