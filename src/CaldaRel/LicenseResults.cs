using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace CaldaRel
{
    /// <summary>Licence edition; Invalid comes first so that an unset tier is not valid.</summary>
    public enum LicenseTier
    {
        Invalid,
        Standard,
        Enterprise
    }

    /// <summary>Result of validating a license.</summary>
    public sealed class LicenseValidationResult
    {
        public LicenseTier Tier { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Only Standard and Enterprise count as valid; any other tier, including the default value
        /// of an unset Tier, makes this false.
        /// </summary>
        public bool IsValid => Tier == LicenseTier.Standard || Tier == LicenseTier.Enterprise;
    }

    /// <summary>Gumroad license verify API result.</summary>
    public sealed class GumroadLicenseVerifyResult
    {
        public bool ApiSuccess { get; set; }
        public bool PurchaseValid { get; set; }
        public bool PriceValid { get; set; }
        public bool RefundedOrRevoked { get; set; }
        public bool Disabled { get; set; }
        public string Message { get; set; } = string.Empty;
        public int Uses { get; set; }
        public int PurchasePriceCents { get; set; }
        public LicenseTier ProductTier { get; set; }

        /// <summary>
        /// A refunded, revoked or disabled purchase is never fully valid.
        /// </summary>
        public bool IsFullyValid => ApiSuccess && PurchaseValid && PriceValid && !RefundedOrRevoked && !Disabled;
    }
}
