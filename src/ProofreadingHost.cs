/*
 * Reads the single selection from the focused UI Automation text control and opens a copy-only
 * proofreading window over it. The same guard conditions are captured in a closure that is run
 * again before each check and each copy. That closure also compares the foreground window, element
 * runtime id, native focus, selection endpoints and selected text against the first snapshot. Any
 * exception leaves the window unopened and records an error message on the input controller.
 */
using System;
using System.Linq;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace Dadeum {
  internal static class ProofreadingHost {
    internal static void Show(InputController input, FocusMonitor monitor) {
      try {
        FocusSnapshot focus = monitor.Snapshot;
        // Runs under input.Sync; the same test is repeated inside the closure below.
        lock (input.Sync) { if (!input.Enabled || !input.Composition.IsEmpty || !monitor.IsSafe(focus) || input.Excluded.Contains(focus.ProcessName)) return; }
        AutomationElement focused = AutomationElement.FocusedElement;
        // Password fields and controls without a text pattern are skipped silently.
        if (focused == null || focused.Current.IsPassword || !focused.TryGetCurrentPattern(TextPattern.Pattern, out object raw)) return;
        TextPattern pattern = (TextPattern)raw;
        TextPatternRange[] ranges = pattern.GetSelection();
        // No selection, or several disjoint selections, aborts.
        if (ranges.Length != 1) return;
        // The cloned range is the fixed reference that later selections are compared against
        // endpoint by endpoint.
        TextPatternRange range = ranges[0].Clone();
        // Asking for 4097 characters lets an over-long selection show up as longer than 4096 and
        // be rejected, rather than silently truncated.
        string text = range.GetText(4097);
        if (string.IsNullOrEmpty(text) || text.Length > 4096) return;
        int[] identity = focused.GetRuntimeId();
        // Returns true only if every check still holds; any automation exception counts as
        // changed.
        Func<bool> same = () => {
          try {
            lock (input.Sync) { if (!input.Enabled || !input.Composition.IsEmpty || !monitor.IsSafe(focus) || input.Excluded.Contains(focus.ProcessName)) return false; }
            AutomationElement current = AutomationElement.FocusedElement;
            if (current == null || Native.GetForegroundWindow() != focus.Window || current.Current.IsPassword ||
              !current.Current.HasKeyboardFocus || !identity.SequenceEqual(current.GetRuntimeId()) ||
              Native.GetFocus(focus.Window).Focus != focus.NativeFocus) return false;
            TextPatternRange[] current_ranges = pattern.GetSelection();
            return current_ranges.Length == 1 && current_ranges[0].CompareEndpoints(TextPatternRangeEndpoint.Start, range, TextPatternRangeEndpoint.Start) == 0 &&
              current_ranges[0].CompareEndpoints(TextPatternRangeEndpoint.End, range, TextPatternRangeEndpoint.End) == 0 && current_ranges[0].GetText(4097) == text;
          } catch { return false; }
        };
        // Random ids and revision "1"; the window replaces request_id and protected_words on this
        // same object for each check.
        ProofRequest request = new ProofRequest {
          request_id = Guid.NewGuid().ToString("N"), document_id = Guid.NewGuid().ToString("N"),
          revision = "1", text = text, protected_words = new string[0]
        };
        // Preview returns the whole selection with the correction applied, so the clipboard
        // receives the full rebuilt text. same() runs again here because focus or selection may
        // have moved since the check.
        ProofreadingWindow window = new ProofreadingWindow(request, same, replacement => {
          if (!same()) return false;
          System.Windows.Forms.Clipboard.SetText(replacement);
          return true;
        }, true);
        window.Show();
      } catch { input.LastError = "맞춤법 검사: 선택 영역을 확인하지 못했습니다."; }
    }
  }
}
