/*
 * Tests the member account client and its account dialog against loopback HTTP services. A shared
 * fixture starts one MemberService.Server for the class, and every test constructor points the
 * PATHSECTION_MEMBER_ENDPOINT variable at it, so client calls reach that server by default. A test
 * that needs a different reply repoints the variable, either to a FixedReply or to a port with no
 * listener, until the next constructor runs. Restart clears the client's cached static session so
 * that the account file is read again. Dialog tests run on the harness UI thread and pump messages
 * until a status label shows the expected text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CadCore.Contracts;
using Xunit;

namespace PathSection.Tests
{
    /// <summary>
    /// xUnit creates this fixture once for all AccountTests and disposes it after the last test,
    /// which also disposes the server.
    /// </summary>
    public sealed class MemberServiceFixture : IDisposable
    {
        public MemberService.Server Server { get; } = new MemberService.Server(MemberService.Server.FreePort());
        public void Dispose() => Server.Dispose();
    }

    public class AccountTests : IClassFixture<MemberServiceFixture>
    {
        private readonly MemberServiceFixture service;

        /// <summary>
        /// xUnit builds a new instance for every test, so the endpoint is reset to the shared
        /// server before each test, undoing any endpoint a previous test left behind.
        /// </summary>
        public AccountTests(MemberServiceFixture service)
        {
            this.service = service;
            Harness.Open(null);
            Environment.SetEnvironmentVariable("PATHSECTION_MEMBER_ENDPOINT", service.Server.Endpoint);
        }

        /// <summary>
        /// Location of the stored account record. The session-file test deletes, corrupts and
        /// restores this file.
        /// </summary>
        private static string AccountFile => Path.Combine(Harness.Root, "data", "PathSection3D", "config", "member-v1.dat");

        /// <summary>Forgets the cached session, as a restart does.</summary>
        private static void Restart() =>
            typeof(MemberAccountClient).GetField("session", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        /// <summary>A one-off loopback server giving the same reply to every request, counting them.</summary>
        private sealed class FixedReply : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// This field is incremented on the listener thread through Interlocked and read by the
            /// tests to prove whether any request was sent.
            /// </summary>
            public int Requests;
            public string Endpoint { get; }

            public FixedReply(string json)
            {
                // The trailing slash is part of the prefix, because HttpListener only accepts
                // prefixes that end in one.
                Endpoint = "http://127.0.0.1:" + MemberService.Server.FreePort() + "/";
                listener.Prefixes.Add(Endpoint);
                listener.Start();
                // The loop serves requests until Dispose closes the listener. GetContext then
                // throws, the catch ends the thread, and IsBackground keeps the thread from
                // holding the test process open.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var context = listener.GetContext();
                            Interlocked.Increment(ref Requests);
                            // Every request gets the same body whatever its path or content, with
                            // the default success status.
                            var bytes = Encoding.UTF8.GetBytes(json);
                            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
                // The endpoint is set after Start so that no request can arrive before the
                // listener is ready. Dispose does not restore it; the next test's constructor
                // does.
                Environment.SetEnvironmentVariable("PATHSECTION_MEMBER_ENDPOINT", Endpoint);
            }

            public void Dispose() => listener.Close();
        }

        [Fact]
        public void MemberModeIsReadAndAnyOtherReplyIsRefused()
        {
            // The first call reaches the fixture server. Inside the using block, a reply with an
            // unrecognised MembershipMode must be refused with the read-failure message rather
            // than treated as a mode.
            Assert.True(MemberAccountClient.ReadMemberMode(CancellationToken.None));
            using (new FixedReply("{\"Ok\":true,\"Action\":\"member_mode\",\"MembershipMode\":\"maybe\"}"))
            {
                var error = Assert.Throws<InvalidOperationException>(() => MemberAccountClient.ReadMemberMode(CancellationToken.None));
                Assert.Equal("账号模式读取失败，请重试。", error.Message);
            }
        }

        [Theory]
        [InlineData("member_login", "alice", "password1", null, "账号或密码不正确。")]
        [InlineData("member_register", "alice", "password1", null, "当前不开放新账号注册。")]
        [InlineData("member_activate", null, null, "CODE-1", "激活码无效或已使用。")]
        public void RefusalsReachTheCallerAndLeaveNoSession(string action, string account, string password, string code, string message)
        {
            // ThrowsAny also accepts exceptions derived from InvalidOperationException.
            var error = Assert.ThrowsAny<InvalidOperationException>(() =>
                MemberAccountClient.Authenticate(action, account, password, code, CancellationToken.None));
            Assert.Equal(message, error.Message);
            // A refused action must leave no session, and Status must report that no one is logged
            // in.
            Assert.False(MemberAccountClient.HasSession);
            Assert.Equal("尚未登录账号", MemberAccountClient.Status());
        }

        [Fact]
        public void CalculateWithoutASessionRefusesBeforeAnyRequest()
        {
            using (var server = new FixedReply("{}"))
            {
                var error = Assert.Throws<InvalidOperationException>(() => MemberAccountClient.Calculate(new LpswInput(), CancellationToken.None));
                Assert.Equal("请先使用 JLSQ 登录账号。", error.Message);
                // The FixedReply counter staying at 0 shows that the missing session is detected
                // locally, before any network call.
                Assert.Equal(0, server.Requests);
            }
        }

        [Fact]
        public void TheSessionFileIsCreatedOnFirstReadReadBackAndAnOversizedOneIsLeftAlone()
        {
            Restart();
            if (File.Exists(AccountFile)) File.Delete(AccountFile);
            // Reading an account with no file present yields no member but creates the file.
            Assert.False(MemberAccountClient.ReadAccount().HasMember);
            Assert.True(File.Exists(AccountFile));
            var owner = MemberAccountClient.CurrentOwner;
            Restart();
            // The owner is unchanged after the session is dropped, so it is read back from the
            // file rather than generated again.
            Assert.Equal(owner, MemberAccountClient.CurrentOwner);

            var stored = File.ReadAllBytes(AccountFile);
            // 65537 bytes is one byte past 65536, large enough that the client rejects the record
            // as invalid.
            var oversized = new byte[65537];
            File.WriteAllBytes(AccountFile, oversized);
            Restart();
            var error = Assert.Throws<InvalidDataException>(() => MemberAccountClient.Status());
            Assert.Equal("本机账号记录无效；原文件未改动。", error.Message);
            // The rejected file must still hold exactly the bytes that were written.
            Assert.Equal(oversized, File.ReadAllBytes(AccountFile));
            // The valid record is restored and the session is cleared, so later tests start from a
            // readable file.
            File.WriteAllBytes(AccountFile, stored);
            Restart();
        }

        /// <summary>
        /// Yields every descendant control depth-first, each parent before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        [Fact]
        public void TheAccountDialogChecksSendsAndShowsTheRefusal()
        {
            Harness.OnUiThread(() =>
            {
                using (var form = new MemberAccountForm())
                {
                    var controls = All(form).ToList();
                    var status = controls.OfType<Label>().Single(l => l.AccessibleName == "会员状态");
                    var account = controls.OfType<TextBox>().Single(t => t.AccessibleName == "会员账号");
                    var password = controls.OfType<TextBox>().Single(t => t.AccessibleName == "会员密码");
                    var login = controls.OfType<Button>().First(b => b.Text == "登录");
                    var register = controls.OfType<Button>().First(b => b.Text == "注册");
                    // Checked before Show, which may already pump the first read to its end.
                    Assert.False(login.Enabled);
                    form.Show();
                    // PumpUntil keeps the UI thread processing messages until the first read
                    // completes and shows the prompt.
                    Harness.PumpUntil(() => status.Text == "请输入会员账号和密码。");
                    Assert.True(login.Enabled && account.Visible);

                    account.Text = "ab";
                    password.Text = "12345678";
                    login.PerformClick();
                    // A two-character account fails the length check locally, so the status
                    // changes without pumping.
                    Assert.Equal("账号至少 3 位，密码至少 8 位。", status.Text);

                    account.Text = "alice";
                    login.PerformClick();
                    // With valid lengths, the login goes to the fixture server, and its refusal is
                    // shown while both fields keep their text.
                    Harness.PumpUntil(() => status.Text == "账号或密码不正确。");
                    Assert.Equal(("alice", "12345678"), (account.Text, password.Text));

                    // Register switches the dialog into registration mode, relabelling both
                    // buttons and the title. Clicking the first button again returns the dialog to
                    // login.
                    register.PerformClick();
                    Assert.Equal(("返回登录", "确认注册", "犀牛助手 · 会员注册"), (login.Text, register.Text, form.Text));
                    login.PerformClick();
                    Assert.Equal(("登录", "注册"), (login.Text, register.Text));
                    form.Close();
                }
            });
        }

        [Fact]
        public void TheAccountDialogOffersRetryAfterAFailedRead()
        {
            // No listener is started on this port, so the dialog's first read fails to connect.
            Environment.SetEnvironmentVariable("PATHSECTION_MEMBER_ENDPOINT", "http://127.0.0.1:" + MemberService.Server.FreePort() + "/");
            Harness.OnUiThread(() =>
            {
                using (var form = new MemberAccountForm())
                {
                    form.Show();
                    var controls = All(form).ToList();
                    var status = controls.OfType<Label>().Single(l => l.AccessibleName == "会员状态");
                    // The button is looked up under either label, because the lookup happens
                    // before the failed read has finished.
                    var retry = controls.OfType<Button>().Single(b => b.Text == "重试" || b.Text == "重新验证");
                    Harness.PumpUntil(() => status.Text == "无法连接服务，请检查网络后重试。");
                    Assert.True(retry.Visible && retry.Enabled);
                    Assert.Equal("重试", retry.Text);
                    form.Close();
                }
            });
        }
    }
}
