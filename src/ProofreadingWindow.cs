/*
 * A top-most form drives a child checker process using newline-delimited JSON over its standard
 * input and output. Check cancels any pending request, confirms the source is unchanged, issues a
 * fresh request_id with the current protected words, and starts the worker if needed. A
 * thread-pool reader parses each reply line and posts it to the UI thread. There Received accepts
 * only a result for the current request_id that passes Matches. The generation counter discards
 * callbacks from a worker that Stop has already detached. ProofreadingProgram hosts the same form
 * standalone, reading one request from stdin and writing the chosen text to stdout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Dadeum {
  internal sealed class ProofreadingWindow : Form {
    private readonly ProofRequest request; private readonly Func<bool> unchanged; private readonly Func<string, bool> replace; private readonly bool copyOnly;
    private readonly Label status = new Label { Height = 62, Dock = DockStyle.Top }; private readonly ComboBox choices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
    private readonly Button apply = new Button { Text = "선택한 제안 적용", AutoSize = true, Enabled = false };
    /// <summary>
    /// Maps each combo box index to (diagnostic index, suggestion index), filled in step with
    /// choices.Items.
    /// </summary>
    private readonly List<Tuple<int, int>> rows = new List<Tuple<int, int>>();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 32 };
    private readonly List<string> protectedWords = new List<string>();
    /// <summary>
    /// generation is bumped by every Stop; each reader thread keeps its own snapshot as a lease.
    /// </summary>
    private Process worker; private ProofReport report; private int generation; private bool checking;

    internal ProofreadingWindow(ProofRequest request, Func<bool> unchanged, Func<string, bool> replace, bool copyOnly = false) {
      this.request = request; this.unchanged = unchanged; this.replace = replace; this.copyOnly = copyOnly;
      if (copyOnly) apply.Text = "선택한 제안 복사";
      Text = "한국어 표기 제안 · 실험 기능"; Font = new Font("Malgun Gothic", 10); ClientSize = new Size(620, 330); StartPosition = FormStartPosition.CenterScreen;
      TopMost = true; MaximizeBox = false; MinimizeBox = false; Panel panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) }; Controls.Add(panel);
      FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 45 }; Button recheck = new Button { Text = "다시 검사", AutoSize = true }; Button cancel = new Button { Text = "검사 취소", AutoSize = true };
      Button protect = new Button { Text = "이 단어 보호", AutoSize = true }; recheck.Click += (s, e) => Check(); cancel.Click += (s, e) => Cancel();
      // Adds the selected diagnostic's original text, capped at 256 words and skipping duplicates,
      // then re-checks so the checker receives the list.
      protect.Click += (s, e) => { if (report == null || choices.SelectedIndex < 0 || protectedWords.Count >= 256) return; string word = report.diagnostics[rows[choices.SelectedIndex].Item1].original; if (!protectedWords.Contains(word)) protectedWords.Add(word); Check(); };
      apply.Click += (s, e) => Apply(); actions.Controls.AddRange(new Control[] { recheck, cancel, protect, apply }); panel.Controls.Add(actions); panel.Controls.Add(choices); panel.Controls.Add(status);
      panel.Controls.Add(new Label { Dock = DockStyle.Top, Height = 84, Text = request.text.Length > 240 ? request.text.Substring(0, 240) + "…" : request.text });
      panel.Controls.Add(new Label { Dock = DockStyle.Top, Height = 54, ForeColor = Color.DimGray, Text = "선택한 글을 이 기기에서 검사합니다.\n사전에 없는 단어는 확인 후보이며 오류로 확정하지 않습니다." }); Shown += (s, e) => Check(); FormClosed += (s, e) => Stop();
    }

    /// <summary>
    /// Keeps keyboard focus in the source application; the unchanged closure requires its
    /// foreground window and focused element to stay the same.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams { get { CreateParams p = base.CreateParams; p.ExStyle |= 0x08000000; return p; } }
    protected override void WndProc(ref Message m) { if (m.Msg == 0x0021) { m.Result = new IntPtr(3); return; } base.WndProc(ref m); }
    /// <summary>
    /// Every state change goes through Clear, which also drops the checking flag so stale replies
    /// are ignored.
    /// </summary>
    private void Clear(string message) { report = null; rows.Clear(); choices.Items.Clear(); apply.Enabled = false; status.Text = message; checking = false; }
    private void Check() {
      // Cancel runs first so the old request is cancelled. The new request_id then makes any late
      // reply for the old id fail the id test in Received.
      Cancel(); if (!unchanged()) { Clear("원문·선택 영역·입력 칸이 바뀌었습니다. 창을 닫고 다시 선택해 주세요."); return; } Clear("검사 중… 입력은 계속하실 수 있습니다."); request.request_id = Guid.NewGuid().ToString("N");
      request.protected_words = protectedWords.ToArray(); checking = true;
      // A missing executable or a failed write lands here; the worker is stopped before the
      // message is shown.
      try { if (worker == null || worker.HasExited) StartWorker(); Send(new { schema_version = 1, command = "check", request = request }); }
      catch { Stop(); Clear("검사기가 없습니다. 맞춤법 패키지가 포함된 빌드를 사용해 주세요."); }
    }
    private void StartWorker() {
      Stop();
      // Taken after Stop has incremented generation, so only this worker's callbacks match.
      int lease = generation;
      string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "proofreading");
      // The strict UTF-8 decoders throw on invalid bytes, which ends the reader loop below.
      ProcessStartInfo start = new ProcessStartInfo(Path.Combine(root, "dadeum-proofread.exe"), "--serve --rules --dictionary \"" + Path.Combine(root, "data") + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = new UTF8Encoding(false, true), StandardErrorEncoding = new UTF8Encoding(false, true) };
      // The error stream is read and dropped, so a checker's log can't fill its pipe and block it.
      worker = Process.Start(start); Process process = worker; process.StandardError.BaseStream.CopyToAsync(Stream.Null); ThreadPool.QueueUserWorkItem((_) => {
        // Malformed JSON or an oversized frame throws and ends the loop silently. Replies are
        // dropped once the form is disposed or the lease is stale.
        try { JavaScriptSerializer parser = new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 32 }; string line; while ((line = ReadFrame(process.StandardOutput, 262144)) != null) { ProofReply reply = parser.Deserialize<ProofReply>(line); if (IsDisposed) break; BeginInvoke(new Action(() => { if (generation == lease) Received(reply); })); } } catch { }
        // When output ends for the current worker, it is stopped and the user is told to re-check.
        if (!IsDisposed) try { BeginInvoke(new Action(() => { if (generation == lease) { Stop(); Clear("검사기가 종료되었습니다. 다시 검사해 주세요."); } })); } catch { }
      });
    }
    /// <summary>
    /// Returns null only at a clean end of stream. A partial last line, or a line longer than
    /// maximum, throws. With maximum 3, "abc\n" gives "abc", while "abcd" throws on 'd'. A carriage
    /// return is kept as part of the line.
    /// </summary>
    internal static string ReadFrame(TextReader reader, int maximum) { StringBuilder value = new StringBuilder(); int c; while ((c = reader.Read()) != -1) { if (c == '\n') return value.ToString(); if (value.Length >= maximum) throw new InvalidDataException(); value.Append((char)c); } if (value.Length != 0) throw new InvalidDataException(); return null; }
    private void Send(object value) {
      Process current = worker; if (current == null) return;
      // A frame over 65536 bytes throws to the caller, and Check then reports the checker as
      // missing.
      byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(value) + "\n"); if (bytes.Length > 65536) throw new InvalidDataException();
      // Locking on the process keeps whole frames from interleaving.
      lock (current) { current.StandardInput.BaseStream.Write(bytes, 0, bytes.Length); current.StandardInput.BaseStream.Flush(); }
    }
    private void Received(ProofReply reply) {
      // Ignores ready events, other ids and replies when no check is pending. Clearing checking
      // makes only the first reply for a request count.
      if (reply == null || reply.@event == "ready" || reply.request_id != request.request_id || !checking) return; checking = false;
      if (reply.@event != "result" || !ProofreadingContract.Matches(request, reply.report)) Clear("검사를 마치지 못했습니다. 다시 검사해 주세요."); else {
        // One row per suggestion; the label suffix depends on whether rule_id is null.
        report = reply.report; for (int d = 0; d < report.diagnostics.Length; d++) { ProofDiagnostic diagnostic = report.diagnostics[d]; for (int c = 0; c < diagnostic.suggestions.Length; c++) { rows.Add(Tuple.Create(d, c)); choices.Items.Add(diagnostic.original + " → " + diagnostic.suggestions[c] + (diagnostic.rule_id == null ? " · 사전 후보" : " · 규칙 제안")); } }
        // The first suggestion is preselected, and a limited report appends a note asking for a
        // shorter selection.
        if (rows.Count > 0) choices.SelectedIndex = 0; apply.Enabled = rows.Count > 0; status.Text = report.diagnostics.Length == 0 ? "제안을 찾지 못했습니다. 문장 전체의 정확성을 보증하지 않습니다." : "확인 후보 " + report.diagnostics.Length + "개 · 제안을 직접 선택해 주세요."; if (report.limited) status.Text += " 검사 한도에 도달했습니다. 짧게 선택해 주세요.";
      }
    }
    private void Apply() {
      // unchanged is checked again at click time, not only when the check started.
      if (report == null || choices.SelectedIndex < 0 || !unchanged()) { Clear("원문 또는 입력 칸이 바뀌었습니다. 다시 선택해 주세요."); return; }
      Tuple<int, int> row = rows[choices.SelectedIndex]; string preview = ProofreadingContract.Preview(request, report, row.Item1, row.Item2);
      if (preview == null || !replace(preview)) { Clear("원문을 바꾸지 못했습니다. 다시 선택해 주세요."); return; }
      // IsDisposed is checked because the standalone replace callback closes this form.
      if (!IsDisposed) Clear(copyOnly ? "제안을 복사했습니다. 원래 앱에서 붙여넣어 주세요." : "제안 한 개를 적용했습니다. 원래 앱의 실행 취소로 되돌릴 수 있습니다.");
    }
    /// <summary>
    /// A cancel command is sent only while a check is pending; a failed send stops the worker
    /// instead.
    /// </summary>
    private void Cancel() { if (checking) { try { Send(new { schema_version = 1, command = "cancel", request_id = request.request_id }); } catch { Stop(); } } Clear("검사를 취소했습니다."); }
    private void Stop() {
      // Closing stdin lets the worker end on its own. A pool thread waits 4 seconds, then kills
      // the process, and always disposes it.
      generation++; Process process = worker; worker = null; if (process == null) return; try { process.StandardInput.Close(); } catch { }
      ThreadPool.QueueUserWorkItem(_ => { try { try { if (!process.WaitForExit(4000)) process.Kill(); process.WaitForExit(); } catch { } } finally { process.Dispose(); } });
    }
  }

  internal static class ProofreadingProgram {
    [STAThread] public static int Main() {
      try {
      using (StreamReader input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false, true), false)) using (StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true }) {
        JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 16 };
        // Exits with 2 for a missing request, empty text or more than 16384 UTF-8 bytes; any
        // exception also yields 2.
        ProofRequest parsed = json.Deserialize<ProofRequest>(ProofreadingWindow.ReadFrame(input, 65536)); if (parsed == null || string.IsNullOrEmpty(parsed.text) || Encoding.UTF8.GetByteCount(parsed.text) > 16384) return 2;
        // Captured before the form runs, because Check rewrites request_id on the same object; the
        // output echoes the caller's ids.
        string id = parsed.request_id, document = parsed.document_id, revision = parsed.revision, original = parsed.text;
        // There is no source application here, so unchanged always returns true. Choosing a
        // suggestion writes one JSON line and closes the form, and Main returns 0 whether or not
        // anything was written.
        Application.EnableVisualStyles(); ProofreadingWindow window = null; window = new ProofreadingWindow(parsed, () => true, value => { output.WriteLine(json.Serialize(new { schema_version = 1, request_id = id, document_id = document, revision = revision, original = original, text = value })); window.Close(); return true; }, false); Application.Run(window); return 0;
      }
      } catch { return 2; }
    }
  }
}
