/*
 * Holds the data contracts shared across the program. Two immutable settings types validate their
 * values, write themselves to compact XML with ToXml, and rebuild themselves from XML with
 * ParseXml. ParseXml checks size, XML shape and value ranges before it calls the validating
 * constructor. The remaining classes are plain property bags for cloud admin, auth and compute
 * messages, with no behaviour of their own. The one exception is a SHA-256 helper that computes a
 * digest over a configuration owner and its JSON.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Linq;

namespace CadCore.Contracts
{
    /// <summary>
    /// Immutable once built: every setter is private and every constructor funnels into the
    /// five-argument one, so each instance has passed the gap, decimal-place and order-mode checks.
    /// ToXml always writes the version 3 layout, while ParseXml also reads the older versions 1 and
    /// 2.
    /// </summary>
    public sealed class AreaStatisticsSettingsValues
    {
        public const string Key = "cfg_area_statistics";
        public const string FileName = "area_statistics.xml";
        public const double DefaultGroupGap = 500;
        public const int DefaultDecimalPlaces = 4;
        /// <summary>
        /// Upper bound for ValidDecimalPlaces, so the accepted range is 0 to 6 inclusive.
        /// ParseXml's error message states the same range.
        /// </summary>
        public const int MaxDecimalPlaces = 6;
        public static AreaStatisticsSettingsValues Defaults
        {
            // Builds a fresh instance on every access: Excel output on, batch off, gap 500, and
            // leftToRight false, which maps to RowFirst with the default 4 decimal places.
            get { return new AreaStatisticsSettingsValues(true, false, DefaultGroupGap, false); }
        }
        public bool ExcelOutput { get; private set; }
        public bool BatchEnabled { get; private set; }
        public double GroupGap { get; private set; }
        public AreaStatisticsOrderMode OrderMode { get; private set; }
        /// <summary>
        /// True only for ColumnFirst, so RowFirst and CustomPath both read as false. ToXml
        /// therefore tests for CustomPath before it consults this property.
        /// </summary>
        public bool LeftToRight { get { return OrderMode == AreaStatisticsOrderMode.ColumnFirst; } }
        public int DecimalPlaces { get; private set; }
        /// <summary>
        /// Convenience overload that fills in DefaultDecimalPlaces, so callers using it always get
        /// 4 places.
        /// </summary>
        public AreaStatisticsSettingsValues(bool excelOutput, bool batchEnabled, double groupGap, bool leftToRight)
            : this(excelOutput, batchEnabled, groupGap, leftToRight, DefaultDecimalPlaces) { }
        /// <summary>
        /// Maps the boolean to ColumnFirst or RowFirst. CustomPath cannot be reached through this
        /// overload and needs the enum constructor.
        /// </summary>
        public AreaStatisticsSettingsValues(bool excelOutput, bool batchEnabled, double groupGap,
            bool leftToRight, int decimalPlaces)
            : this(excelOutput, batchEnabled, groupGap,
                leftToRight ? AreaStatisticsOrderMode.ColumnFirst : AreaStatisticsOrderMode.RowFirst, decimalPlaces) { }
        /// <summary>
        /// Checks run in order gap, decimal places, order mode, and the first failure throws
        /// ArgumentOutOfRangeException naming that parameter. Enum.IsDefined also rejects integers
        /// cast to the enum that match no named member.
        /// </summary>
        public AreaStatisticsSettingsValues(bool excelOutput, bool batchEnabled, double groupGap, AreaStatisticsOrderMode orderMode, int decimalPlaces)
        {
            if (!ValidGroupGap(groupGap)) throw new ArgumentOutOfRangeException("groupGap");
            if (!ValidDecimalPlaces(decimalPlaces)) throw new ArgumentOutOfRangeException("decimalPlaces");
            if (!Enum.IsDefined(typeof(AreaStatisticsOrderMode), orderMode)) throw new ArgumentOutOfRangeException("orderMode");
            ExcelOutput = excelOutput; BatchEnabled = batchEnabled; GroupGap = groupGap; OrderMode = orderMode; DecimalPlaces = decimalPlaces;
        }

        /// <summary>
        /// Strictly positive and finite: 0, negatives, NaN and both infinities all return false. A
        /// gap of 0.001 passes, and so does double.MaxValue.
        /// </summary>
        public static bool ValidGroupGap(double value) { return value > 0 && !double.IsInfinity(value) && !double.IsNaN(value); }
        public static bool ValidDecimalPlaces(int value) { return value >= 0 && value <= MaxDecimalPlaces; }
        /// <summary>
        /// Produces one unindented line at version 3 with all five elements. The gap uses the
        /// round-trip "R" format under the invariant culture, so ParseXml reads back the same
        /// double whatever the machine's culture. For example, the defaults give output excel,
        /// batchEnabled false, groupGap 500, order rowFirst and decimalPlaces 4.
        /// </summary>
        public string ToXml()
        {
            return new XElement("areaStatistics",
                new XAttribute("version", "3"),
                new XElement("output", ExcelOutput ? "excel" : "cad"),
                new XElement("batchEnabled", BatchEnabled ? "true" : "false"),
                new XElement("groupGap", GroupGap.ToString("R", System.Globalization.CultureInfo.InvariantCulture)),
                new XElement("order", OrderMode == AreaStatisticsOrderMode.CustomPath
                    ? "customPath" : LeftToRight ? "columnFirst" : "rowFirst"),
                new XElement("decimalPlaces", DecimalPlaces.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToString(SaveOptions.DisableFormatting);
        }
        /// <summary>
        /// Accepts at most 4096 characters, checked before parsing and again by the reader limit.
        /// DTDs are prohibited, no resolver is set and entity expansion is capped at zero, so the
        /// document is parsed as plain elements only. Every rejection is an InvalidDataException.
        /// </summary>
        public static AreaStatisticsSettingsValues ParseXml(string text)
        {
            if (text == null || text.Length > 4096) throw new InvalidDataException("面积统计设置过大或为空。");
            using (var sr = new StringReader(text))
            using (var reader = XmlReader.Create(sr, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 4096,
                MaxCharactersFromEntities = 0
            }))
            {
            // The version is read with a null-conditional before the root null check below, so a
            // missing root still reaches that check instead of throwing NullReferenceException
            // here.
            var root = XDocument.Load(reader).Root;
            var version = (string)root?.Attribute("version");
            // Version 1 files have four children; versions 2 and 3 add decimalPlaces. An unknown
            // version takes the five-name branch but is rejected by the version test below.
            var names = version == "1"
                ? new[] { "output", "batchEnabled", "groupGap", "order" }
                : new[] { "output", "batchEnabled", "groupGap", "order", "decimalPlaces" };
            double gap;
            // Shape is exact. The root carries only its version attribute, it has exactly the
            // expected number of children, each expected name appears once, and no child has
            // attributes or children. Together these rule out missing, duplicated or unknown
            // elements. The gap is parsed with Float style under the invariant culture, so "5e2"
            // is accepted and "1,000" is not.
            if (root == null || root.Name != "areaStatistics"
                || (version != "1" && version != "2" && version != "3")
                || root.Attributes().Count() != 1
                || root.Elements().Count() != names.Length
                || names.Any(name => root.Elements(name).Count() != 1)
                || root.Elements().Any(e => e.HasAttributes || e.HasElements)
                || !double.TryParse(root.Element("groupGap").Value,
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out gap)
                || !ValidGroupGap(gap))
                throw new InvalidDataException("面积统计设置格式无效。");
            var output = root.Element("output").Value;
            var batch = root.Element("batchEnabled").Value;
            var order = root.Element("order").Value;
            // The order vocabulary depends on the version. Version 3 uses rowFirst, columnFirst
            // and customPath; versions 1 and 2 use leftToRight and topToBottom. A version 2 file
            // containing rowFirst is rejected.
            if ((output != "excel" && output != "cad") || (batch != "true" && batch != "false")
                || (version == "3" ? order != "rowFirst" && order != "columnFirst" && order != "customPath"
                    : order != "leftToRight" && order != "topToBottom"))
                throw new InvalidDataException("面积统计设置选项无效。");
            // Version 1 files have no decimalPlaces element, so they keep the default of 4.
            var decimalPlaces = DefaultDecimalPlaces;
            // NumberStyles.None allows digits only, with no sign, whitespace or decimal point.
            // "04" parses to 4, while " 4", "+4" and "4.0" fail, as does "7" on the range check.
            if (version != "1" && (!int.TryParse(root.Element("decimalPlaces").Value,
                    System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out decimalPlaces)
                || !ValidDecimalPlaces(decimalPlaces)))
                throw new InvalidDataException("小数位数须为 0～6 的整数。");
            // Legacy leftToRight maps to ColumnFirst and topToBottom falls through to RowFirst.
            // For example, a version 1 file with topToBottom loads as RowFirst with 4 decimal
            // places.
            var orderMode = order == "customPath" ? AreaStatisticsOrderMode.CustomPath
                : order == "columnFirst" || order == "leftToRight" ? AreaStatisticsOrderMode.ColumnFirst
                : AreaStatisticsOrderMode.RowFirst;
            // The constructor repeats the gap and decimal-place checks already passed above, and
            // orderMode is always one of the three named members here.
            return new AreaStatisticsSettingsValues(output == "excel", batch == "true", gap, orderMode, decimalPlaces);
            }
        }
    }

    /// <summary>
    /// Plain carriers with no validation; any member may be null.
    /// </summary>
    public sealed class BzbrSolveInput { public string Encoding { get; set; } public string Payload { get; set; } }
    public sealed class BzbrSolveResult { public int[] CandidateIndices { get; set; } }

    /// <summary>
    /// Immutable set of three multipliers. They are checked in the constructor, and ParseXml checks
    /// them again so it can report bad files as InvalidDataException.
    /// </summary>
    public sealed class BzbrSettingsValues
    {
        public const string Key = "cfg_dimension_avoidance";
        public const string FileName = "dimension_avoidance.xml";
        /// <summary>
        /// Together with MaximumMultiplier this bounds the movement range to 0.1–10. The safety gap
        /// and extra movement may go as low as 0 but share the same upper bound of 10.
        /// </summary>
        public const double MinimumMovementRange = 0.1;
        public const double MaximumMultiplier = 10;
        /// <summary>
        /// Builds a fresh instance per access, with movement and safety gap at 1 and extra movement
        /// at 0 through the two-argument constructor.
        /// </summary>
        public static BzbrSettingsValues Defaults
        { get { return new BzbrSettingsValues(1, 1); } }
        public double MovementRangeMultiplier { get; private set; }
        public double SafetyGapMultiplier { get; private set; }
        public double ExtraMovementMultiplier { get; private set; }
        /// <summary>
        /// Two-argument form; extra movement is fixed at 0.
        /// </summary>
        public BzbrSettingsValues(double movementRangeMultiplier, double safetyGapMultiplier)
            : this(movementRangeMultiplier, safetyGapMultiplier, 0)
        { }
        public BzbrSettingsValues(double movementRangeMultiplier, double safetyGapMultiplier,
            double extraMovementMultiplier)
        {
            // One combined check: whichever multiplier fails, the exception names
            // movementRangeMultiplier.
            if (!ValidMovementRange(movementRangeMultiplier) || !ValidSafetyGap(safetyGapMultiplier)
                || !ValidExtraMovement(extraMovementMultiplier))
                throw new ArgumentOutOfRangeException("movementRangeMultiplier", "标注避让倍率无效。");
            MovementRangeMultiplier = movementRangeMultiplier; SafetyGapMultiplier = safetyGapMultiplier;
            ExtraMovementMultiplier = extraMovementMultiplier;
        }
        public static bool ValidMovementRange(double value)
        { return Finite(value) && value >= MinimumMovementRange && value <= MaximumMultiplier; }
        public static bool ValidSafetyGap(double value)
        { return Finite(value) && value >= 0 && value <= MaximumMultiplier; }
        public static bool ValidExtraMovement(double value)
        { return Finite(value) && value >= 0 && value <= MaximumMultiplier; }
        /// <summary>
        /// Shared by the three range checks, because comparisons alone would let infinities through
        /// the ranges and NaN must fail explicitly.
        /// </summary>
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Always writes version 1 with all three elements, including extraMovementMultiplier when
        /// it is 0, as compact invariant-culture round-trip text.
        /// </summary>
        public string ToXml()
        {
            return new XElement("dimensionAvoidance", new XAttribute("version", "1"),
                new XElement("movementRangeMultiplier", MovementRangeMultiplier.ToString("R",
                    System.Globalization.CultureInfo.InvariantCulture)),
                new XElement("safetyGapMultiplier", SafetyGapMultiplier.ToString("R",
                    System.Globalization.CultureInfo.InvariantCulture)),
                new XElement("extraMovementMultiplier", ExtraMovementMultiplier.ToString("R",
                    System.Globalization.CultureInfo.InvariantCulture))).ToString(SaveOptions.DisableFormatting);
        }
        /// <summary>
        /// Same hardened reader setup as the area statistics parser, but with a 65536-character
        /// cap.
        /// </summary>
        public static BzbrSettingsValues ParseXml(string text)
        {
            if (text == null || text.Length > 65536) throw new InvalidDataException("标注避让设置过大或为空。");
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null, MaxCharactersInDocument = 65536, MaxCharactersFromEntities = 0 };
            using (var sr = new StringReader(text)) using (var reader = XmlReader.Create(sr, settings))
            {
                var root = XDocument.Load(reader).Root;
                // extraMovementMultiplier is optional. The child count must be 2 plus the number
                // of extra elements, with at most one extra and exactly one of each required
                // element. Three children (movement, gap, extra) pass because 3 equals 2 + 1. A
                // stray unknown fourth child fails because 4 does not equal 3. The root may carry
                // only its version attribute.
                if (root == null || root.Name != "dimensionAvoidance" || (string)root.Attribute("version") != "1"
                    || root.Attributes().Count() != 1 || root.Elements().Count() != 2
                    + root.Elements("extraMovementMultiplier").Count()
                    || root.Elements("extraMovementMultiplier").Count() > 1
                    || root.Elements("movementRangeMultiplier").Count() != 1
                    || root.Elements("safetyGapMultiplier").Count() != 1)
                    throw new InvalidDataException("标注避让设置格式无效。");
                var movement = Read(root.Element("movementRangeMultiplier"));
                var gap = Read(root.Element("safetyGapMultiplier"));
                var extraElement = root.Element("extraMovementMultiplier");
                // A file without the extra element loads with extra movement 0, matching the
                // two-argument constructor.
                var extra = extraElement == null ? 0 : Read(extraElement);
                // The range checks run here so that out-of-range or non-finite values surface as
                // InvalidDataException rather than the constructor's ArgumentOutOfRangeException.
                if (!ValidMovementRange(movement) || !ValidSafetyGap(gap) || !ValidExtraMovement(extra))
                    throw new InvalidDataException("标注避让倍率无效。");
                return new BzbrSettingsValues(movement, gap, extra);
            }
        }
        /// <summary>
        /// Accepts only leaf elements with no attributes, parsed as Float under the invariant
        /// culture. Range and finiteness are left to the caller.
        /// </summary>
        private static double Read(XElement element)
        {
            double value;
            if (element.HasElements || element.HasAttributes || !double.TryParse(element.Value,
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                throw new InvalidDataException("标注避让倍率格式无效。");
            return value;
        }
    }

    /// <summary>
    /// Carrier for admin calls, defaulting to protocol version 1, module "auth" and a page size of
    /// 100. The nullable members can stay null, whereas plain int or bool members default to 0 or
    /// false.
    /// </summary>
    public sealed class CloudAdminRequest
    {
        public int ProtocolVersion { get; set; } = 1;
        public string Module { get; set; } = "auth";
        public string Action { get; set; }
        public string RequestId { get; set; }
        public int Count { get; set; }
        public string ActivationCode { get; set; }
        public string ActivationId { get; set; }
        public string[] ActivationIds { get; set; }
        public string[] Scopes { get; set; }
        public string Note { get; set; }
        public bool? Enabled { get; set; }
        public long? Revision { get; set; }
        public int Limit { get; set; } = 100;
        public int Offset { get; set; }
        public string Search { get; set; }
        public string DeviceId { get; set; }
        public string DeviceRecordId { get; set; }
        public long? MemberBindingGeneration { get; set; }
        public string DevicePublicKey { get; set; }
        public string ExpectedDeviceKeyFingerprint { get; set; }
        public string IpAddress { get; set; }
        public bool? Blocked { get; set; }
        public string MemberId { get; set; }
        public string Password { get; set; }
        public long? ExpiresAt { get; set; }
        public string DataOwnerId { get; set; }
        public string DataOwnerType { get; set; }
        public long? ExpectedDataRevision { get; set; }
        public long? RestoreDataRevision { get; set; }
    }
    /// <summary>
    /// The collection properties start as empty arrays when the object is constructed, though a
    /// caller or deserializer can still assign null.
    /// </summary>
    public sealed class CloudAdminResponse
    {
        public bool Ok { get; set; }
        public string Action { get; set; }
        public CloudLicenseItem[] Items { get; set; } = new CloudLicenseItem[0];
        public CloudDeviceItem[] Devices { get; set; } = new CloudDeviceItem[0];
        public string DeviceId { get; set; }
        public string DeletedDeviceId { get; set; }
        public string DeviceKeyFingerprint { get; set; }
        public int Total { get; set; }
        public int ActiveSeconds { get; set; }
        public CloudDeviceSummary DeviceSummary { get; set; }
        public CloudIpBlockItem[] IpBlocks { get; set; } = new CloudIpBlockItem[0];
        public CloudMemberItem[] Members { get; set; } = new CloudMemberItem[0];
        public CloudDataHistoryItem[] DataHistory { get; set; } = new CloudDataHistoryItem[0];
        public CloudSecurityEvent[] SecurityEvents { get; set; } = new CloudSecurityEvent[0];
        public string DataOwnerId { get; set; }
        public string DataOwnerType { get; set; }
        public long CurrentDataRevision { get; set; }
        public int SecurityRetentionDays { get; set; }
        public int SecurityRecordLimit { get; set; }
        public CloudError Error { get; set; }
    }
    /// <summary>
    /// Timestamps across these items are held as strings, and no parsing or format is enforced
    /// here.
    /// </summary>
    public sealed class CloudDataHistoryItem
    {
        public long Revision { get; set; }
        public string UpdatedAtUtc { get; set; }
        public int Bytes { get; set; }
    }
    public sealed class CloudLicenseItem
    {
        public string ActivationCode { get; set; }
        public string ActivationId { get; set; }
        public bool ActivationBound { get; set; }
        public string MemberId { get; set; }
        public long MemberBindingGeneration { get; set; }
        public string MemberAccountName { get; set; }
        public string MemberAccountHint { get; set; }
        public string[] Scopes { get; set; }
        public bool Enabled { get; set; }
        public string Note { get; set; }
        public long Revision { get; set; }
        public string Source { get; set; }
        public string DeviceId { get; set; }
        public string LastSeenUtc { get; set; }
        public string CreatedAtUtc { get; set; }
        public bool Online { get; set; }
    }
    public sealed class CloudDeviceSummary
    {
        public int TotalDevices { get; set; }
        public int RecentDevices { get; set; }
        public int OpenDevices { get; set; }
        public int RecentOpenDevices { get; set; }
    }
    public sealed class CloudDeviceItem
    {
        public string RecordId { get; set; }
        public bool DeletionPending { get; set; }
        public string DeviceId { get; set; }
        public string MemberId { get; set; }
        public string MemberAccountName { get; set; }
        public string MemberAccountHint { get; set; }
        public long MemberBindingGeneration { get; set; }
        public bool Blocked { get; set; }
        public long Revision { get; set; }
        public string BlockedAtUtc { get; set; }
        public string ClientVersion { get; set; }
        public string AccessMode { get; set; }
        public string FirstSeenUtc { get; set; }
        public string LastSeenUtc { get; set; }
        public string LastIp { get; set; }
        public bool LastIpBlocked { get; set; }
        public long LastIpRevision { get; set; }
        public bool Recent { get; set; }
        public string Note { get; set; }
    }
    public sealed class CloudIpBlockItem
    {
        public string IpAddress { get; set; }
        public bool Blocked { get; set; }
        public long Revision { get; set; }
        public string BlockedAtUtc { get; set; }
    }
    public sealed class CloudMemberItem
    {
        public string MemberId { get; set; }
        public string AccountName { get; set; }
        public string AccountHint { get; set; }
        public string DeviceId { get; set; }
        public string ExpiresAtUtc { get; set; }
        public long BindingGeneration { get; set; }
        public bool Blocked { get; set; }
        public string Status { get; set; }
        public long DataRevision { get; set; }
        public string LastSeenUtc { get; set; }
        public string LastIp { get; set; }
        public bool ActivationBound { get; set; }
    }

    /// <summary>
    /// Same defaults as the admin request: protocol version 1 and module "auth".
    /// </summary>
    public sealed class CloudAuthRequest
    {
        public int ProtocolVersion { get; set; } = 1;
        public string Module { get; set; } = "auth";
        public string Action { get; set; }
        public string ActivationCode { get; set; }
        public string Account { get; set; }
        public string Password { get; set; }
        public string RefreshToken { get; set; }
        public string DeviceId { get; set; }
        public long BindingGeneration { get; set; }
        public string ClientVersion { get; set; }
        public string IntegrityPolicy { get; set; }
        public string PluginSha256 { get; set; }
        public string ContractsSha256 { get; set; }
        public string[] Scopes { get; set; }
        public string RequestId { get; set; }
        public long ExpectedRevision { get; set; }
        public string ResourceId { get; set; }
        public string DevicePublicKey { get; set; }
        public CloudDataEnvelope DataEnvelope { get; set; }
        public CloudDeviceProof DeviceProof { get; set; }
        public CloudSecurityReport SecurityReport { get; set; }
    }
    /// <summary>
    /// Version defaults to 1; all other members are unset until assigned, and nothing here checks
    /// them.
    /// </summary>
    public sealed class CloudDataEnvelope
    {
        public int Version { get; set; } = 1;
        public string MemberId { get; set; }
        public string DeviceId { get; set; }
        public long Revision { get; set; }
        public string RequestId { get; set; }
        public long IssuedAt { get; set; }
        public long ExpiresAt { get; set; }
        public string KeyVersion { get; set; }
        public string WrappedKey { get; set; }
        public string Nonce { get; set; }
        public string Ciphertext { get; set; }
        public string Tag { get; set; }
    }
    public sealed class CloudAuthResponse
    {
        public bool Ok { get; set; }
        public string MemberSessionState { get; set; }
        public string BindingPolicy { get; set; }
        public string AuthorizationMode { get; set; }
        public string MembershipMode { get; set; }
        public string MinimumClientVersion { get; set; }
        public string IntegrityPolicy { get; set; }
        public string ClientVersion { get; set; }
        public string PluginSha256 { get; set; }
        public string ContractsSha256 { get; set; }
        public string Action { get; set; }
        public string TokenType { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public int ExpiresIn { get; set; }
        public int RefreshExpiresIn { get; set; }
        public string DeviceId { get; set; }
        public string MemberId { get; set; }
        public long BindingGeneration { get; set; }
        public string MemberExpiresAtUtc { get; set; }
        public string MemberActivationState { get; set; }
        public bool MemberActivationRequired { get; set; }
        public int MaxAccountsPerDevice { get; set; }
        public long DataRevision { get; set; }
        public string DataServerPublicKey { get; set; }
        public string DataKeyVersion { get; set; }
        public CloudDataEnvelope DataEnvelope { get; set; }
        public long LatestDataRevision { get; set; }
        public string ServerTimeUtc { get; set; }
        public string[] Scopes { get; set; }
        public CloudError Error { get; set; }
    }

    /// <summary>
    /// Unlike the auth and admin requests, this sets no defaults, so ProtocolVersion is 0 and
    /// Module is null unless assigned.
    /// </summary>
    public sealed class CloudComputeRequest
    {
        public int ProtocolVersion { get; set; }
        public string Module { get; set; }
        public string Action { get; set; }
        public int SchemaVersion { get; set; }
        public string AlgorithmVersion { get; set; }
        public string RequestId { get; set; }
        public string BatchId { get; set; }
        public string InputDigest { get; set; }
        public string InputJson { get; set; }
        public CloudDeviceProof DeviceProof { get; set; }
        public CloudConfigurationSnapshot Configuration { get; set; }
    }
    public sealed class CloudComputeResponse
    {
        public bool Ok { get; set; }
        public string Status { get; set; }
        public int SchemaVersion { get; set; }
        public string AlgorithmVersion { get; set; }
        public string Action { get; set; }
        public string RequestId { get; set; }
        public string BatchId { get; set; }
        public string InputDigest { get; set; }
        public string ResultJson { get; set; }
        public CloudError Error { get; set; }
        public string ConfigurationDigest { get; set; }
    }
    public sealed class CloudConfigurationSnapshot
    {
        public string Owner { get; set; }
        public string Json { get; set; }
        public string Digest { get; set; }
        /// <summary>
        /// Hashes the owner and the JSON joined by a single newline, treating null as empty, so a
        /// null owner and an empty owner give the same digest. The encoder writes no BOM and throws
        /// on invalid input such as a lone surrogate. The result is 64 lowercase hex characters:
        /// for owner "a" and json "{}", the hashed bytes are the UTF-8 form of "a\n{}".
        /// </summary>
        public static string ComputeDigest(string owner, string json)
        {
            using (var hasher = SHA256.Create())
            {
                var bytes = new UTF8Encoding(false, true).GetBytes(
                    (owner ?? string.Empty) + "\n" + (json ?? string.Empty));
                return BitConverter.ToString(hasher.ComputeHash(bytes))
                    .Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
    /// <summary>
    /// Single flag with no further detail.
    /// </summary>
    public sealed class CloudConfigurationValidation { public bool Valid { get; set; } }

    /// <summary>
    /// Simple coordinate carrier; all values default to 0 and nothing validates them.
    /// </summary>
    public sealed class ComputePoint { public double X { get; set; } public double Y { get; set; } public double Z { get; set; } }
    public sealed class ComputeCircle { public ComputePoint Center { get; set; } public double Radius { get; set; } }
    public sealed class ComputeDimension { public ComputePoint A { get; set; } public ComputePoint B { get; set; } public ComputePoint LinePoint { get; set; } public double Value { get; set; } }
    /// <summary>
    /// Input carrier with no validation or defaults. Arrays and points may be null until assigned.
    /// </summary>
    public sealed class MjkInput
    {
        public string Mode { get; set; }
        public double RefLength { get; set; }
        public ComputePoint RefDirection { get; set; }
        public double[] Distances { get; set; }
        public int RefCount { get; set; }
        public double RefStart { get; set; }
        public double RefEnd { get; set; }
        public double RefSpacing { get; set; }
        public ComputePoint Start { get; set; }
        public ComputePoint End { get; set; }
        public ComputePoint DirectionPick { get; set; }
        public double StartDistance { get; set; }
        public double EndDistance { get; set; }
        public double MaxGap { get; set; }
        public double Diameter { get; set; }
        public double BoxWidth { get; set; }
        public int HolesPerBox { get; set; }
        public double EdgeOffset { get; set; }
    }
    /// <summary>
    /// Result carrier; its arrays start as null, unlike the admin response's empty arrays.
    /// </summary>
    public sealed class MjkResult
    {
        public ComputeCircle[] Holes { get; set; }
        public ComputeDimension[] Dimensions { get; set; }
        public int RowCount { get; set; }
        public int ProfileCount { get; set; }
        public int HolesPerBox { get; set; }
        public double ActualGap { get; set; }
        public bool Reversed { get; set; }
        public bool ShortProjection { get; set; }
        public bool SingleHoleFallback { get; set; }
    }

    /// <summary>
    /// Version defaults to 1; IssuedAt is a long whose unit is not fixed here.
    /// </summary>
    public sealed class CloudDeviceProof
    {
        public int Version { get; set; } = 1;
        public string DeviceId { get; set; }
        public string PublicKey { get; set; }
        public long IssuedAt { get; set; }
        public string Nonce { get; set; }
        public string Signature { get; set; }
    }
}
