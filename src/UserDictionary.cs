/*
 * Manages a local word list that users edit and an optional subscribed team list fetched over
 * HTTPS. OpenLocal seeds dictionary.txt from a template and opens it in Notepad. SubscriptionUrl
 * reads the first subscribe or 구독 directive from that file. Fetch downloads that address, limits
 * the body to MaxBytes, rejects invalid UTF-8 and swaps the result into
 * dictionary-subscription.txt through a temporary file. The subscription file's write time is the
 * last-fetch timestamp, which FetchIfDue checks before it queues Fetch on the thread pool.
 */
namespace Dadeum;

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

// 우리 사전 — 팀이 단어를 고치거나 더하는 단일 위치.
//
//   <데이터 폴더>\dictionary.txt                구독과 별개인 로컬 사전
//   <데이터 폴더>\dictionary-subscription.txt   구독한 마지막 사전
//   dictionary.txt의 "subscribe https://…"      팀 사전 주소(맨 앞에서만 인식)
//
// 줄 형식(# 뒤는 설명):  keep <단어>  |  convert <단어>  |  <그르친말> → <고친말>  |  nofix <단어>
static class UserDictionary
{
    // 자동으로 받는 파일이라 상한을 둔다.
    internal const int MaxBytes = 1048576;

    const string Template =
        "# 다듬 우리 사전 — 한 줄에 하나씩. # 뒤는 설명입니다. UTF-8로 저장하세요.\r\n"
      + "# keep     Dadeum            영문 그대로 둘 단어\r\n"
      + "# convert  안녕               항상 한글로 바꿀 단어\r\n"
      + "# 프로젝트리써치 → 프로젝트리서치   맞춤법 교정 (fix 줄임 표기)\r\n"
      + "# nofix    캡쳐               자동 교정하지 않을 말\r\n"
      + "# subscribe https://example.com/wp-json/wp/v2/pages?slug=dadeum-dictionary   팀 사전 구독 주소(https)\r\n"
      + "# 저장 후 입력 중인 앱을 다시 열면 Windows 입력기에 적용됩니다.\r\n";

    internal static string LocalPath => Path.Combine(DataFolder.Location, "dictionary.txt");

    internal static string SubscriptionPath =>
        Path.Combine(DataFolder.Location, "dictionary-subscription.txt");

    internal static void OpenLocal()
    {
        Directory.CreateDirectory(DataFolder.Location);
        // The template is written only when the file is missing, so user edits are never
        // overwritten. Its example subscribe line starts with "#", so SubscriptionUrl never treats
        // it as a directive.
        if (!File.Exists(LocalPath)) File.WriteAllText(LocalPath, Template, Utf8);
        Process.Start("notepad.exe", "\"" + LocalPath + "\"");
    }

    // dictionary.txt에서 subscribe 주소를 찾는다(없거나 형식이 아니면 null).
    internal static string SubscriptionUrl()
    {
        string text;
        try
        {
            // The size check comes before the read, so an oversized local file yields null without
            // being loaded.
            if (!File.Exists(LocalPath) || new FileInfo(LocalPath).Length > MaxBytes) return null;
            text = File.ReadAllText(LocalPath, Utf8);
        }
        catch { return null; }

        foreach (string line in text.Split('\n'))
        {
            // Only " #" with a space before it starts a trailing comment, so a bare "#" inside an
            // address is kept.
            int hash = line.IndexOf(" #", StringComparison.Ordinal);
            // A leading U+FEFF is stripped so that a directive on the first line still matches.
            string body = (hash >= 0 ? line.Substring(0, hash) : line).Trim().TrimStart('\uFEFF');

            // 영문(subscribe)·한글(구독) 지시어.
            string word = body.StartsWith("subscribe", StringComparison.Ordinal) ? body.Substring(9)
                        : body.StartsWith("구독", StringComparison.Ordinal) ? body.Substring(2)
                        : null;
            // The keyword must be followed by whitespace, so a line such as "subscribed x" is
            // skipped. A bare keyword with nothing after it is also skipped.
            if (word == null || word.Length == 0 || !char.IsWhiteSpace(word[0])) continue;
            // 첫 지시어만 본다 — 너무 길거나 공백이 섞였거나 https 절대 주소가 아니면 null.
            string address = word.Trim();
            Uri uri;
            // The first directive decides the result. If it is too long, contains a space or tab,
            // or is not an absolute https URI, null is returned and later lines are not examined.
            if (address.Length > 2048 || address.IndexOfAny(new[] { ' ', '\t' }) >= 0
                || !Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.Scheme != "https") return null;
            return address;
        }
        return null;
    }

    // 마지막으로 받은 시각(구독 파일의 수정 시각, 없으면 null).
    internal static DateTime? LastFetch
    {
        get
        {
            // UTC is used so that FetchIfDue can compare against DateTime.UtcNow.
            try { return File.Exists(SubscriptionPath) ? File.GetLastWriteTimeUtc(SubscriptionPath) : null; }
            catch { return null; }
        }
    }

    // 성공하면 안내 문구, 실패하면 사유를 돌려준다.
    internal static string Fetch()
    {
        string url = SubscriptionUrl();
        if (url == null) return "dictionary.txt에 subscribe https://… 줄이 없습니다.";

        byte[] bytes;
        try
        {
            // The OR adds TLS 1.2 to the process-wide protocol set and keeps the protocols already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // 15 seconds applies both to getting the response and to each stream read.
            request.Timeout = request.ReadWriteTimeout = 15000;
            // Redirects are followed automatically, up to three. The scheme of the final
            // ResponseUri is checked afterwards.
            request.MaximumAutomaticRedirections = 3;
            request.UserAgent = "Dadeum/" + About.Version;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // 최종 주소도 https여야 본문을 쓴다(리디렉션으로 평문에 닿지 않는다).
                if (response.ResponseUri.Scheme != "https") return "https가 아닌 주소로 이동해 받지 않았습니다.";
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream buffer = new MemoryStream())
                {
                    byte[] chunk = new byte[16384];
                    int n;
                    while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        buffer.Write(chunk, 0, n);
                        // The check runs after each write, so at most one 16 KiB chunk past the
                        // limit is buffered. A body of exactly 1048576 bytes is accepted.
                        if (buffer.Length > MaxBytes) return "구독 사전이 1 MiB를 넘어 받지 않았습니다.";
                    }
                    bytes = buffer.ToArray();
                }
            }
            // 엄격한 UTF-8인지 검증한다.
            Utf8.GetString(bytes);

            // Reached only when the strict Utf8 decode above did not throw. Invalid bytes raise
            // DecoderFallbackException, which the first catch turns into a message.
            Directory.CreateDirectory(DataFolder.Location);
            string temporary = SubscriptionPath + ".tmp";
            // The data goes to a .tmp file first, then replaces or becomes the subscription file.
            // This refreshes its write time, which LastFetch reads.
            File.WriteAllBytes(temporary, bytes);
            if (File.Exists(SubscriptionPath)) File.Replace(temporary, SubscriptionPath, null);
            else File.Move(temporary, SubscriptionPath);
            // The KB figure uses integer division: 1500 bytes shows as 1 KB, and anything under
            // 1024 bytes shows as 0 KB.
            return "구독 사전을 받았습니다 (" + bytes.Length / 1024 + " KB). 앱을 다시 열면 적용됩니다.";
        }
        catch (DecoderFallbackException) { return "구독 사전이 UTF-8이 아니어서 받지 않았습니다."; }
        catch (Exception exception) { return "구독 사전을 받지 못했습니다: " + exception.Message; }
    }

    // 마지막으로 받은 지 하루가 지났으면 백그라운드로 받는다.
    internal static void FetchIfDue(Action<string> done)
    {
        // With no valid address nothing happens. With no subscription file a fetch always runs. A
        // fetch 23 hours ago is skipped, one 25 hours ago is repeated. A failed fetch leaves the
        // file untouched, so the next call tries again.
        DateTime? last = LastFetch;
        if (SubscriptionUrl() == null
            || (last.HasValue && DateTime.UtcNow - last.Value < TimeSpan.FromDays(1))) return;
        ThreadPool.QueueUserWorkItem(delegate
        {
            string message = Fetch();
            // done runs on the thread-pool thread, and it receives both success and failure
            // messages.
            if (done != null) done(message);
        });
    }

    /// <summary>
    /// No BOM is written, and throwOnInvalidBytes is true so that malformed UTF-8 throws instead of
    /// being replaced.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
}
