/*
 * Tests the logger, the licence validator and gate, the Maidenhead helpers, the station JSON
 * converters, the serial-link engine and the spectrum helpers. Log, lease and cache files land
 * under the temporary root that TestEnvironment prepares. A test that writes a lease must remove
 * it, because the tests that expect no lease rely on none being left behind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using App.Text;
using CaldaRel;
using Xunit;

namespace ZalreLor.Tests
{
    public class AppLogTests
    {
        [Fact]
        public void ErrorAppendsContextAndExceptionToTheLogFolder()
        {
            // The test reads every file in the log folder, and other tests may write there too, so
            // it only checks that the entries are contained.
            AppLog.Initialize();
            AppLog.Error("ctx-disk-full", new IOException("disk full"));
            // A null exception must still produce an entry, carrying the placeholder text instead
            // of being dropped.
            AppLog.Error("ctx-no-exception", null);

            string log = string.Concat(Directory.GetFiles(AppLog.GetDirectory()).Select(File.ReadAllText));
            Assert.Contains("ctx-disk-full", log);
            Assert.Contains("System.IO.IOException: disk full", log);
            Assert.Contains("ctx-no-exception", log);
        }
    }

    public class LicenseTests
    {
        [Fact]
        public async System.Threading.Tasks.Task EmptyKeyIsInvalidWithTheValidatorsMessage()
        {
            // A key of only spaces is expected to count as empty.
            LicenseValidationResult result = await LicenseValidator.Shared.ValidateKeyAsync("   ");

            Assert.Equal(LicenseTier.Invalid, result.Tier);
            Assert.False(result.IsValid);
            Assert.Equal("Enter a license key.", result.Message);
        }

        [Fact]
        public void WithoutALeaseTheGateDoesNotAllow()
        {
            // Relies on no lease file existing under the temporary root. The refusal must still
            // carry an explanation.
            LicenseDecision decision = LicenseGate.Evaluate();

            Assert.False(decision.Allowed);
            Assert.False(string.IsNullOrWhiteSpace(decision.Message));
        }

        [Fact]
        public void AnUnreadableLeaseCountsAsNone()
        {
            // Assumes the gate reads its lease from a ZalreLor folder under the temporary root,
            // named by the cache's own file name.
            string path = Path.Combine(TestEnvironment.Root, "ZalreLor", EditionLicenseCache.GetCacheFileName());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Malformed JSON: the gate must treat a corrupt lease as no lease and refuse rather
            // than throw.
            File.WriteAllText(path, "{ not json");
            try
            {
                Assert.False(LicenseGate.Evaluate().Allowed);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task TheOwnerKeyActivatesOnlyThroughASeatCheck()
        {
            // Validation alone grants the Enterprise tier to the owner key, but that does not
            // unlock the program.
            LicenseValidationResult result = await LicenseValidator.Shared.ValidateKeyAsync(LicenseValidator.MasterOwnerKey);
            Assert.Equal(LicenseTier.Enterprise, result.Tier);

            // The licence server cannot be reached here, so the seat check fails.
            bool activated = await LicenseGate.FinalizeActivationAsync(LicenseValidator.MasterOwnerKey, result.Tier, null);

            // A failed seat check must leave nothing behind: the gate still refuses, and no lease
            // file exists anywhere under the root.
            Assert.False(activated);
            Assert.False(LicenseGate.Evaluate().Allowed);
            Assert.Empty(Directory.GetFiles(TestEnvironment.Root, EditionLicenseCache.GetCacheFileName(), SearchOption.AllDirectories));
        }

        [Fact]
        public void ARefundedRevokedOrDisabledPurchaseIsNotFullyValid()
        {
            Func<GumroadLicenseVerifyResult> paid = () => new GumroadLicenseVerifyResult { ApiSuccess = true, PurchaseValid = true, PriceValid = true };
            GumroadLicenseVerifyResult refunded = paid();
            refunded.RefundedOrRevoked = true;
            GumroadLicenseVerifyResult disabled = paid();
            disabled.Disabled = true;

            Assert.True(paid().IsFullyValid);
            Assert.False(refunded.IsFullyValid);
            Assert.False(disabled.IsFullyValid);
        }

        [Fact]
        public void PurchasePricesFollowTheEditionRules()
        {
            // Prices are checked per edition, keyed by purchase URL or permalink. The Standard
            // price passes, 1999 cents on Standard fails with a reason, the Enterprise upgrade
            // price passes and 999 cents on Enterprise fails.
            Assert.True(LicenseValidator.ValidatePurchasePriceCents(LicenseValidator.StandardPurchaseUrl, LicenseValidator.StandardPriceCents, out _));
            Assert.False(LicenseValidator.ValidatePurchasePriceCents(LicenseValidator.StandardPermalink, 1999, out string reason));
            Assert.NotEmpty(reason);
            Assert.True(LicenseValidator.ValidatePurchasePriceCents(LicenseValidator.EnterprisePermalink, LicenseValidator.EnterpriseUpgradePriceCents, out _));
            Assert.False(LicenseValidator.ValidatePurchasePriceCents(LicenseValidator.EnterprisePermalink, 999, out _));
            Assert.Equal(LicenseTier.Enterprise, LicenseValidator.TierFromPermalink(LicenseValidator.EnterprisePurchaseUrl));
        }
    }

    public class MaidenheadLocatorTests
    {
        [Fact]
        public void LocatorsGiveTheCentreOfTheirCell()
        {
            // FN31: F (5) gives -80 and N (13) gives 40 in 20° by 10° fields. Then 3 and 1 add 6°
            // and 1° in 2° by 1° squares, and half a square more gives -73, 41.5.
            Assert.True(MaidenheadLocator.TryGridToLatLon("FN31", out double lat4, out double lon4));
            Assert.Equal(41.5, lat4, 6);
            Assert.Equal(-73.0, lon4, 6);

            // Lower case is accepted. P (15) and R (17) divide the square by 24, giving lon -74 +
            // 15/12 and lat 41 + 17/24. Adding half a subsquare, 1/24 and 0.5/24, gives the
            // expected centre.
            Assert.True(MaidenheadLocator.TryGridToLatLon("fn31pr", out double lat6, out double lon6));
            Assert.Equal(41.0 + 17.5 / 24.0, lat6, 6);
            Assert.Equal(-74.0 + 15.5 / 12.0, lon6, 6);
        }

        /// <summary>
        /// These are rejected for odd length, S past the field's last letter R, a letter in a digit
        /// pair, Y past the subsquare's last letter X, emptiness and null.
        /// </summary>
        [Theory]
        [InlineData("FN3")]
        [InlineData("SN31")]
        [InlineData("FNA1")]
        [InlineData("FN31PY")]
        [InlineData("")]
        [InlineData(null)]
        public void InvalidLocatorsAreRejected(string grid)
        {
            Assert.False(MaidenheadLocator.TryGridToLatLon(grid, out _, out _));
            Assert.Null(MaidenheadLocator.CompactGrid(grid));
        }

        [Fact]
        public void CompactGridDropsWhiteSpaceAndUpperCases()
        {
            // White space inside the locator is removed too, before validation, which leaves all
            // eight characters.
            Assert.Equal("FN31PR45", MaidenheadLocator.CompactGrid(" fn 31 pr45 "));
        }

        [Fact]
        public void TheUnsetHomeAndOutOfRangeCoordinatesAreNotValid()
        {
            Assert.True(MaidenheadLocator.IsValidCoordinate(41.5, -73.0));
            Assert.False(MaidenheadLocator.IsValidCoordinate(0, 0));
            Assert.False(MaidenheadLocator.IsValidCoordinate(90.5, 10));
            Assert.False(MaidenheadLocator.IsValidCoordinate(10, -180.5));
            // NaN fails because every comparison with NaN is false, so Math.Abs(NaN) <= 90 does
            // not hold.
            Assert.False(MaidenheadLocator.IsValidCoordinate(double.NaN, 10));
        }
    }

    public class StationJsonTests
    {
        [Fact]
        public void ArchiveRowsRoundTripUnderTheConvertersKeys()
        {
            var rows = new List<ArchiveQsoRecord> { new ArchiveQsoRecord { Date = "20260101", Time = "120000", Callsign = "W1AW", Grid = "FN31" } };

            // The same row is read back both as a list and, below, as an array, so both readers
            // must honour the same keys.
            string json = StationJson.Serialize(rows);
            List<ArchiveQsoRecord> back = StationJson.DeserializeList<ArchiveQsoRecord>(json);
            // A type without a generated entry goes through the reflection options.
            ArchiveQsoRecord[] loose = StationJson.Deserialize<ArchiveQsoRecord[]>(json);

            // The callsign is written under the key call, and the space expected after the colon
            // assumes indented output.
            Assert.Contains("\"call\": \"W1AW\"", json);
            Assert.Equal("W1AW", back.Single().Callsign);
            Assert.Equal("FN31", back.Single().Grid);
            Assert.Equal("W1AW", loose.Single().Callsign);
        }

        [Fact]
        public void QsoVectorAliasesFillTheTargetCall()
        {
            // Both call and Callsign fill TargetCall, and the value comes back trimmed and
            // upper-cased.
            Assert.Equal("W1AW", StationJson.Deserialize<QsoVectorRecord>("{\"call\":\" w1aw \"}").TargetCall);
            Assert.Equal("K1ABC", StationJson.Deserialize<QsoVectorRecord>("{\"Callsign\":\"k1abc\"}").TargetCall);
        }

        [Fact]
        public void LeasesRoundTripAndABlankTierReadsAsTheDefault()
        {
            var lease = new LeasePayload { LicenseKey = "KEY-1", Tier = "Standard", LastVerifiedUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };

            LeasePayload back = StationJson.Deserialize<LeasePayload>(StationJson.Serialize(lease));
            LeasePayload blankTier = StationJson.Deserialize<LeasePayload>(StationJson.Serialize(new LeasePayload { LicenseKey = "KEY-1", Tier = null }));

            Assert.Equal("KEY-1", back.LicenseKey);
            Assert.Equal("Standard", back.Tier);
            // A null tier is expected to read back as the string table's default, which is
            // compared through the table rather than a literal.
            Assert.Equal(StringTable.StringAt45(), blankTier.Tier);
        }

        [Fact]
        public void AMissingDateIsStampedInGregorianDigitsWhateverTheCulture()
        {
            CultureInfo previous = Thread.CurrentThread.CurrentCulture;
            // A Thai culture using the Buddhist calendar numbers years differently from the
            // Gregorian one, so a culture-dependent stamp would give the wrong year digits.
            var thai = (CultureInfo)CultureInfo.GetCultureInfo("th-TH").Clone();
            thai.DateTimeFormat.Calendar = new ThaiBuddhistCalendar();
            Thread.CurrentThread.CurrentCulture = thai;
            try
            {
                // A row without date or time is expected to be stamped with the current UTC year
                // first and a six-character time.
                ArchiveQsoRecord row = StationJson.Deserialize<ArchiveQsoRecord>("{\"call\":\"W1AW\"}");

                Assert.StartsWith(DateTime.UtcNow.Year.ToString(CultureInfo.InvariantCulture), row.Date);
                Assert.Equal(6, row.Time.Length);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = previous;
            }
        }
    }

    public class CatEngineTests
    {
        [Fact]
        public void ConnectingToAMissingPortReportsItUnavailable()
        {
            var states = new List<CatLinkStatus>();
            var diagnostics = new List<Exception>();
            using (var engine = new CatEngine())
            {
                engine.LinkStateChanged += (status, port, baud) => states.Add(status);
                engine.Diagnostic += (message, ex) => diagnostics.Add(ex);

                // A port that cannot exist: Connect must report the failure through its events
                // instead of throwing.
                engine.Connect("/dev/zalrelor-no-such-port", 9600);

                Assert.False(engine.IsOpen);
            }

            // The first status raised must be PortUnavailable, and at least one diagnostic must
            // have been raised.
            Assert.Equal(CatLinkStatus.PortUnavailable, states.First());
            Assert.NotEmpty(diagnostics);
        }
    }

    public class SpectrumTests
    {
        [Fact]
        public void BandsComeFromTheTable()
        {
            Assert.Equal(StringTable.StringAt707(), SpectrumClusterDiagnosticsAndNormalizer.GetBandFromKhz(14074));
            Assert.Equal(StringTable.StringAt747(), SpectrumClusterDiagnosticsAndNormalizer.GetBandFromKhz(7000));
            Assert.Equal(StringTable.StringAt1789(), SpectrumClusterDiagnosticsAndNormalizer.GetBandFromKhz(14351));
        }

        [Fact]
        public void SpotsMapToPixelsAcrossTheWindow()
        {
            // A spot given in kHz at the VFO frequency given in Hz lands at the window's centre:
            // pixel 350 of 700.
            Assert.True(SpectrumClusterDiagnosticsAndNormalizer.TryGetSpectrumPixelX(14175, 14175000, 350, 700, out float x));
            Assert.Equal(350f, x);

            // Without a VFO frequency the band centre is used.
            Assert.True(SpectrumClusterDiagnosticsAndNormalizer.TryGetSpectrumPixelX(14.0, 0, 350, 700, out float edge));
            Assert.Equal(0f, edge);

            // A spot away from the tuned frequency falls off the window, giving false with -1 as
            // the out value.
            Assert.False(SpectrumClusterDiagnosticsAndNormalizer.TryGetSpectrumPixelX(7150, 14175, 350, 700, out float outside));
            Assert.Equal(-1f, outside);
        }
    }
}
