/*
 * Checks the shared contract types with literal inputs, asserting either the value returned or the
 * exact exception thrown. Settings text is validated per key. Catalog entries are found by key or
 * file name and checked for root, size, nesting and typed content, and local file references are
 * dropped before upload. Typed settings values round-trip through XML and refuse out-of-range
 * values. Resource ids and chunks are strict. The byte messages for cloud requests follow a fixed
 * length-prefixed layout. The tests call only static members and keep no state of their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CadCore.Contracts;
using Xunit;

namespace PathSection.Tests
{
    /// <summary>
    /// Validate takes a settings key and its raw text, returns normally when it accepts the text
    /// and throws InvalidDataException when it refuses it.
    /// </summary>
    public class CommandSettingsXmlTests
    {
        [Fact]
        public void AcceptsValidDocumentsAndIgnoresUnknownKeys()
        {
            // The key picks the format: XML for export size, key=value lines with # comments for
            // waist hole, and pipe-separated fields for cutting stock. The last call shows that an
            // unknown key is accepted even when its text is not XML.
            CommandSettingsXml.Validate("cfg_export_size", "<exportSize decimalPlaces=\"3\"/>");
            CommandSettingsXml.Validate("cfg_waist_hole", "HoleLength=20\nHoleWidth=8\n# comment");
            CommandSettingsXml.Validate("cfg_linear_cutting_stock", "bar|6000|3");
            CommandSettingsXml.Validate("not_a_key", "<<< anything");
        }

        /// <summary>
        /// Every row must be refused. The rows cover shape faults, such as an extra attribute or a
        /// repeated HoleLength key, and value faults, such as decimalPlaces 7 where 3 passes above,
        /// or a zero middle field where the stock line passes with 6000.
        /// </summary>
        [Theory]
        [InlineData("cfg_export_size", "<exportSize decimalPlaces=\"7\"/>")]
        [InlineData("cfg_export_size", "<exportSize decimalPlaces=\"2\" extra=\"1\"/>")]
        [InlineData("cfg_waist_hole", "HoleWidth=15")]
        [InlineData("cfg_waist_hole", "HoleLength=20\nHoleLength=21")]
        [InlineData("cfg_linear_cutting_demand", "bar|0|3")]
        [InlineData("cfg_box_spacing", "RefCount=1")]
        [InlineData("cfg_production_stats", "total=0A1")]
        [InlineData("cfg_line_repair_tolerance", "<LineRepairTolerance version=\"1\"><LineFix>0</LineFix><WeldSnap>1</WeldSnap><WeldAlign>1</WeldAlign></LineRepairTolerance>")]
        [InlineData("cfg_command_sequences", "<commandSequences version=\"1\"><sequence name=\"A\" selectionMode=\"0\"><step>B</step></sequence><sequence name=\"B\" selectionMode=\"0\"><step>Line</step></sequence></commandSequences>")]
        [InlineData("cfg_profile_expand", "<profileExpand version=\"1\"><thickness>1</thickness><reverseSeam>0</reverseSeam><sideSlot>true</sideSlot><autoCornerHoles>false</autoCornerHoles><openAngleReliefThreshold>180</openAngleReliefThreshold></profileExpand>")]
        public void RefusesBadShapesAndValues(string key, string text)
        {
            // Assert.Throws requires exactly InvalidDataException, not a subclass, so a refusal
            // surfacing as another exception type fails these rows.
            Assert.Throws<InvalidDataException>(() => CommandSettingsXml.Validate(key, text));
        }

        [Fact]
        public void RefusesDocumentTypeDefinitions()
        {
            // ThrowsAny accepts any exception type, so this only requires that text declaring a
            // DTD with an internal entity is not accepted, whichever layer raises the error.
            Assert.ThrowsAny<Exception>(() => CommandSettingsXml.Validate("cfg_line_statistics",
                "<!DOCTYPE x [<!ENTITY e \"a\">]><lineStatistics><layer>&e;</layer></lineStatistics>"));
        }
    }

    public class CustomConfigurationCatalogTests
    {
        [Fact]
        public void FindsEntriesByKeyAndFileName()
        {
            // The upper-case file name still finds the flange entry, but the upper-case key finds
            // nothing, so key lookup here is case-sensitive. Every catalog key carries the cfg_
            // prefix.
            Assert.Equal("cfg_outer_flange", CustomConfigurationCatalog.FindByFileName("OUTER_FLANGE.XML").Key);
            Assert.Null(CustomConfigurationCatalog.FindByKey("CFG_OUTER_FLANGE"));
            Assert.All(CustomConfigurationCatalog.All, item => Assert.StartsWith("cfg_", item.Key));
        }

        [Fact]
        public void ValidatesRootSizeAndTypedContent()
        {
            // The catalog's Validate checks more than the settings validator: a wrong root element
            // and a zero maximumWidth are refused, and so is an unknown key, which
            // CommandSettingsXml.Validate accepts.
            CustomConfigurationCatalog.Validate("cfg_outer_flange", new OuterFlangeSettingsValues(12).ToXml());
            Assert.Throws<InvalidDataException>(() => CustomConfigurationCatalog.Validate("cfg_outer_flange", "<other version=\"1\"/>"));
            Assert.Throws<InvalidDataException>(() => CustomConfigurationCatalog.Validate("cfg_outer_flange", "<outerFlange version=\"1\"><maximumWidth>0</maximumWidth></outerFlange>"));
            Assert.Throws<InvalidDataException>(() => CustomConfigurationCatalog.Validate("cfg_unknown", "x"));
            // Each '#' is one byte in UTF-8 and only a comment line for the waist-hole format, so
            // this text is refused for size alone, one byte over MaxFileBytes.
            Assert.Throws<InvalidDataException>(() => CustomConfigurationCatalog.Validate("cfg_waist_hole", new string('#', CustomConfigurationCatalog.MaxFileBytes + 1)));
            // Eighteen nested a elements inside the settings root make nineteen levels of
            // elements, and the test expects that depth to be refused.
            var deep = string.Concat(Enumerable.Repeat("<a>", 18)) + string.Concat(Enumerable.Repeat("</a>", 18));
            Assert.Throws<InvalidDataException>(() => CustomConfigurationCatalog.Validate("cfg_mouse_gesture", "<settings>" + deep + "</settings>"));
        }

        [Fact]
        public void NormalizeForCloudDropsLocalFilesOnly()
        {
            // The background attribute holds a local file name and backgroundResource holds a
            // resource id. Normalizing removes the first and keeps the second, and key=value text
            // comes back unchanged.
            var resource = CustomResourceProtocol.Id("png", new byte[] { 1 });
            var text = "<panelAppearance version=\"1\" background=\"background-0123456789abcdef0123456789abcdef.png\" backgroundResource=\"" + resource + "\" blur=\"4\"/>";
            var normalized = CustomConfigurationCatalog.NormalizeForCloud("cfg_panel_appearance", text);
            Assert.DoesNotContain("background=", normalized);
            Assert.Contains(resource, normalized);
            Assert.Equal("HoleLength=20", CustomConfigurationCatalog.NormalizeForCloud("cfg_waist_hole", "HoleLength=20"));
            // References lists only the resource id, so a plain local file name never counts as a
            // reference.
            Assert.Equal(new[] { resource }, CustomResourceProtocol.References("cfg_panel_appearance", text));

            // In preset layers, a linetypeFile that is a plain file name is dropped, while one
            // holding a resource id survives normalization as the only reference.
            var linetype = CustomResourceProtocol.Id("lin", new byte[] { 1 });
            var layers = "<presetLayers><layer linetypeFile=\"dash.lin\"/><layer linetypeFile=\"" + linetype + "\"/></presetLayers>";
            normalized = CustomConfigurationCatalog.NormalizeForCloud("cfg_preset_layers", layers);
            Assert.DoesNotContain("dash.lin", normalized);
            Assert.Equal(new[] { linetype }, CustomResourceProtocol.References("cfg_preset_layers", normalized));
        }
    }

    public class SettingsValuesTests
    {
        [Fact]
        public void RoundTripThroughXml()
        {
            // Every flag is set to true and the symbol and gap are non-default, so a field that
            // ToXml or ParseXml loses would show up as a failed check.
            var tip = TipSettingsValues.ParseXml(new TipSettingsValues(true, '#', true, 12.5, true).ToXml());
            Assert.True(tip.BeforeSymbol && tip.BatchEnabled && tip.NumberWithoutQuantity);
            Assert.Equal('#', tip.Symbol);
            Assert.Equal(12.5, tip.GroupGap);
            // The sum 0.1 + 0.2 is not exactly 0.3 as a double, so exact equality shows that the
            // XML keeps the full round-trip value rather than a rounded one.
            Assert.Equal(0.1 + 0.2, OuterFlangeSettingsValues.ParseXml(new OuterFlangeSettingsValues(0.1 + 0.2).ToXml()).MaximumWidth);
            var line = new LineStatisticsExportSettingsValues(false, true, 250, AreaStatisticsOrderMode.ColumnFirst, false, 2, 1, " Layer ");
            var read = LineStatisticsExportSettingsValues.ParseXml(line.ToXml());
            // The layer name " Layer " comes back trimmed. FromLegacyLayerXml reads the older form
            // that holds only a layer element.
            Assert.Equal("Layer", read.LayerName);
            Assert.Equal(AreaStatisticsOrderMode.ColumnFirst, read.OrderMode);
            Assert.Equal(1, read.DecimalPlaces);
            Assert.Equal("L1", LineStatisticsExportSettingsValues.FromLegacyLayerXml("<lineStatistics><layer>L1</layer></lineStatistics>").LayerName);
        }

        [Fact]
        public void RefuseValuesOutsideTheirRules()
        {
            // The static checks give the ranges: '=' is not a valid symbol, a group gap of 0 is
            // invalid, and a width of 0.0009 is below the allowed minimum.
            Assert.False(TipSettingsValues.ValidSymbol('='));
            Assert.False(TipSettingsValues.ValidGroupGap(0));
            Assert.False(OuterFlangeSettingsValues.ValidWidth(0.0009));
            // Parsing refuses version 4, a duplicated symbol element and an extra attribute with
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => TipSettingsValues.ParseXml("<tipAccessoryNumbering version=\"4\"><mode>equals</mode><symbol>)</symbol></tipAccessoryNumbering>"));
            Assert.Throws<InvalidDataException>(() => TipSettingsValues.ParseXml("<tipAccessoryNumbering><mode>equals</mode><symbol>)</symbol><symbol>)</symbol></tipAccessoryNumbering>"));
            Assert.Throws<InvalidDataException>(() => OuterFlangeSettingsValues.ParseXml("<outerFlange version=\"1\" x=\"1\"><maximumWidth>5</maximumWidth></outerFlange>"));
            // The constructor reports a tab inside the layer name as ArgumentException, while the
            // parsers report bad text as InvalidDataException.
            Assert.Throws<ArgumentException>(() => new LineStatisticsExportSettingsValues(true, false, 1, AreaStatisticsOrderMode.RowFirst, true, 1, 1, "a\tb"));
        }

        [Fact]
        public void CommandPreferencesKeepOnlyNormalizedExplicitValues()
        {
            // With normalizes each value: "+007" becomes the integer 7 and "1e1" becomes "10". A
            // key never set returns its default, 20 for openAngleFlangeSize.
            var values = CommandPreferencesValues.Defaults.With(new Dictionary<string, string> { { "serialStart", "+007" }, { "sawSpacing", "1e1" } });
            Assert.Equal(7, values.Int("serialStart"));
            Assert.Equal("10", values.Get("sawSpacing"));
            Assert.Equal("20", values.Get("openAngleFlangeSize"));
            var xml = values.ToXml();
            // Parsing the XML and writing it again gives identical text, and keys left at their
            // default are not written, so the XML holds only explicit values in one canonical
            // form.
            Assert.Equal(xml, CommandPreferencesValues.ParseXml(xml).ToXml());
            Assert.DoesNotContain("openAngleFlangeSize", xml);
        }

        [Fact]
        public void CommandPreferencesRefuseUnknownDuplicateAndOutOfRange()
        {
            // Get on an unknown key throws instead of returning null. A flange size of 0, "True"
            // with a capital letter for weldAutoMode, a repeated element and version 2 are all
            // refused.
            Assert.Throws<InvalidDataException>(() => CommandPreferencesValues.Defaults.Get("nope"));
            Assert.Throws<InvalidDataException>(() => CommandPreferencesValues.Defaults.With(new Dictionary<string, string> { { "openAngleFlangeSize", "0" } }));
            Assert.Throws<InvalidDataException>(() => CommandPreferencesValues.Defaults.With(new Dictionary<string, string> { { "weldAutoMode", "True" } }));
            Assert.Throws<InvalidDataException>(() => CommandPreferencesValues.ParseXml("<commandPreferences version=\"1\"><serialStart>1</serialStart><serialStart>2</serialStart></commandPreferences>"));
            Assert.Throws<InvalidDataException>(() => CommandPreferencesValues.ParseXml("<commandPreferences version=\"2\"/>"));
        }
    }

    public class CustomResourceProtocolTests
    {
        [Fact]
        public void ChunksRoundTripAndRefuseBadIndexOrLength()
        {
            // ChunkBytes + 10 bytes make two chunks: one full chunk and a 10-byte remainder.
            // ValidateChunk returns each chunk's payload, so joining index 0 and index 1 restores
            // the input.
            var bytes = Enumerable.Range(0, CustomResourceProtocol.ChunkBytes + 10).Select(i => (byte)i).ToArray();
            var id = CustomResourceProtocol.Id("png", bytes);
            Assert.Equal("png", CustomResourceProtocol.Kind(id));
            Assert.Equal(2, CustomResourceProtocol.Count(bytes.Length));
            var joined = Enumerable.Range(0, 2).SelectMany(i => CustomResourceProtocol.ValidateChunk(CustomResourceProtocol.Chunk(id, bytes, i))).ToArray();
            Assert.Equal(bytes, joined);
            var wrong = CustomResourceProtocol.Chunk(id, bytes, 1);
            // An index equal to the chunk count, or a Length one greater than the file's byte
            // count, makes the chunk invalid.
            wrong.Index = 2;
            Assert.Throws<InvalidDataException>(() => CustomResourceProtocol.ValidateChunk(wrong));
            wrong.Index = 1;
            wrong.Length = bytes.Length + 1;
            Assert.Throws<InvalidDataException>(() => CustomResourceProtocol.ValidateChunk(wrong));
        }

        [Fact]
        public void IdentifiersAreStrict()
        {
            // An id must match exactly: upper-casing it, swapping its :lin: kind for :txt:, or
            // appending a character all make IsReference false.
            var id = CustomResourceProtocol.Id("lin", new byte[] { 1, 2 });
            Assert.False(CustomResourceProtocol.IsReference(id.ToUpperInvariant()));
            Assert.False(CustomResourceProtocol.IsReference(id.Replace(":lin:", ":txt:")));
            Assert.False(CustomResourceProtocol.IsReference(id + "0"));
        }

        [Fact]
        public void LinFilesMustBeSelfContainedText()
        {
            // A line-type file with a dash definition and a text element naming a font is
            // accepted. A font given as a drive path is refused, and so is a file holding only a
            // comment.
            var good = Encoding.ASCII.GetBytes("*DASH,dashes\nA,.5,-.25,[\"X\",STANDARD,S=.1]\n");
            CustomResourceProtocol.ValidateFile(CustomResourceProtocol.Id("lin", good), good);
            var path = Encoding.ASCII.GetBytes("*DASH,dashes\nA,.5,[\"X\",C:\\fonts\\a.shx]\n");
            Assert.Throws<InvalidDataException>(() => CustomResourceProtocol.ValidateFile(CustomResourceProtocol.Id("lin", path), path));
            var empty = Encoding.ASCII.GetBytes("; nothing\n");
            Assert.Throws<InvalidDataException>(() => CustomResourceProtocol.ValidateFile(CustomResourceProtocol.Id("lin", empty), empty));
            // An id built from other bytes, or one of kind png, is refused for valid line-type
            // text, so the id must match both the content and the kind.
            Assert.Throws<InvalidDataException>(() => CustomResourceProtocol.ValidateFile(CustomResourceProtocol.Id("lin", empty), good));
            Assert.Throws<InvalidDataException>(() => CustomResourceProtocol.ValidateFile(CustomResourceProtocol.Id("png", good), good));
        }
    }

    public class CloudMessagesTests
    {
        /// <summary>
        /// IssuedAt 5 is written as the field "1:5" in the signed bytes.
        /// </summary>
        private static CloudDeviceProof Proof() => new CloudDeviceProof { DeviceId = "d", PublicKey = "k", IssuedAt = 5, Nonce = "n" };

        [Fact]
        public void AuthBytesAreLengthPrefixedAndCaseFolded()
        {
            var request = new CloudAuthRequest { Module = "AUTH", Action = "Member_Login", Account = "ab", Scopes = new[] { "a", "b" }, DeviceProof = Proof() };
            var text = Encoding.UTF8.GetString(CloudDeviceProofMessages.Auth(request, null));
            // Each field is its length, a colon and its value on its own line. The fixed header
            // comes first, then the proof fields, then "-1:" for a value left null here.
            Assert.StartsWith("CAD-DEVICE-PROOF-V1\n4:auth\n1:1\n1:d\n1:k\n1:5\n1:n\n-1:\n", text);
            // Module "AUTH" and action "Member_Login" are lower-cased before being written, and 12
            // is the length of "member_login". Scopes are written as a count followed by each
            // item.
            Assert.Contains("4:auth\n12:member_login\n", text);
            Assert.Contains("1:2\n1:a\n1:b\n", text);
            request.Scopes = null;
            // Null scopes are written as the count -1, a two-character value, hence "2:-1".
            // Passing a bearer token changes the bytes, so the token is part of the message.
            Assert.Contains("2:-1\n", Encoding.UTF8.GetString(CloudDeviceProofMessages.Auth(request, null)));
            Assert.NotEqual(CloudDeviceProofMessages.Auth(request, null), CloudDeviceProofMessages.Auth(request, "Bearer x"));
        }

        [Fact]
        public void ComputeBytesDifferFromAuthAndNeedAProof()
        {
            // Compute messages use their own kind field and keep the module's case, "4:LPSW",
            // unlike the lower-cased auth module.
            var compute = Encoding.UTF8.GetString(CloudDeviceProofMessages.Compute(new CloudComputeRequest { Module = "LPSW", DeviceProof = Proof() }, "t"));
            Assert.Contains("7:compute\n", compute);
            Assert.Contains("4:LPSW\n", compute);
            Assert.Throws<ArgumentNullException>(() => CloudDeviceProofMessages.Auth(new CloudAuthRequest(), null));
            // A missing DeviceProof throws ArgumentNullException. A lone high surrogate in the
            // account cannot be encoded as valid UTF-8 and throws an ArgumentException or a
            // subclass of it.
            Assert.ThrowsAny<ArgumentException>(() => CloudDeviceProofMessages.Auth(new CloudAuthRequest { Account = "\ud800", DeviceProof = Proof() }, null));
        }

        /// <summary>
        /// The runtime form fills HResult, ExceptionChain and PluginStack and leaves the
        /// first-detection fields null. The detection form does the reverse.
        /// </summary>
        private static CloudDiagnosticContext Context(bool runtime) => new CloudDiagnosticContext
        {
            IncidentId = new string('a', 32), SessionId = new string('B', 32), OccurredUtc = "2026-01-02T03:04:05Z",
            HostVersion = "8.0", RuntimeVersion = "4.8", CaptureSite = "command-boundary", CommandStep = "command-action",
            Breadcrumbs = "", DocumentState = "open",
            HResult = runtime ? "80004005" : null, ExceptionChain = runtime ? "X|1" : null, PluginStack = runtime ? "" : null,
            Detection = runtime ? null : "first-detection;x", FirstDetectionOperation = runtime ? null : "LPSW", FirstDetectionUtc = runtime ? null : "2026-01-02T03:04:05Z"
        };

        [Fact]
        public void DiagnosticContextsHaveTwoExclusiveForms()
        {
            // A null context is valid. Each form is valid only with its matching flag, and an
            // unknown FailureReasonCode or CommandStep makes a context invalid. Describe prints
            // the HResult with a 0x prefix, and Step returns an unknown step name unchanged.
            Assert.True(CloudDiagnosticFacts.Valid(null, true));
            Assert.True(CloudDiagnosticFacts.Valid(Context(true), true));
            Assert.True(CloudDiagnosticFacts.Valid(Context(false), false));
            Assert.False(CloudDiagnosticFacts.Valid(Context(true), false));
            Assert.False(CloudDiagnosticFacts.Valid(Context(false), true));
            var unknownReason = Context(true);
            unknownReason.FailureReasonCode = "no-such-reason";
            Assert.False(CloudDiagnosticFacts.Valid(unknownReason, true));
            var badStep = Context(true);
            badStep.CommandStep = "elsewhere";
            Assert.False(CloudDiagnosticFacts.Valid(badStep, true));
            Assert.Contains("首次命中检测", CloudDiagnosticFacts.Describe(Context(false)));
            Assert.Contains("HResult：0x80004005", CloudDiagnosticFacts.Describe(Context(true)));
            Assert.Equal("elsewhere", CloudDiagnosticFacts.Step("elsewhere"));
        }

        [Fact]
        public void RuntimeErrorsAreDescribedOnlyForWellFormedCodes()
        {
            // A known state name gets fixed text, and another name of letters, digits and
            // underscores gets generic text. An empty name or one with a hyphen gives null.
            Assert.Equal("CAD状态：WasErased；目标对象已被删除。", CloudRuntimeErrorFacts.Describe("AUTOCAD_WasErased", null));
            Assert.StartsWith("CAD状态：Other_1；", CloudRuntimeErrorFacts.Describe("AUTOCAD_Other_1", null));
            Assert.Null(CloudRuntimeErrorFacts.Describe("AUTOCAD_", null));
            Assert.Null(CloudRuntimeErrorFacts.Describe("AUTOCAD_bad-char", null));
            // For DOTNET_EXCEPTION, a known exception type name maps to fixed text, and text that
            // is not a known type is not copied into the result. Any other code gives null.
            Assert.Equal("必需参数为空。", CloudRuntimeErrorFacts.Describe("DOTNET_EXCEPTION", "System.ArgumentNullException"));
            Assert.DoesNotContain("secret", CloudRuntimeErrorFacts.Describe("DOTNET_EXCEPTION", "secret"));
            Assert.Null(CloudRuntimeErrorFacts.Describe("OTHER", "System.ArgumentNullException"));
        }

        /// <summary>
        /// Only absolute http or https URLs are accepted. Other schemes, user info, a backslash, a
        /// relative path and blank text are refused.
        /// </summary>
        [Theory]
        [InlineData("https://example.com/update.json", true)]
        [InlineData("http://example.com/", true)]
        [InlineData("ftp://example.com/", false)]
        [InlineData("https://user:pw@example.com/", false)]
        [InlineData("https://example.com\\x", false)]
        [InlineData("relative/path", false)]
        [InlineData(" ", false)]
        public void UpdateUrlsMustBePlainHttp(string url, bool valid)
        {
            Assert.Equal(valid, PluginUpdateUrlPolicy.IsValid(url));
        }
    }
}
