/*
 * Fixed limits for one gzip-compressed binary payload: an encoding tag, a magic number, a format
 * version, and caps on the payload's character length, its expanded byte size, and its pool,
 * candidate and point counts.
 */
namespace CadCore.Contracts
{
    /// <summary>
    /// 半生形匹生成结果在单次 AutoCAD 请求中的资源边界。
    /// DTO/JSON 字段名必须保持稳定；封包编码独立版本化，不能附加新 XData。
    /// </summary>
    public static class BzbrWireLimits
    {
        public const string Encoding = "bzbr-binary-gzip-v1";
        public const int Magic = 1113211474; //ASCII "RBZB"，小端序。
        public const int Version = 1;
        public const int MaxPayloadCharacters = 480000;
        /// <summary>
        /// 16 * 1024 * 1024 evaluates to 16,777,216 bytes at compile time.
        /// </summary>
        public const int MaxExpandedBytes = 16 * 1024 * 1024;
        public const int MaxPools = 4096;
        public const int MaxCandidatesPerPool = 2048;
        public const int MaxCandidates = 32768;
        public const int MaxPoints = 1000000;
    }
}
