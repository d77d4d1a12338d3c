/*
 * Accepts an update address only when it is a short absolute HTTP or HTTPS URI with a host, no
 * user info, and no control or backslash characters.
 */
using System;
using System.Linq;

namespace CadCore.Contracts
{
    /// <summary>
    /// Plugin 预更新地址校验。
    /// </summary>
    public static class PluginUpdateUrlPolicy
    {
        /// <summary>
        /// 权限边界：仅接收 HTTP/HTTPS，禁止内嵌账号和空主机。
        /// </summary>
        public static bool IsValid(string value)
        {
            // Null, blank or longer-than-2048 strings fail before any URI parsing.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 2048) return false;
            // Backslashes are refused outright, before Uri gets a chance to treat them as path
            // separators in http URIs.
            if (value.Any(c => char.IsControl(c) || c == '\\')) return false;
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                && uri.Host.Length > 0 && uri.UserInfo.Length == 0;
        }
    }
}
