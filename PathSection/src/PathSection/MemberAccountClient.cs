/*
 * Keeps a per-user, DPAPI-protected member session on disk and talks to one HTTP POST endpoint for
 * mode checks, login, activation, refresh, logout and the "lpsw" compute call. Load reads the
 * cached record lazily, or builds one from the shared device identity and saves it. Each account
 * request is built by Request, signed with the device RSA key in Auth, sent by Send and checked by
 * Accept before the session, access token and deadline change. Public entry points take Gate
 * because session, access and deadline are shared static state; Access runs only inside
 * Calculate's lock.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CadCore.Contracts;

namespace PathSection;

internal static class MemberAccountClient
{
    /// <summary>
    /// Sent as ClientVersion on every request, and Accept requires the server to echo it back
    /// unchanged.
    /// </summary>
    internal const string Version = "beta V1.2.35";
    internal const string IntegrityPolicy = "sha256-release-v1";
    private static readonly object Gate = new();
    /// <summary>
    /// Extra entropy for ProtectedData; a different value would leave an existing member-v1.dat
    /// undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LPSW:member-session:v1");
    /// <summary>
    /// Redirects and cookies are off, and the client timeout is infinite because Send enforces its
    /// own 60-second limit through a linked token.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
    private static Session? session;
    /// <summary>
    /// The bearer token lives only in memory and is never written to member-v1.dat.
    /// </summary>
    private static string? access;
    /// <summary>
    /// Stopwatch timestamp after which access must be refreshed; 0 together with a null access
    /// means there is no usable token.
    /// </summary>
    private static long deadline;
    internal static string Endpoint => Environment.GetEnvironmentVariable("PATHSECTION_MEMBER_ENDPOINT") ?? "https://member-auth.example";
    /// <summary>
    /// A new serializer on each call, capped at 4 &lt;&lt; 20 = 4,194,304 characters and nesting
    /// depth 32.
    /// </summary>
    internal static RuntimeJsonSerializer Json() => new() { MaxJsonLength = 4 << 20, RecursionLimit = 32 };

    private static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PathSection3D", "config");
    /// <summary>
    /// The cached session is assigned only after Validate and Resolve succeed, so a failed check
    /// leaves it null and the next call reads the file again.
    /// </summary>
    private static Session Load()
    {
        if (session is not null) return session;
        var file = Path.Combine(DirectoryPath, "member-v1.dat");
        if (File.Exists(file))
        {
            // The size check runs before decryption, and nothing is written when it fails.
            if (new FileInfo(file).Length > 65536) throw new InvalidDataException("本机账号记录无效；原文件未改动。");
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser);
            Session? stored;
            // The finally clears the decrypted buffer even when deserialization throws.
            try { stored = Json().Deserialize<Session>(Encoding.UTF8.GetString(bytes)); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
            var identity = new CadShared.DeviceIdentity
            {
                DeviceId = stored?.DeviceId,
                DevicePrivateKey = stored?.DevicePrivateKey,
                DevicePublicKey = stored?.DevicePublicKey
            };
            CadShared.SharedDeviceIdentity.Validate(identity);
            CadShared.SharedDeviceIdentity.Resolve(identity);
            session = stored;
            return session!;
        }
        // With no stored record, the identity comes from the shared store, or else from the CAD
        // identity for the current Endpoint.
        var shared = CadShared.SharedDeviceIdentity.TryRead() ??
            CadShared.SharedDeviceIdentity.Resolve(CadShared.SharedDeviceIdentity.ReadCadIdentity(Endpoint));
        session = new() { DeviceId = shared.DeviceId, DevicePrivateKey = shared.DevicePrivateKey, DevicePublicKey = shared.DevicePublicKey };
        Save();
        return session;
    }
    /// <summary>
    /// Writes to a temp file with a random suffix, then swaps it in with File.Replace or File.Move.
    /// When preserveExisting is true, the old file is kept as a ".before-shared-login." backup.
    /// Accept passes true when login succeeded with a candidate identity. The finally wipes the
    /// plaintext bytes and removes any temp file left after a failure.
    /// </summary>
    private static void Save(Session? selected = null, bool preserveExisting = false)
    {
        Directory.CreateDirectory(DirectoryPath);
        var file = Path.Combine(DirectoryPath, "member-v1.dat");
        var temporary = file + ".tmp." + Guid.NewGuid().ToString("N");
        var bytes = Encoding.UTF8.GetBytes(Json().Serialize(selected ?? session!));
        try
        {
            File.WriteAllBytes(temporary, ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser));
            if (File.Exists(file)) File.Replace(temporary, file, preserveExisting
                ? file + ".before-shared-login." + Guid.NewGuid().ToString("N") : null);
            else File.Move(temporary, file);
        }
        finally
        {
            Array.Clear(bytes, 0, bytes.Length); if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    internal static string Status()
    {
        lock (Gate)
        {
            // A record without a refresh token counts as not logged in, even though it still holds
            // the device keys.
            var loaded = Load(); if (string.IsNullOrEmpty(loaded.RefreshToken)) return "尚未登录账号";
            // Only "required" and "expired" get their own labels; "active", "not_required" and any
            // other value share the general member label.
            var state = loaded.MemberActivationState == "required" ? "待激活"
                : loaded.MemberActivationState == "expired" ? "已到期" : "通用会员";
            // An unparsable or missing expiry shows a fallback text instead of a date.
            var expiry = DateTimeOffset.TryParse(loaded.MemberExpiresAtUtc, out var date)
                ? date.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "以验证结果为准";
            return (loaded.Account ?? "已登录账号") + "  ·  " + state + "\r\n到期时间：" + expiry;
        }
    }
    /// <summary>
    /// True only means a refresh token is stored; the server may still reject it.
    /// </summary>
    internal static bool HasSession { get { lock (Gate) return !string.IsNullOrEmpty(Load().RefreshToken); } }
    internal static AccountView ReadAccount()
    {
        lock (Gate)
        {
            var loaded = Load();
            return new()
            {
                HasMember = !string.IsNullOrEmpty(loaded.RefreshToken),
                Account = loaded.Account ?? loaded.MemberId,
                ActivationState = loaded.MemberActivationState,
                ExpiresAtUtc = loaded.MemberExpiresAtUtc
            };
        }
    }
    /// <summary>
    /// Unsigned and unauthenticated, and sent without taking Gate; any reply other than an ok
    /// "member_mode" with "enabled" or "disabled" throws.
    /// </summary>
    internal static bool ReadMemberMode(CancellationToken token)
    {
        var response = Send<CloudAuthResponse>(Json().Serialize(new CloudAuthRequest
        {
            Action = "member_mode",
            ClientVersion = Version
        }), null, token);
        if (!response.Ok || response.Action != "member_mode" ||
            response.MembershipMode is not ("enabled" or "disabled"))
            throw new InvalidOperationException("账号模式读取失败，请重试。");
        return response.MembershipMode == "enabled";
    }
    internal static void RefreshAccount(CancellationToken token)
    {
        lock (Gate)
        {
            token.ThrowIfCancellationRequested();
            // Does nothing when no refresh token is stored.
            if (string.IsNullOrEmpty(Load().RefreshToken)) return;
            var request = Request("member_refresh");
            var loaded = Load();
            request.RefreshToken = loaded.RefreshToken;
            request.BindingGeneration = loaded.BindingGeneration;
            // The access token is dropped before the call, so a failed refresh still forces Access
            // to refresh again next time.
            access = null;
            deadline = 0;
            Accept(request, Auth(request, token));
        }
    }
    /// <summary>
    /// Joins MemberId, DeviceId and BindingGeneration with '|', using the invariant culture for the
    /// number; for example "m1|d1|3".
    /// </summary>
    private static string Owner(Session session) =>
        session.MemberId + "|" + session.DeviceId + "|" + session.BindingGeneration.ToString(CultureInfo.InvariantCulture);
    internal static string CurrentOwner { get { lock (Gate) return Owner(Load()); } }
    /// <summary>
    /// RequireValidArtifact runs first. Both assembly files are hashed again on every call, and
    /// Accept requires the server to return these same hashes.
    /// </summary>
    private static CloudAuthRequest Request(string action, Session? selected = null)
    {
        ReleaseArtifactIntegrity.RequireValidArtifact();
        var loaded = selected ?? Load();
        return new()
        {
            Action = action,
            ClientVersion = Version,
            DeviceId = loaded.DeviceId,
            DevicePublicKey = loaded.DevicePublicKey,
            IntegrityPolicy = IntegrityPolicy,
            PluginSha256 = HashFile(typeof(MemberAccountClient).Assembly.Location),
            ContractsSha256 = HashFile(typeof(CloudAuthRequest).Assembly.Location)
        };
    }
    /// <summary>
    /// Returns 64 lowercase hex characters; the strict UTF-8 encoder throws on an unpaired
    /// surrogate instead of replacing it.
    /// </summary>
    internal static string Digest(string text)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(new UTF8Encoding(false, true).GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    private static string HashFile(string path)
    {
        using var input = File.OpenRead(path);
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Each proof gets the current Unix time in seconds and a random nonce; the caller sets
    /// Signature afterwards.
    /// </summary>
    private static CloudDeviceProof Proof() => new()
    {
        DeviceId = Load().DeviceId!,
        PublicKey = Load().DevicePublicKey!,
        IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        Nonce = Guid.NewGuid().ToString("N")
    };
    /// <summary>
    /// Signs with the cached session's private key, stored as base64 of a CSP blob; PersistKeyInCsp
    /// = false keeps the key out of the machine key store.
    /// </summary>
    private static string Sign(byte[] bytes)
    {
        using var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false };
        rsa.ImportCspBlob(Convert.FromBase64String(Load().DevicePrivateKey!));
        return Convert.ToBase64String(rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256")!));
    }
    /// <summary>
    /// The selected session lets a candidate identity sign without replacing the cached one. The
    /// signed bytes come from CloudDeviceProofMessages.Auth with no authorization. A non-ok reply
    /// throws AccountException carrying the server code, and a reply for another action is
    /// rejected.
    /// </summary>
    private static CloudAuthResponse Auth(CloudAuthRequest request, CancellationToken token, Session? selected = null)
    {
        var signingSession = selected ?? Load();
        request.DeviceProof = new()
        {
            DeviceId = signingSession.DeviceId!,
            PublicKey = signingSession.DevicePublicKey!,
            IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Nonce = Guid.NewGuid().ToString("N")
        };
        using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
        {
            rsa.ImportCspBlob(Convert.FromBase64String(signingSession.DevicePrivateKey!));
            request.DeviceProof.Signature = Convert.ToBase64String(rsa.SignData(
                CloudDeviceProofMessages.Auth(request, null), CryptoConfig.MapNameToOID("SHA256")!));
        }
        var result = Send<CloudAuthResponse>(Json().Serialize(request), null, token);
        if (!result.Ok) throw new AccountException(result.Error);
        if (result.Action != request.Action) throw new InvalidOperationException("账号验证回执不匹配。");
        return result;
    }
    internal static void Authenticate(string action, string account, string password, string? code, CancellationToken token)
    {
        lock (Gate)
        {
            var request = Request(action);
            request.Account = account;
            request.Password = password;
            request.ActivationCode = code;
            // Activation sends the existing refresh token and binding generation so the server can
            // tie the code to the current login.
            if (action == "member_activate")
            {
                var loaded = Load();
                request.RefreshToken = loaded.RefreshToken;
                request.BindingGeneration = loaded.BindingGeneration;
            }
            CloudAuthResponse result;
            Session? loginSession = null;
            try
            {
                result = Auth(request, token);
            }
            catch (AccountException conflict) when (action == "member_login" &&
                conflict.Code is "MEMBER_BINDING_ACTIVE" or "DEVICE_KEY_MISMATCH")
            {
                // Null marks that no candidate has succeeded yet.
                result = null!;
                var current = Load();
                foreach (var identity in CadShared.SharedDeviceIdentity.LoginCandidates(Endpoint, new()
                {
                    DeviceId = current.DeviceId,
                    DevicePrivateKey = current.DevicePrivateKey,
                    DevicePublicKey = current.DevicePublicKey
                }))
                {
                    token.ThrowIfCancellationRequested();
                    var candidate = new Session
                    {
                        DeviceId = identity.DeviceId,
                        DevicePrivateKey = identity.DevicePrivateKey,
                        DevicePublicKey = identity.DevicePublicKey
                    };
                    // Candidate requests carry no activation code, because this path serves only
                    // member_login.
                    var request2 = Request(action, candidate);
                    request2.Account = account;
                    request2.Password = password;
                    try
                    {
                        result = Auth(request2, token, candidate);
                        // Recording the winning candidate makes Accept check the reply against its
                        // DeviceId and makes Save keep a backup of the old record.
                        loginSession = candidate;
                        request = request2;
                        break;
                    }
                    catch (AccountException rejected) when (rejected.Code is "MEMBER_BINDING_ACTIVE" or "DEVICE_KEY_MISMATCH")
                    {
                    }
                }
                // Rethrows the first conflict when no candidate was accepted.
                if (result == null) throw;
            }
            Accept(request, result, account, loginSession);
        }
    }
    /// <summary>
    /// Every echoed field must match the request, and ExpiresIn must lie in 1..86400.
    /// </summary>
    private static void Accept(CloudAuthRequest request, CloudAuthResponse result, string? account = null, Session? selected = null)
    {
        var loaded = selected ?? Load();
        if (result.AuthorizationMode != "member" || result.TokenType != "Bearer" ||
            result.DeviceId != loaded.DeviceId ||
            string.IsNullOrEmpty(result.MemberId) ||
            string.IsNullOrEmpty(result.AccessToken) || string.IsNullOrEmpty(result.RefreshToken) ||
            result.ExpiresIn is < 1 or > 86400 || result.BindingGeneration <= 0 ||
            result.IntegrityPolicy != IntegrityPolicy || result.ClientVersion != request.ClientVersion ||
            result.PluginSha256 != request.PluginSha256 || result.ContractsSha256 != request.ContractsSha256)
            throw new InvalidOperationException("账号验证回执无效。");
        if (result.MemberActivationState is not ("required" or "expired" or "active" or "not_required"))
            throw new InvalidOperationException("账号会员状态无效。");
        if (request.Action is "member_refresh" or "member_activate")
        {
            // Here Load() is the cached session, not a candidate, so refresh or activation fails
            // if the server changed the member or its binding generation.
            if (result.MemberId != Load().MemberId || result.BindingGeneration != Load().BindingGeneration)
                throw new InvalidOperationException("账号状态已变化，请重新登录。");
        }
        var inactive = result.MemberActivationState is "required" or "expired";
        // Null scopes are always rejected; only active states must include "*".
        if (result.Scopes == null || !inactive && !result.Scopes.Contains("*"))
            throw new InvalidOperationException("账号会员状态无效。");
        // next is the same object as loaded, not a copy, so with no candidate the cached session's
        // fields change before Save runs.
        var next = loaded; next.Account = account ?? next.Account; next.MemberId = result.MemberId;
        next.BindingGeneration = result.BindingGeneration;
        next.RefreshToken = result.RefreshToken; next.MemberExpiresAtUtc = result.MemberExpiresAtUtc;
        next.MemberActivationState = result.MemberActivationState;
        Save(next, selected != null); session = next; access = null; deadline = 0;
        // A token is kept only for active states. The deadline is 30 s early: ExpiresIn 3600 gives
        // 3570 s, while ExpiresIn 20 gives Math.Max(0, -10) = 0, so the token is refreshed on the
        // next call.
        if (!inactive) { access = result.AccessToken; deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * Math.Max(0, result.ExpiresIn - 30L); }
    }
    /// <summary>
    /// Reuses the token until the deadline, and otherwise refreshes. If Accept leaves access null
    /// because the state is "required" or "expired", it throws a message that fits that state.
    /// </summary>
    private static string Access(CancellationToken token)
    {
        if (access is not null && Stopwatch.GetTimestamp() < deadline) return "Bearer " + access;
        if (string.IsNullOrEmpty(Load().RefreshToken)) throw new InvalidOperationException("请先使用 JLSQ 登录账号。");
        var request = Request("member_refresh");
        request.RefreshToken = Load().RefreshToken;
        request.BindingGeneration = Load().BindingGeneration;
        var result = Auth(request, token);
        Accept(request, result);
        if (access is null) throw new InvalidOperationException(Load().MemberActivationState == "expired"
            ? "通用会员已到期，请续期后重试。" : "请先激活通用会员。");
        return "Bearer " + access;
    }
    /// <summary>
    /// Sends member_logout. On a binding or refresh-token error it asks for member_session_state
    /// and accepts only a reply for the same device and member, with a known session state and
    /// mode. Any other failure propagates before the local wipe, so the local login is kept.
    /// </summary>
    internal static void Logout(CancellationToken token)
    {
        lock (Gate)
        {
        var request = Request("member_logout");
        request.RefreshToken = Load().RefreshToken;
        request.BindingGeneration = Load().BindingGeneration;
        var clear = false;
        try { Auth(request, token); }
        catch (AccountException defaultLogout)
            when (defaultLogout.Code is "MEMBER_BINDING_CHANGED" or "MEMBER_BINDING_ACTIVE" or "MEMBER_INVALID_REFRESH_TOKEN")
        {
            access = null; deadline = 0;
            var state = Request("member_session_state");
            state.RefreshToken = request.RefreshToken;
            state.BindingGeneration = request.BindingGeneration;
            try
            {
                var response = Auth(state, token);
                if (response.DeviceId != Load().DeviceId ||
                    response.MemberId != Load().MemberId ||
                    response.MemberSessionState is not ("unbound" or "reauth_required") ||
                    response.MembershipMode is not ("enabled" or "disabled"))
                    throw new InvalidOperationException("会话状态未确认，已保留本机登录。");
                // "unbound" clears quietly, while "reauth_required" clears and then throws.
                clear = response.MemberSessionState == "reauth_required";
            }
            catch (AccountException invalid) when (defaultLogout.Code == "MEMBER_INVALID_REFRESH_TOKEN" && invalid.Code == "MEMBER_INVALID_REFRESH_TOKEN")
            {
                clear = true;
            }
        }
        access = null; deadline = 0;
        // Only the member fields are cleared; the device identity stays in the saved record.
        session!.RefreshToken = null; session.MemberId = null; session.BindingGeneration = 0;
        session.MemberActivationState = null; session.MemberExpiresAtUtc = null;
        Save();
        // Thrown after the wipe and Save, so the cleared state is already on disk.
        if (clear) throw new InvalidOperationException(
            "本机登录状态已清理，请重新登录原会员；更换账号前请登录后再退出。");
        }
    }
    /// <summary>
    /// Runs under Gate, so Access can refresh safely. It sends a signed compute request with fresh
    /// RequestId and BatchId, checks the echoed fields, then checks the plan against the input. It
    /// returns the plan together with the owner string of the session that was current after any
    /// refresh.
    /// </summary>
    internal static (LpswPlan Plan, string Owner) Calculate(LpswInput input, CancellationToken token)
    {
        lock (Gate)
        {
        var authorization = Access(token);
        var inputJson = Json().Serialize(input);
        var request = new CloudComputeRequest
        {
            ProtocolVersion = 1, Module = "compute", Action = "lpsw", SchemaVersion = 1,
            AlgorithmVersion = "planar-v1", RequestId = Guid.NewGuid().ToString("N"),
            BatchId = Guid.NewGuid().ToString("N"), InputJson = inputJson, InputDigest = Digest(inputJson)
        };
        request.DeviceProof = Proof();
        // The signed message includes the bearer string, binding the proof to this token.
        request.DeviceProof.Signature = Sign(CloudDeviceProofMessages.Compute(request, authorization));
        var response = Send<CloudComputeResponse>(Json().Serialize(request), authorization, token);
        if (!response.Ok) throw new InvalidOperationException(response.Error?.Message ?? "模型计算未完成，请重试。");
        if (response.Status != "Success" || response.RequestId != request.RequestId || response.BatchId != request.BatchId ||
            response.InputDigest != request.InputDigest || response.Action != request.Action ||
            response.AlgorithmVersion != request.AlgorithmVersion || response.SchemaVersion != request.SchemaVersion ||
            string.IsNullOrEmpty(response.ResultJson))
            throw new InvalidOperationException("模型计算回执不匹配，本次未写入。");
        var plan = Json().Deserialize<LpswPlan>(response.ResultJson!);
        // The plan must be version 1 and match the input's Stage, Mode and Tolerance exactly.
        if (plan?.Version != 1 || plan.Stage != input.Stage || plan.Mode != input.Mode || plan.Tolerance != input.Tolerance)
            throw new InvalidOperationException("模型计算方案不匹配，本次未写入。");
        if (input.Mode == "variable" && plan.VariableWorkflowVersion != input.VariableWorkflowVersion)
            throw new InvalidOperationException("当前计算版本不支持本次变量面设置，请更新配套程序。");
        // Variable workflow version 2 or higher must return a profile.
        if (input.Mode == "variable" && input.VariableWorkflowVersion >= 2 && plan.VariableProfile == null)
            throw new InvalidOperationException("圆弧变量面回执缺少剖面，请更新配套程序。");
        // Checked only when a transition workflow version above 0 was requested.
        if (input.Mode == "transition" && input.TransitionWorkflowVersion > 0 &&
            plan.Transition?.WorkflowVersion != input.TransitionWorkflowVersion)
            throw new InvalidOperationException("当前计算版本不支持剖面高度渐变，请更新配套程序。");
        return (plan, Owner(Load()));
        }
    }
    /// <summary>
    /// Request bodies are capped at 524,288 UTF-8 bytes. One 60-second limit covers both the send
    /// and the read. An HTTP error status becomes an AccountException parsed from the body, and a
    /// null body deserialization throws.
    /// </summary>
    private static T Send<T>(string body, string? authorization, CancellationToken token)
    {
        if (Encoding.UTF8.GetByteCount(body) > 512 * 1024) throw new InvalidOperationException("本次曲线数据过多，请拆分后再生成。");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        using var message = new HttpRequestMessage(HttpMethod.Post, Endpoint);
        linked.CancelAfter(TimeSpan.FromSeconds(60));
        message.Content = new StringContent(body, new UTF8Encoding(false, true), "application/json");
        if (authorization is not null) message.Headers.TryAddWithoutValidation("Authorization", authorization);
        try
        {
            using var response = Http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token).GetAwaiter().GetResult();
            using var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
            using var output = new MemoryStream();
            var buffer = new byte[8192]; int count;
            while ((count = stream.ReadAsync(buffer, 0, buffer.Length, linked.Token).GetAwaiter().GetResult()) > 0)
            {
                // The response is capped at 4,194,304 bytes; for example, 4,190,000 bytes read
                // plus an 8,192-byte chunk throws.
                if (output.Length + count > 4 << 20) throw new InvalidOperationException("服务响应过大，本次未写入。");
                output.Write(buffer, 0, count);
            }
            // The strict decoder throws on invalid UTF-8 instead of substituting characters.
            var text = new UTF8Encoding(false, true).GetString(output.ToArray());
            if (!response.IsSuccessStatusCode) throw new AccountException(Json().Deserialize<CloudAuthResponse>(text)?.Error);
            return Json().Deserialize<T>(text) ?? throw new InvalidOperationException("服务响应无效。");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { throw new InvalidOperationException("验证或计算超时，请稍后重试。"); }
        catch (HttpRequestException) { throw new InvalidOperationException("无法连接服务，请检查网络后重试。"); }
    }
    /// <summary>
    /// Carries the server error code that the login and logout catch filters test, and falls back
    /// to a generic message when there is no error.
    /// </summary>
    private sealed class AccountException(CloudError? error)
        : InvalidOperationException(error?.Message ?? "验证未完成，请重试。")
    {
        internal readonly string? Code = error?.Code;
    }
    /// <summary>
    /// The record stored in member-v1.dat. It holds the device key pair and the member login state,
    /// and Logout clears only the member part.
    /// </summary>
    [Obfuscation(Feature = "-rename", Exclude = false, ApplyToMembers = true)]
    internal sealed class Session
    {
        public string? DeviceId { get; set; }
        public string? DevicePrivateKey { get; set; }
        public string? DevicePublicKey { get; set; }
        public string? Account { get; set; }
        public string? MemberId { get; set; }
        public string? RefreshToken { get; set; }
        /// <summary>
        /// 0 means not bound; Accept requires a value above 0.
        /// </summary>
        public long BindingGeneration { get; set; }
        public string? MemberExpiresAtUtc { get; set; }
        public string? MemberActivationState { get; set; }
    }

    /// <summary>
    /// Read-only snapshot for the account dialog.
    /// </summary>
    internal sealed class AccountView
    {
        internal bool HasMember;
        internal string? Account;
        internal string? ActivationState;
        internal string? ExpiresAtUtc;
    }
}
