/*
 * Drives the proofreading window, the tray hotkey, frame reading and ProofreadingContract.Preview
 * through their visible effects. Private controls are read by reflection through Field, and
 * Support.Pump waits until the window has filled its list of choices, with the status label's text
 * as the failure message. Preview is checked by building one report that fits the request and then
 * changing a single part of it at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Dadeum.Tests
{
    public class ProofreadingTests
    {
        /// <summary>
        /// Reads a private instance field by name; GetField returns null for a wrong name, so a
        /// renamed field shows up as a NullReferenceException.
        /// </summary>
        static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        [Fact]
        public void CheckerSuggestionIsChosenThroughTheWindow()
        {
            string chosen = null;
            var request = new ProofRequest { request_id = "r", document_id = "d", revision = "7", text = "그렇게 되요 할수있다", protected_words = new string[0] };
            // The third argument receives the corrected text when a choice is applied; the test
            // keeps it in chosen.
            using (var window = new ProofreadingWindow(request, () => true, value => { chosen = value; return true; }))
            {
                window.Show();
                var choices = Field<ComboBox>(window, "choices");
                Assert.True(Support.Pump(() => choices.Items.Count > 0), Field<Label>(window, "status").Text);
                Assert.Contains("되요 → 돼요 · 사전 후보", choices.Items.Cast<object>().Select(i => (string)i));
                // Picks the spacing suggestion rather than the first item, so the applied text
                // keeps 되요 and changes only 할수있다.
                choices.SelectedIndex = choices.Items.IndexOf("할수있다 → 할 수 있다 · 규칙 제안");
                Field<Button>(window, "apply").PerformClick();
                Assert.Equal("그렇게 되요 할 수 있다", chosen);
            }
        }

        [Fact]
        public void ACheckerLoggingToItsErrorStreamStillAnswers()
        {
            // Three thousand copies of the three-character 나무 plus space give 9000 characters of
            // filler before the one spacing error at the end.
            var request = new ProofRequest { request_id = "r", document_id = "d", revision = "1", text = string.Concat(Enumerable.Repeat("나무 ", 3000)) + "할수있다", protected_words = new string[0] };
            // Going by the test name, this variable makes the checker log to its error stream; it
            // is process-wide, so finally removes it again.
            Environment.SetEnvironmentVariable("DADEUM_PROOFREAD_TRACE", "1");
            try
            {
                using (var window = new ProofreadingWindow(request, () => true, value => true))
                {
                    window.Show();
                    var choices = Field<ComboBox>(window, "choices");
                    Assert.True(Support.Pump(() => choices.Items.Count > 0), Field<Label>(window, "status").Text);
                    Assert.Equal("할수있다 → 할 수 있다 · 규칙 제안", choices.Items[0]);
                }
            }
            finally { Environment.SetEnvironmentVariable("DADEUM_PROOFREAD_TRACE", null); }
        }

        [Fact]
        public void HotkeyRunsTheTrayProofreadAndTheTrayKeepsRunning()
        {
            var app = new TrayApplication(false);
            // 0x0312 is WM_HOTKEY, sent to the dashboard's handle with hotkey id 1 as wParam.
            object[] hotkey = { Message.Create(app.Dashboard.Handle, 0x0312, (IntPtr)1, IntPtr.Zero) };
            // WndProc is protected, so it is called by reflection to deliver the message as
            // Windows would.
            typeof(Form).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app.Dashboard, hotkey);
            // No UI Automation or user32 here: the failure is shown on the dashboard.
            Assert.StartsWith("맞춤법 검사", Field<Label>(app.Dashboard, "message").Text);
            // The test built the app itself, so it disposes the tray icon and dashboard to leave
            // nothing in the notification area.
            Field<NotifyIcon>(app, "icon").Dispose();
            app.Dashboard.Dispose();
        }

        [Fact]
        public void FramesThatAreRefused()
        {
            // With a limit of 3, exactly three characters and a newline are read; a fourth
            // character or a missing newline throws, and input that ends before any character
            // gives null.
            Assert.Equal("abc", ProofreadingWindow.ReadFrame(new StringReader("abc\n"), 3));
            Assert.Throws<InvalidDataException>(() => ProofreadingWindow.ReadFrame(new StringReader("abcd\n"), 3));
            Assert.Throws<InvalidDataException>(() => ProofreadingWindow.ReadFrame(new StringReader("ab"), 3));
            Assert.Null(ProofreadingWindow.ReadFrame(new StringReader(""), 3));
        }

        [Fact]
        public void PreviewRefusesWhatDoesNotFitTheRequest()
        {
            var request = new ProofRequest { request_id = "r", document_id = "d", revision = "1", text = "가나 다", protected_words = new string[0] };
            // Builds a report with one diagnostic at UTF-16 3..4 and UTF-8 utf8Start..utf8Start+3,
            // with every id and the snapshot hash matching the request.
            Func<string, int, string, ProofReport> report = (original, utf8Start, suggestion) => new ProofReport
            {
                schema_version = 1, request_id = "r", document_id = "d", revision = "1", snapshot_sha256 = ProofreadingContract.Hash(request.text),
                diagnostics = new[] { new ProofDiagnostic { original = original, suggestions = new[] { suggestion },
                    utf16 = new ProofSpan { start = 3, end = 4 }, utf8 = new ProofSpan { start = utf8Start, end = utf8Start + 3 } } }
            };
            // In 가나 다 the last syllable starts at UTF-16 index 3 and at UTF-8 byte 7, since 가 and
            // 나 take three bytes each and the space one, so only utf8Start 7 fits; byte 3 on the
            // next line does not.
            Assert.Equal("가나 라", ProofreadingContract.Preview(request, report("다", 7, "라"), 0, 0));
            Assert.Null(ProofreadingContract.Preview(request, report("다", 3, "라"), 0, 0));
            // The span holds 다, so a diagnostic claiming 나 there is refused.
            Assert.Null(ProofreadingContract.Preview(request, report("나", 7, "라"), 0, 0));
            // The test expects the Latin suggestion ra to be refused.
            Assert.Null(ProofreadingContract.Preview(request, report("다", 7, "ra"), 0, 0));
            // The report holds one diagnostic with one suggestion, and a last argument of 1
            // instead of 0 is refused.
            Assert.Null(ProofreadingContract.Preview(request, report("다", 7, "라"), 0, 1));
            var changed = report("다", 7, "라");
            // A hash of other text means the report was made for another snapshot.
            changed.snapshot_sha256 = ProofreadingContract.Hash("가나 라");
            Assert.Null(ProofreadingContract.Preview(request, changed, 0, 0));
            // Once 다 is protected, a report replacing it is refused.
            request.protected_words = new[] { "다" };
            Assert.Null(ProofreadingContract.Preview(request, report("다", 7, "라"), 0, 0));
        }
    }
}
