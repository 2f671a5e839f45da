/*
 * Exercises the user dictionary: how local and subscribed rule files combine when text is fixed,
 * which subscribe lines yield no URL, and how Fetch downloads a subscription over HTTPS. Tests
 * write the local file through Local and delete SubscriptionPath themselves. The fetch test runs a
 * throwaway openssl HTTPS server on a free loopback port, so it needs an openssl executable that
 * Process.Start can find.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Dadeum.Tests
{
    public class DictionaryTests
    {
        /// <summary>
        /// Overwrites the local dictionary file with the given text, so each call replaces the
        /// whole rule set the previous call wrote.
        /// </summary>
        static void Local(string text)
        {
            Directory.CreateDirectory(DataFolder.Location);
            File.WriteAllText(UserDictionary.LocalPath, text);
        }

        [Fact]
        public void FixCorrectsWithTheDictionaryThenSpacing()
        {
            // The local rule carries a trailing # remark, and the subscription maps the same word
            // another way; the expected 돼요 means the local mapping wins and the remark is not part
            // of the replacement, and the spacing fix then splits 할수있다.
            Local("되요 → 돼요 # 흔한 실수\n안되 → 안 돼\n");
            File.WriteAllText(UserDictionary.SubscriptionPath, "되요 → 되오\nnofix 안되\n");
            Assert.Equal("그렇게 돼요 할 수 있다", ClipboardTools.Fix("그렇게 되요 할수있다"));
            // The local file has a rule for 안되, yet the test expects the word left as it is
            // because the subscription lists it under nofix.
            Assert.Equal("안되", Autocorrect.Correct("안되"));
            File.Delete(UserDictionary.SubscriptionPath);
        }

        [Fact]
        public void SubscriptionLinesThatAreRefused()
        {
            // A subscribe line behind # is a comment, so no URL is found and Fetch answers with a
            // message instead of downloading.
            Local("# subscribe https://example.com/list\n");
            Assert.Null(UserDictionary.SubscriptionUrl());
            Assert.Equal("dictionary.txt에 subscribe https://… 줄이 없습니다.", UserDictionary.Fetch());
            // Plain http gives no URL; only https is expected to count.
            Local("subscribe http://example.com/list\n");
            Assert.Null(UserDictionary.SubscriptionUrl());
            // This file is over MaxBytes, since the run of # signs alone is MaxBytes characters
            // long, and the test expects no URL from it.
            Local("구독 https://example.com/list\n" + new string('#', UserDictionary.MaxBytes));
            Assert.Null(UserDictionary.SubscriptionUrl());
        }

        [Fact]
        public void FetchKeepsUtf8WithinTheLimitOnly()
        {
            string served = Support.TempFolder();
            File.WriteAllText(Path.Combine(served, "team.txt"), "되요 → 돼요\n");
            // One byte over the limit, all zeros, to reach the size refusal.
            File.WriteAllBytes(Path.Combine(served, "big.txt"), new byte[UserDictionary.MaxBytes + 1]);
            // Bytes the test expects Fetch to refuse as not UTF-8.
            File.WriteAllBytes(Path.Combine(served, "latin1.txt"), new byte[] { 0x63, 0x61, 0x66, 0xE9, 0x0A });
            // Makes a self-signed localhost certificate and an unencrypted key (-nodes), valid for
            // one day, in the served folder; WaitForExit keeps the server from starting before
            // openssl has written them.
            Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 1 -keyout key.pem -out cert.pem")
            { WorkingDirectory = served, UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
            // Binding port 0 lets the system pick a free loopback port; the listener is stopped at
            // once so openssl can accept on that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // s_server -WWW serves files from its working folder by the path in the request URL,
            // so /team.txt maps to the file written above.
            using (var server = Process.Start(new ProcessStartInfo("openssl", "s_server -WWW -quiet -accept " + port + " -cert cert.pem -key key.pem")
            { WorkingDirectory = served, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true }))
            {
                // The test's own certificate is trusted here only.
                ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
                try
                {
                    // Fetch would fail if it ran before openssl listens, so the test first pumps
                    // until a plain TCP connect to the port succeeds.
                    Assert.True(Support.Pump(() => { try { new TcpClient("localhost", port).Close(); return true; } catch (SocketException) { return false; } }));
                    Local("subscribe https://localhost:" + port + "/team.txt\n");
                    // The 18-byte team list is reported as 0 KB and stored unchanged at
                    // SubscriptionPath.
                    Assert.Equal("구독 사전을 받았습니다 (0 KB). 앱을 다시 열면 적용됩니다.", UserDictionary.Fetch());
                    Assert.Equal("되요 → 돼요\n", File.ReadAllText(UserDictionary.SubscriptionPath));
                    Local("subscribe https://localhost:" + port + "/big.txt\n");
                    Assert.Equal("구독 사전이 1 MiB를 넘어 받지 않았습니다.", UserDictionary.Fetch());
                    Local("subscribe https://localhost:" + port + "/latin1.txt\n");
                    Assert.Equal("구독 사전이 UTF-8이 아니어서 받지 않았습니다.", UserDictionary.Fetch());
                    // Neither refused download replaced the team list saved earlier.
                    Assert.Equal("되요 → 돼요\n", File.ReadAllText(UserDictionary.SubscriptionPath));
                }
                finally
                {
                    // Resets the process-wide callback so later code validates certificates again,
                    // then stops the server and removes the downloaded list.
                    ServicePointManager.ServerCertificateValidationCallback = null;
                    server.Kill();
                    File.Delete(UserDictionary.SubscriptionPath);
                }
            }
        }
    }
}
