/*
 * Runs the modal member sign-in dialog, in which a single status label, a busy flag and a set of
 * mode flags drive which panels and buttons are shown. Each account call runs on a worker thread
 * through Task.Run, with the form's cancellation token. After each call the dialog reads the
 * account view again, then Render rebuilds visibility, enabled state and captions from the flags.
 * Loading starts when the form is first shown: the account view is read, then the member mode,
 * then a refresh if a member is signed in. Closing or disposing sets closed and cancels the token,
 * and every continuation checks closed before it touches controls.
 */
using System;

namespace PathSection
{
    internal sealed class MemberAccountForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Owns the token that is handed to every worker call; it is cancelled on close and
        /// disposed in Dispose.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource();
        private readonly System.Threading.CancellationToken lifetime;
        private readonly System.Windows.Forms.TableLayoutPanel body = Stack();
        private readonly System.Windows.Forms.TableLayoutPanel credentials = Stack();
        private readonly System.Windows.Forms.TableLayoutPanel details = Stack();
        private readonly System.Windows.Forms.TableLayoutPanel activationFields = Stack();
        private readonly System.Windows.Forms.TextBox account = Input("会员账号", 128);
        private readonly System.Windows.Forms.TextBox password = Input("会员密码", 256, true);
        private readonly System.Windows.Forms.TextBox activation = Input("账号激活码", 512, true);
        private readonly System.Windows.Forms.Label accountName = Caption(string.Empty, 14f, true);
        private readonly System.Windows.Forms.Label accountState = Caption(string.Empty);
        private readonly System.Windows.Forms.Label status = Caption("正在读取账号状态…");
        private readonly System.Windows.Forms.Label hint = Caption("与 CAD 助手共用通用会员及到期时间。");
        private readonly System.Windows.Forms.Button login = ActionButton("登录", true);
        private readonly System.Windows.Forms.Button register = ActionButton("注册");
        private readonly System.Windows.Forms.Button activate = ActionButton("激活账号", true);
        private readonly System.Windows.Forms.Button logout = ActionButton("退出账号");
        private readonly System.Windows.Forms.Button retry = ActionButton("重试");
        /// <summary>
        /// Two-column button row: login/register and activate/logout are added at the same cells,
        /// and Render never shows both pairs, because login/register need no member while activate
        /// and logout need one.
        /// </summary>
        private readonly System.Windows.Forms.TableLayoutPanel actions = new System.Windows.Forms.TableLayoutPanel
        {
            AutoSize = true,
            Dock = System.Windows.Forms.DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new System.Windows.Forms.Padding(0, 16, 0, 0)
        };
        /// <summary>
        /// Latest account snapshot; it starts empty, so HasMember is false until ReadView replaces
        /// it.
        /// </summary>
        private MemberAccountClient.AccountView view = new MemberAccountClient.AccountView();
        /// <summary>
        /// True while an account call runs; Render disables the inputs and buttons and clears
        /// AcceptButton, and every action method returns early when it is set.
        /// </summary>
        private bool working;
        /// <summary>
        /// Set once closing goes ahead; continuations that resume after an await check it before
        /// touching controls.
        /// </summary>
        private bool closed;
        private bool disposed;
        /// <summary>
        /// Switches the login/register pair into registration mode, which changes their captions
        /// and which one is the accept button.
        /// </summary>
        private bool registering;
        /// <summary>
        /// modeKnown stays false until ReadMemberMode has answered once; until then the status and
        /// state texts show the loading wording.
        /// </summary>
        private bool modeKnown;
        private bool modeEnabled;
        /// <summary>
        /// Set when loading or an account action fails; it shows the retry button and gives it the
        /// retry caption.
        /// </summary>
        private bool loadFailed;
        /// <summary>
        /// Set after a successful refresh, sign-in or action; it chooses between the two signed-in
        /// status messages.
        /// </summary>
        private bool verified;

        internal MemberAccountForm()
        {
            lifetime = cancellation.Token;
            Text = "犀牛助手 · 会员登录";
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9f);
            ForeColor = System.Drawing.Color.FromArgb(38, 44, 52);
            BackColor = System.Drawing.Color.FromArgb(249, 250, 252);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(400, 120);
            AutoSize = true;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

            body.Padding = new System.Windows.Forms.Padding(22, 18, 22, 20);
            body.Width = 400;
            body.Dock = System.Windows.Forms.DockStyle.None;
            AddField(credentials, "账号", account);
            AddField(credentials, "密码", password);
            details.Controls.Add(Caption("当前账号"));
            details.Controls.Add(accountName);
            details.Controls.Add(accountState);
            AddField(activationFields, "激活码", activation);
            body.Controls.Add(credentials);
            body.Controls.Add(details);
            body.Controls.Add(activationFields);

            var statusPanel = Stack();
            statusPanel.BackColor = System.Drawing.Color.FromArgb(239, 243, 248);
            statusPanel.Padding = new System.Windows.Forms.Padding(12);
            statusPanel.Margin = new System.Windows.Forms.Padding(0, 14, 0, 0);
            status.AccessibleName = "会员状态";
            statusPanel.Controls.Add(status);
            statusPanel.Controls.Add(retry);
            body.Controls.Add(statusPanel);

            actions.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50f));
            actions.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50f));
            actions.Controls.Add(login, 0, 0);
            actions.Controls.Add(register, 1, 0);
            actions.Controls.Add(activate, 0, 0);
            actions.Controls.Add(logout, 1, 0);
            body.Controls.Add(actions);
            hint.Font = new System.Drawing.Font(Font.FontFamily, 8f);
            hint.Margin = new System.Windows.Forms.Padding(0, 14, 0, 0);
            body.Controls.Add(hint);
            Controls.Add(body);

            // In registration mode the login button returns to plain login; otherwise it signs in
            // with the entered credentials.
            login.Click += async (sender, e) =>
            {
                if (registering) SetRegistration(false);
                else await SignIn(false);
            };
            // The first click enters registration mode, and a second click while registering
            // submits the registration.
            register.Click += async (sender, e) =>
            {
                if (!registering) SetRegistration(true);
                else await SignIn(true);
            };
            activate.Click += async (sender, e) =>
            {
                // The code is trimmed, and a blank code is rejected before any call; RunAccount
                // also does nothing unless a member is signed in.
                var code = activation.Text.Trim();
                if (code.Length == 0)
                {
                    status.Text = "请输入激活码。";
                    activation.Focus();
                    return;
                }
                await RunAccount(() => MemberAccountClient.Authenticate("member_activate", null, null, code, lifetime),
                    "正在激活…", "账号激活成功。");
            };
            logout.Click += async (sender, e) => await RunAccount(() => MemberAccountClient.Logout(lifetime), "正在退出…", "已退出账号。");
            retry.Click += async (sender, e) => await LoadAccount();
            // Loading waits for Shown, so that focus and status updates happen on a visible form.
            Shown += async (sender, e) => await LoadAccount();
            // Starts busy so that every input is disabled until the first LoadAccount finishes.
            SetBusy(true);
        }

        /// <summary>
        /// Reads the view first so that something shows early, then the mode; only a signed-in
        /// member with the mode enabled is refreshed and marked verified. The view is then read
        /// again to pick up the refresh.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAccount()
        {
            if (closed) return;
            SetBusy(true);
            loadFailed = false;
            verified = false;
            status.Text = "正在读取账号状态…";
            try
            {
                await ReadView();
                var enabled = await System.Threading.Tasks.Task.Run(() => MemberAccountClient.ReadMemberMode(lifetime), lifetime);
                // A return here still runs the finally block, which skips SetBusy once the form is
                // closed.
                if (closed) return;
                modeKnown = true;
                modeEnabled = enabled;
                if (view.HasMember && modeEnabled)
                {
                    await System.Threading.Tasks.Task.Run(() => MemberAccountClient.RefreshAccount(lifetime), lifetime);
                    verified = true;
                }
                await ReadView();
                if (!closed && !view.HasMember && modeEnabled) account.Focus();
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                if (closed) return;
                loadFailed = true;
                // Rereads whatever view is available and shows the exception message in the status
                // label.
                await RecoverView(e);
            }
            finally
            {
                if (!closed) SetBusy(false);
            }
        }

        private void SetRegistration(bool value)
        {
            // Only allowed while idle, signed out and with the member mode enabled.
            if (working || closed || view.HasMember || !modeEnabled) return;
            registering = value;
            Render();
            status.Text = value ? "请输入账号和密码，注册后进入账号界面。" : "请输入会员账号和密码。";
            account.Focus();
        }

        private async System.Threading.Tasks.Task SignIn(bool create)
        {
            if (working || closed || view.HasMember || !modeEnabled) return;
            var name = account.Text.Trim();
            var secret = password.Text;
            // The name is trimmed but the password is not. For example, "ab" with any password
            // fails, and a 3-character name with a 7-character password also fails.
            if (name.Length < 3 || secret.Length < 8)
            {
                status.Text = "账号至少 3 位，密码至少 8 位。";
                return;
            }
            SetBusy(true);
            status.Text = create ? "正在注册…" : "正在登录…";
            try
            {
                await System.Threading.Tasks.Task.Run(() => MemberAccountClient.Authenticate(
                    create ? "member_register" : "member_login", name, secret, null, lifetime), lifetime);
                if (closed) return;
                // Secrets are cleared only on success, so a failed attempt keeps them for another
                // try.
                password.Clear();
                activation.Clear();
                registering = false;
                verified = true;
                loadFailed = false;
                await ReadView();
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                // Unlike LoadAccount and RunAccount, a failed sign-in does not set loadFailed, so
                // no retry button appears.
                if (!closed) await RecoverView(e);
            }
            finally
            {
                if (!closed) SetBusy(false);
            }
        }

        /// <summary>
        /// Shared path for actions on a signed-in account: it runs the action off the UI thread,
        /// clears secrets, rereads the view, and shows the success text only if the form is still
        /// open.
        /// </summary>
        private async System.Threading.Tasks.Task RunAccount(Action action, string progress, string success)
        {
            if (working || closed || !view.HasMember) return;
            SetBusy(true);
            status.Text = progress;
            try
            {
                await System.Threading.Tasks.Task.Run(action, lifetime);
                if (closed) return;
                password.Clear();
                activation.Clear();
                verified = true;
                loadFailed = false;
                await ReadView();
                if (!closed) status.Text = success;
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                if (closed) return;
                loadFailed = true;
                await RecoverView(e);
            }
            finally
            {
                if (!closed) SetBusy(false);
            }
        }

        /// <summary>
        /// The ReadView failure is swallowed so that the original error message is the one shown.
        /// </summary>
        private async System.Threading.Tasks.Task RecoverView(Exception error)
        {
            try { await ReadView(); }
            catch { }
            if (!closed) status.Text = error.Message;
        }

        private async System.Threading.Tasks.Task ReadView()
        {
            // The worker result is discarded if the form closed while it ran.
            var value = await System.Threading.Tasks.Task.Run(() => MemberAccountClient.ReadAccount(), lifetime);
            if (closed) return;
            view = value;
            // Pre-fills the account box from the stored account name only when no member is signed
            // in and the user has typed nothing.
            if (!view.HasMember && string.IsNullOrWhiteSpace(account.Text))
                account.Text = view.Account ?? string.Empty;
            Render();
            // Priority order: mode unknown, mode disabled, signed out, activation needed, then
            // verified or not.
            status.Text = !modeKnown ? "正在读取账号状态…"
                : !modeEnabled ? "当前未启用账号模式，请联系作者。"
                : !view.HasMember ? "请输入会员账号和密码。"
                : NeedsActivation ? "请输入激活码，激活后即可使用插件。"
                : verified ? "账号已登录，可使用插件。" : "账号已登录，请完成验证后使用插件。";
        }

        /// <summary>
        /// True only for a signed-in member with the mode enabled whose activation state is
        /// "required" or "expired".
        /// </summary>
        private bool NeedsActivation => view.HasMember && modeEnabled
            && (view.ActivationState == "required" || view.ActivationState == "expired");

        /// <summary>
        /// Recomputes every visibility, enabled state and caption from the current flags. Layout is
        /// suspended so the auto-sized form resizes once.
        /// </summary>
        private void Render()
        {
            SuspendLayout();
            body.SuspendLayout();
            credentials.Visible = !view.HasMember && modeEnabled;
            details.Visible = view.HasMember;
            activationFields.Visible = NeedsActivation;
            login.Visible = register.Visible = !view.HasMember && modeEnabled;
            activate.Visible = NeedsActivation;
            logout.Visible = view.HasMember;
            // Retry shows after a failure, or when the mode is known to be disabled; the caption
            // then tells the two cases apart.
            retry.Visible = loadFailed || (modeKnown && !modeEnabled);
            retry.Text = loadFailed ? "重试" : "重新验证";
            actions.Visible = view.HasMember || modeEnabled;
            hint.Text = "与 CAD 助手共用通用会员及到期时间。" + (view.HasMember ? "\r\n退出账号会使本设备的 CAD 会员会话失效。" : "");
            login.Text = registering ? "返回登录" : "登录";
            register.Text = registering ? "确认注册" : "注册";
            Text = "犀牛助手 · " + (view.HasMember ? "我的账号" : registering ? "会员注册" : modeEnabled ? "会员登录" : "账号");
            if (view.HasMember)
            {
                // The password box is cleared whenever a member is shown, so no secret remains
                // behind the details panel.
                password.Clear();
                accountName.Text = view.Account ?? "已登录账号";
                var state = !modeKnown ? "读取中" : !modeEnabled ? "账号模式未启用"
                    : view.ActivationState == "required" ? "待激活"
                    : view.ActivationState == "expired" ? "已到期"
                    : view.ActivationState == "not_required" ? "无需激活" : "已激活";
                // An unparsable or missing expiry yields null and the expiry line is omitted; a
                // parsed value is converted to local time and shown to the minute.
                var expiry = System.DateTimeOffset.TryParse(view.ExpiresAtUtc, out var value)
                    ? value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : null;
                accountState.Text = "账号状态：" + state + (expiry == null ? "" : "\r\n到期时间：" + expiry);
            }
            else
            {
                // Registration mode is dropped if the mode has been turned off.
                registering = registering && modeEnabled;
            }
            account.Enabled = password.Enabled = login.Enabled = register.Enabled = !working && !view.HasMember && modeEnabled;
            activation.Enabled = activate.Enabled = !working && NeedsActivation;
            logout.Enabled = !working && view.HasMember;
            retry.Enabled = !working;
            // Enter maps to activate when activation is needed, to register or login while signed
            // out, and to nothing while busy, signed in without activation needed, or with the
            // mode disabled.
            AcceptButton = working ? null
                : NeedsActivation ? activate : view.HasMember || !modeEnabled ? null : registering ? register : login;
            body.ResumeLayout(true);
            ResumeLayout(true);
        }

        private void SetBusy(bool value)
        {
            working = value;
            Render();
        }

        private static System.Windows.Forms.TableLayoutPanel Stack() => new System.Windows.Forms.TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Dock = System.Windows.Forms.DockStyle.Top,
            Margin = System.Windows.Forms.Padding.Empty
        };

        /// <summary>
        /// A zero height in MaximumSize limits only the width, so long status text wraps at 330
        /// pixels.
        /// </summary>
        private static System.Windows.Forms.Label Caption(string text, float size = 9f, bool bold = false) => new System.Windows.Forms.Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(330, 0),
            Font = new System.Drawing.Font("Microsoft YaHei UI", size, bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular),
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 6)
        };

        private static System.Windows.Forms.TextBox Input(string label, int maximum, bool secret = false) => new System.Windows.Forms.TextBox
        {
            AccessibleName = label,
            MaxLength = maximum,
            UseSystemPasswordChar = secret,
            Width = 350,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 12),
            BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle
        };

        private static System.Windows.Forms.Button ActionButton(string text, bool primary = false) =>
            new System.Windows.Forms.Button
            {
                Text = text,
                Height = 34,
                Dock = System.Windows.Forms.DockStyle.Top,
                Margin = new System.Windows.Forms.Padding(0, 0, 8, 0),
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                BackColor = primary ? System.Drawing.Color.FromArgb(38, 99, 180) : System.Drawing.Color.White,
                ForeColor = primary ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(46, 57, 72),
                UseVisualStyleBackColor = false,
                MinimumSize = new System.Drawing.Size(100, 34),
                AutoSize = true
            };

        private static void AddField(System.Windows.Forms.TableLayoutPanel panel, string label, System.Windows.Forms.Control input)
        {
            panel.Controls.Add(Caption(label));
            panel.Controls.Add(input);
        }

        /// <summary>
        /// closed is set and the token cancelled only when no handler cancelled the close.
        /// </summary>
        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (!e.Cancel)
            {
                closed = true;
                cancellation.Cancel();
            }
        }

        /// <summary>
        /// Cancels before disposing the token source so that running workers see cancellation, and
        /// clears both secret boxes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = closed = true;
                cancellation.Cancel();
                password.Clear();
                activation.Clear();
                cancellation.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
