/*
 * Decides whether a license key belongs to the Standard or Enterprise edition by posting it to the
 * Gumroad license verify API and checking the JSON reply. Classification first checks a fixed
 * owner key, then tries Enterprise and, if that fails, Standard; each tier attempt sends the
 * product id and, if Gumroad does not report success, the product permalink. Each HTTP reply goes
 * through the same pipeline: parse uses and message, require API success, reject refunded,
 * revoked, disabled, charged-back or ended purchases, then check the paid price against the
 * edition. Permalinks are compared after reducing URLs to their last path segment, and the two
 * permalink values are mutable static state that every tier match reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace CaldaRel
{
    /// <summary>Hosted per-edition Gumroad purchase gates.</summary>
    public sealed class LicenseValidator
    {
        /// <summary>
        /// Process-wide instance; it holds no state of its own, and its instance methods only
        /// forward to the static pipeline.
        /// </summary>
        public static LicenseValidator Shared { get; } = new LicenseValidator();

        /// <summary>Gumroad v2 verify endpoint (expects <c>product_id</c> + <c>license_key</c> form fields).</summary>
        public const string VerifyEndpointV2 = "https://api.gumroad.com/v2/licenses/verify";

        /// <summary>
        /// Compared by IsMasterOwnerKey after hyphens are stripped and the text is upper-cased, so
        /// hyphen placement and letter case in the entered key do not matter.
        /// </summary>
        public const string MasterOwnerKey = "OWNER-KEY-PLACEHOLDER";

        /// <summary>
        /// Prices are in cents: 3999 is $39.99 and 5999 is $59.99.
        /// </summary>
        public const int StandardPriceCents = 3999;
        public const int EnterprisePriceCents = 5999;
        /// <summary>
        /// Accepted as a valid Enterprise payment alongside the full Enterprise price.
        /// </summary>
        public const int EnterpriseUpgradePriceCents = 2000;

        /// <summary>Live Gumroad product URL for Standard — verify must reference this permalink (trailing segment).</summary>
        public const string StandardPurchaseUrl = "https://seller.example/l/eggkwz";

        /// <summary>Live Gumroad product URL for Enterprise — verify must reference this permalink (trailing segment).</summary>
        public const string EnterprisePurchaseUrl = "https://seller.example/l/agxnwc";

        /// <summary>
        /// Static and settable through EnterprisePermalink, so a change affects every later tier
        /// match, fallback request and price check in the process.
        /// </summary>
        private static string enterprisePermalink = "agxnwc";

        public static string EnterprisePermalink
        {
            get { return enterprisePermalink; }
            set { enterprisePermalink = value; }
        }

        /// <summary>
        /// Same shared mutable role as enterprisePermalink, for the Standard edition.
        /// </summary>
        private static string standardPermalink = "eggkwz";

        public static string StandardPermalink
        {
            get { return standardPermalink; }
            set { standardPermalink = value; }
        }

        /// <summary>
        /// Sent first as the product_id form field; IsStandardPermalink and IsEnterprisePermalink
        /// also accept these ids in place of a permalink.
        /// </summary>
        public const string StandardProductId = "YOUR_STANDARD_PRODUCT_ID";
        public const string EnterpriseProductId = "YOUR_ENTERPRISE_PRODUCT_ID";

        /// <summary>
        /// One client is reused for every verify request instead of being created per call.
        /// </summary>
        private static readonly HttpClient SharedHttp = BuildHttpClient();

        private static HttpClient BuildHttpClient()
        {
            // A request that takes longer than 15 seconds is cancelled; the resulting exception is
            // caught in VerifyProductHttpAsync and becomes a failure message.
            HttpClient c = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            c.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            return c;
        }

        /// <summary>
        /// Returns true only when the trimmed, hyphen-free, upper-cased key equals the owner
        /// constant normalised the same way; null, empty or whitespace input returns false.
        /// </summary>
        public static bool IsMasterOwnerKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return false;
            }

            string normalized = licenseKey.Trim().Replace("-", string.Empty).ToUpperInvariant();
            return string.Equals(normalized, MasterOwnerKey.Replace("-", string.Empty).ToUpperInvariant(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the form for the verify POST: the product field name varies (product_id or
        /// product_permalink), null values become empty strings, and increment_uses is the literal
        /// text true or false.
        /// </summary>
        public static Dictionary<string, string> BuildVerifyFormPayload(
            string productParameter,
            string productValue,
            string licenseKey,
            bool incrementUses)
        {
            return new Dictionary<string, string>
            {
                [productParameter] = (productValue ?? string.Empty).Trim(),
                ["license_key"] = (licenseKey ?? string.Empty).Trim(),
                ["increment_uses"] = incrementUses ? "true" : "false",
            };
        }

        /// <summary>
        /// Runs the full tier classification: owner key, then Enterprise, then Standard.
        /// </summary>
        public Task<LicenseValidationResult> ValidateKeyAsync(string licenseKey)
        {
            return ClassifyLicenseKeyAsync(licenseKey);
        }

        /// <summary>
        /// Verifies one key against one product chosen by permalink or product id, without the
        /// owner-key shortcut.
        /// </summary>
        public Task<GumroadLicenseVerifyResult> VerifyLicenseAsync(
            string licenseKey,
            string permalink,
            bool incrementUses) =>
            VerifyGumroadLicenseInternalAsync(licenseKey, permalink, incrementUses);

        /// <summary>Hosted-only seat check for add-seat / deactivate flows (does not accept owner key).</summary>
        public async Task<(bool IsValid, string Message, int Uses)> VerifyProductSeatAsync(
            string licenseKey,
            string permalink,
            bool incrementUses)
        {
            // Goes straight to the HTTP path, so the owner key is never recognised here.
            GumroadLicenseVerifyResult result = await VerifyGumroadLicenseInternalAsync(
                    licenseKey,
                    permalink,
                    incrementUses)
                .ConfigureAwait(false);

            bool valid = result.IsFullyValid;
            // On failure the Gumroad message is kept when present; otherwise a generic text is
            // used. The uses count is passed through in both cases.
            string message = valid
                ? "Hosted license verified."
                : string.IsNullOrWhiteSpace(result.Message)
                    ? "Gumroad did not validate this license for the selected product."
                    : result.Message;

            return (valid, message, result.Uses);
        }

        /// <summary>
        /// Makes no HTTP call for empty input or the owner key; otherwise it makes up to four
        /// verify requests, two per tier, never incrementing uses.
        /// </summary>
        private static async Task<LicenseValidationResult> ClassifyLicenseKeyAsync(string licenseKey)
        {
            string key = (licenseKey ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(key))
            {
                return new LicenseValidationResult
                {
                    Tier = LicenseTier.Invalid,
                    Message = "Enter a license key.",
                };
            }

            if (IsMasterOwnerKey(key))
            {
                // This branch returns Enterprise without contacting Gumroad.
                return new LicenseValidationResult
                {
                    Tier = LicenseTier.Enterprise,
                    Message = "Master owner key accepted (Enterprise). Does not bypass Gumroad product verification.",
                };
            }

            // Enterprise is tried before Standard, so a key that passes both is reported as
            // Enterprise.
            GumroadLicenseVerifyResult enterpriseAttempt = await VerifyWithFallbackAsync(
                    key,
                    EnterpriseProductId,
                    EnterprisePermalink,
                    LicenseTier.Enterprise,
                    incrementUses: false)
                .ConfigureAwait(false);

            if (enterpriseAttempt.IsFullyValid)
            {
                return new LicenseValidationResult
                {
                    Tier = LicenseTier.Enterprise,
                    Message = "Hosted license verified (Enterprise).",
                };
            }

            GumroadLicenseVerifyResult standardAttempt = await VerifyWithFallbackAsync(
                    key,
                    StandardProductId,
                    StandardPermalink,
                    LicenseTier.Standard,
                    incrementUses: false)
                .ConfigureAwait(false);

            if (standardAttempt.IsFullyValid)
            {
                return new LicenseValidationResult
                {
                    Tier = LicenseTier.Standard,
                    Message = "Hosted license verified (Standard).",
                };
            }

            // When both tiers fail, the Enterprise message takes priority; the Standard message is
            // used only if the Enterprise one is blank.
            string reason = !string.IsNullOrWhiteSpace(enterpriseAttempt.Message)
                ? enterpriseAttempt.Message
                : standardAttempt.Message;

            if (string.IsNullOrWhiteSpace(reason))
            {
                reason = "Gumroad could not validate this license key.";
            }

            return new LicenseValidationResult
            {
                Tier = LicenseTier.Invalid,
                Message = reason,
            };
        }

        /// <summary>
        /// Routes the permalink to a tier. A value matching an Enterprise or Standard permalink or
        /// product id uses that tier's configured values with fallback; any other value is sent
        /// once, trimmed, as a raw product_id.
        /// </summary>
        private static Task<GumroadLicenseVerifyResult> VerifyGumroadLicenseInternalAsync(
            string licenseKey,
            string permalink,
            bool incrementUses)
        {
            string key = (licenseKey ?? string.Empty).Trim();
            if (IsEnterprisePermalink(permalink))
            {
                return VerifyWithFallbackAsync(
                    key,
                    EnterpriseProductId,
                    EnterprisePermalink,
                    LicenseTier.Enterprise,
                    incrementUses);
            }

            if (IsStandardPermalink(permalink))
            {
                return VerifyWithFallbackAsync(
                    key,
                    StandardProductId,
                    StandardPermalink,
                    LicenseTier.Standard,
                    incrementUses);
            }

            string normalized = (permalink ?? string.Empty).Trim();
            // Passing LicenseTier.Invalid makes VerifyProductHttpAsync derive the tier from the id
            // itself; for an unknown id that stays Invalid and the price check then accepts any
            // price.
            return VerifyProductHttpAsync(key, productParameter: "product_id", normalized, LicenseTier.Invalid, incrementUses);
        }

        /// <summary>
        /// Every outcome is returned as a result object, not thrown: missing inputs, empty bodies,
        /// API failure, bad purchase state, wrong price and exceptions each set Message and return
        /// early.
        /// </summary>
        private static async Task<GumroadLicenseVerifyResult> VerifyProductHttpAsync(
            string licenseKey,
            string productParameter,
            string productId,
            LicenseTier productTier,
            bool incrementUses)
        {
            GumroadLicenseVerifyResult output = new GumroadLicenseVerifyResult();

            // Checked before any request, so a blank key or product makes no HTTP call.
            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(productId))
            {
                output.Message = "License key and product id are required.";
                return output;
            }

            try
            {
                Dictionary<string, string> form = BuildVerifyFormPayload(
                    productParameter,
                    productId,
                    licenseKey,
                    incrementUses);

                using FormUrlEncodedContent content = new FormUrlEncodedContent(form);
                using HttpResponseMessage response = await SharedHttp
                    .PostAsync(VerifyEndpointV2, content);

                // The body is read whatever the HTTP status, so an error status with a JSON body
                // is still parsed for its message and success flag.
                string body = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(body))
                {
                    output.Message = "Gumroad returned an empty response.";
                    return output;
                }

                using JsonDocument doc = JsonDocument.Parse(body);
                JsonElement root = doc.RootElement;

                output.Uses = ParseUses(root);
                output.Message = ReadStringProperty(root, "message");
                // Falls back to the error property when message is absent, blank or not a string.
                if (string.IsNullOrWhiteSpace(output.Message))
                {
                    output.Message = ReadStringProperty(root, "error");
                }

                // Only a JSON true counts; a missing property or the string "true" leaves
                // ApiSuccess false.
                output.ApiSuccess = root.TryGetProperty("success", out JsonElement successEl)
                    && successEl.ValueKind == JsonValueKind.True;

                output.RefundedOrRevoked = ReadPurchaseRefundedOrRevoked(root);
                // Disabled is recorded either from a disabled flag or from a message containing
                // disabled, revoked or refund; this method does not stop on it.
                output.Disabled = ReadApiDisabled(root) || IsLicenseDisabledMessage(output.Message);

                if (!output.ApiSuccess)
                {
                    if (string.IsNullOrWhiteSpace(output.Message))
                    {
                        output.Message = "Gumroad could not validate this license key.";
                    }

                    return output;
                }

                // Runs only after API success; the purchase checks decide PurchaseValid and supply
                // the failure message.
                bool purchaseOk = TryValidatePurchaseState(root, out string purchaseMessage);
                output.PurchaseValid = purchaseOk;
                if (!purchaseOk)
                {
                    output.Message = purchaseMessage;
                    output.RefundedOrRevoked = ReadPurchaseRefundedOrRevoked(root);
                    return output;
                }

                // An explicit tier wins; with Invalid the tier comes from matching productId
                // against the known permalinks and ids.
                output.ProductTier = productTier == LicenseTier.Invalid
                    ? TierFromPermalink(productId)
                    : productTier;

                // The return value is ignored; a missing or unreadable price leaves 0, which
                // ValidatePurchasePriceCents accepts.
                TryReadPurchasePriceCents(root, out int priceCents);
                output.PurchasePriceCents = priceCents;

                // The price rule is keyed by the tier's configured permalink, or by the raw id
                // when the tier is unknown.
                string expectedPermalink = output.ProductTier == LicenseTier.Enterprise
                    ? EnterprisePermalink
                    : output.ProductTier == LicenseTier.Standard
                        ? StandardPermalink
                        : productId;

                bool priceOk = ValidatePurchasePriceCents(expectedPermalink, priceCents, out string priceMessage);
                output.PriceValid = priceOk;
                if (!priceOk)
                {
                    output.Message = priceMessage;
                    return output;
                }

                output.Message = "Hosted license verified.";
                return output;
            }
            catch (Exception ex)
            {
                // Covers network errors, the 15-second timeout and malformed JSON; the exception
                // text is added after a fixed prefix.
                output.Message = "Gumroad verification failed: " + ex.Message;
                return output;
            }
        }

        /// <summary>
        /// The permalink request is sent only when the product_id request did not report API
        /// success. A primary reply with success but a failed purchase or price check is returned
        /// without trying the permalink.
        /// </summary>
        private static async Task<GumroadLicenseVerifyResult> VerifyWithFallbackAsync(
            string licenseKey,
            string productId,
            string fallbackPermalink,
            LicenseTier productTier,
            bool incrementUses)
        {
            GumroadLicenseVerifyResult primary = await VerifyProductHttpAsync(
                    licenseKey,
                    "product_id",
                    productId,
                    productTier,
                    incrementUses)
                .ConfigureAwait(false);

            if (primary.ApiSuccess)
            {
                return primary;
            }

            string firstMessage = primary.Message;

            GumroadLicenseVerifyResult fallback = await VerifyProductHttpAsync(
                    licenseKey,
                    "product_permalink",
                    fallbackPermalink,
                    productTier,
                    incrementUses)
                .ConfigureAwait(false);

            if (fallback.ApiSuccess)
            {
                return fallback;
            }

            // When both requests fail and the second has no message, the first request's message
            // is kept so the caller still sees a reason.
            if (string.IsNullOrWhiteSpace(fallback.Message))
            {
                fallback.Message = firstMessage;
            }

            return fallback;
        }

        /// <summary>
        /// Enterprise is matched before Standard; a value matching neither gives Invalid.
        /// </summary>
        public static LicenseTier TierFromPermalink(string permalink)
        {
            if (IsEnterprisePermalink(permalink))
            {
                return LicenseTier.Enterprise;
            }

            if (IsStandardPermalink(permalink))
            {
                return LicenseTier.Standard;
            }

            return LicenseTier.Invalid;
        }

        /// <summary>
        /// Matches either the configured permalink or the product id, both reduced by
        /// CanonicalPermalink.
        /// </summary>
        private static bool IsEnterprisePermalink(string permalink) =>
            MatchesPermalink(permalink, EnterprisePermalink) ||
            MatchesPermalink(permalink, EnterpriseProductId);

        private static bool IsStandardPermalink(string permalink) =>
            MatchesPermalink(permalink, StandardPermalink) ||
            MatchesPermalink(permalink, StandardProductId);

        /// <summary>
        /// Prices of 0 or below pass, as do permalinks of unknown products. Standard needs exactly
        /// 3999. Enterprise passes at 2000 or more, because the second comparison covers anything
        /// the first does: 2500 passes, 1999 fails.
        /// </summary>
        public static bool ValidatePurchasePriceCents(string permalink, int priceCents, out string reason)
        {
            reason = string.Empty;

            if (priceCents <= 0)
            {
                return true;
            }

            if (IsStandardPermalink(permalink))
            {
                if (priceCents == StandardPriceCents)
                {
                    return true;
                }

                reason = "This purchase does not match the current Standard price of $"
                    + (StandardPriceCents / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + ".";
                return false;
            }

            if (IsEnterprisePermalink(permalink))
            {
                if (priceCents >= EnterprisePriceCents || priceCents >= EnterpriseUpgradePriceCents)
                {
                    return true;
                }

                reason = "This purchase does not match the current Enterprise price of $"
                    + (EnterprisePriceCents / 100.0).ToString("0.00", CultureInfo.InvariantCulture)
                    + " or the upgrade price of $"
                    + (EnterpriseUpgradePriceCents / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + ".";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries price_cents, price, price_in_cents and amount_cents in that order and stops at the
        /// first one that gives a positive amount; returns false with 0 when there is no purchase
        /// object.
        /// </summary>
        public static bool TryReadPurchasePriceCents(JsonElement root, out int priceCents)
        {
            priceCents = 0;

            if (!root.TryGetProperty("purchase", out JsonElement purchase))
            {
                return false;
            }

            if (purchase.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (TryReadPriceProperty(purchase, "price_cents", out priceCents))
            {
                return true;
            }

            if (TryReadPriceProperty(purchase, "price", out priceCents))
            {
                return true;
            }

            if (TryReadPriceProperty(purchase, "price_in_cents", out priceCents))
            {
                return true;
            }

            if (TryReadPriceProperty(purchase, "amount_cents", out priceCents))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts a JSON number, first as an Int32 and otherwise as a double, or a string holding
        /// a whole number. A decimal string such as "39.99" does not parse and yields false.
        /// </summary>
        private static bool TryReadPriceProperty(JsonElement purchase, string name, out int priceCents)
        {
            priceCents = 0;

            if (!purchase.TryGetProperty(name, out JsonElement element))
            {
                return false;
            }

            if (element.ValueKind == JsonValueKind.Number)
            {
                if (element.TryGetInt32(out int intValue))
                {
                    priceCents = NormalizeCentsAmount(intValue);
                    return priceCents > 0;
                }

                if (element.TryGetDouble(out double dblValue))
                {
                    priceCents = NormalizeCentsAmount(dblValue);
                    return priceCents > 0;
                }
            }

            if (element.ValueKind == JsonValueKind.String)
            {
                string text = element.GetString();
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedInt))
                {
                    priceCents = NormalizeCentsAmount(parsedInt);
                    return priceCents > 0;
                }
            }

            return false;
        }

        /// <summary>
        /// Amounts of 1000 or more are taken as cents and rounded; smaller positive amounts are
        /// taken as dollars. For example, 39.99 becomes 3999, 3999 stays 3999, and 20 becomes 2000,
        /// while 999 becomes 99900. Zero or negative gives 0.
        /// </summary>
        private static int NormalizeCentsAmount(double raw)
        {
            if (raw <= 0)
            {
                return 0;
            }

            if (raw >= 1000)
            {
                return (int)Math.Round(raw);
            }

            return (int)Math.Round(raw * 100.0);
        }

        /// <summary>
        /// Trims whitespace and outer slashes, lower-cases, and keeps only the text after the last
        /// slash, so "l/AbC/" becomes "abc". Blank input gives an empty string.
        /// </summary>
        private static string CanonicalPermalink(string permalink)
        {
            if (string.IsNullOrWhiteSpace(permalink))
            {
                return string.Empty;
            }

            string normalized = permalink.Trim().Trim('/').ToLowerInvariant();
            int lastSlash = normalized.LastIndexOf('/');
            if (lastSlash >= 0 && lastSlash < normalized.Length - 1)
            {
                normalized = normalized.Substring(lastSlash + 1);
            }

            return normalized;
        }

        /// <summary>
        /// Ordinal comparison of the canonical forms, so case, surrounding slashes and URL prefixes
        /// do not matter.
        /// </summary>
        private static bool MatchesPermalink(string candidate, string expected)
        {
            return string.Equals(
                CanonicalPermalink(candidate),
                CanonicalPermalink(expected),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks run in a fixed order (refunded, revoked, disabled, chargeback or dispute, ended
        /// or cancelled subscription), so the first match decides the message. A missing or
        /// non-object purchase fails.
        /// </summary>
        private static bool TryValidatePurchaseState(JsonElement root, out string message)
        {
            message = "Hosted license verified.";

            if (!root.TryGetProperty("purchase", out JsonElement purchase) || purchase.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Refund and revoke flags are read from both the purchase object and the root; the
            // disabled and chargeback flags are read from the purchase object only.
            if (ReadBool(purchase, "refunded") || ReadBool(root, "refunded"))
            {
                message = "This purchase was refunded by the seller and is no longer active.";
                return false;
            }

            if (ReadBool(purchase, "revoked") || ReadBool(root, "revoked"))
            {
                message = "This purchase was revoked by the seller and is no longer active.";
                return false;
            }

            if (ReadBool(purchase, "disabled"))
            {
                message = "Gumroad marked this license as disabled — it is no longer valid for this product.";
                return false;
            }

            if (ReadBool(purchase, "chargebacked") || ReadBool(purchase, "disputed"))
            {
                message = "This purchase had a chargeback and is no longer active.";
                return false;
            }

            // Any non-blank string counts, whatever date it holds; null or non-string values are
            // ignored.
            if (HasNonEmptyString(purchase, "subscription_ended_at") || HasNonEmptyString(purchase, "subscription_cancelled_at"))
            {
                message = "This purchase has expired. Renew on Gumroad to continue using hosted licensing.";
                return false;
            }

            return true;
        }

        private static bool HasNonEmptyString(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement value))
            {
                return false;
            }

            return value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString());
        }

        /// <summary>
        /// Root flags are checked first, so they count even when the purchase object is missing.
        /// </summary>
        private static bool ReadPurchaseRefundedOrRevoked(JsonElement root)
        {
            if (ReadBool(root, "refunded") || ReadBool(root, "revoked"))
            {
                return true;
            }

            if (!root.TryGetProperty("purchase", out JsonElement purchase) || purchase.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            return ReadBool(purchase, "refunded") || ReadBool(purchase, "revoked");
        }

        private static bool ReadApiDisabled(JsonElement root) =>
            ReadBool(root, "disabled") ||
            (root.TryGetProperty("purchase", out JsonElement purchase)
                && purchase.ValueKind == JsonValueKind.Object
                && ReadBool(purchase, "disabled"));

        /// <summary>
        /// Case-insensitive substring test; "refund" also matches "refunded".
        /// </summary>
        private static bool IsLicenseDisabledMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            return message.IndexOf("disabled", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("revoked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("refund", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Missing, non-integer or unparseable uses values all give 0. String values are parsed
        /// with the current culture's integer rules.
        /// </summary>
        private static int ParseUses(JsonElement root)
        {
            if (!root.TryGetProperty("uses", out JsonElement usesElement))
            {
                return 0;
            }

            if (usesElement.ValueKind == JsonValueKind.Number)
            {
                if (usesElement.TryGetInt32(out int value))
                {
                    return value;
                }
            }

            if (usesElement.ValueKind == JsonValueKind.String)
            {
                string text = usesElement.GetString();
                if (int.TryParse(text, out int parsed))
                {
                    return parsed;
                }
            }

            return 0;
        }

        /// <summary>
        /// True only for a JSON true or a string equal to "true" ignoring case; numbers such as 1
        /// give false.
        /// </summary>
        private static bool ReadBool(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement value))
            {
                return false;
            }

            if (value.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                string text = value.GetString();
                return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Returns an empty string rather than null for missing or non-string values, so callers
        /// can test with IsNullOrWhiteSpace.
        /// </summary>
        private static string ReadStringProperty(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement value))
            {
                return string.Empty;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                return value.GetString() ?? string.Empty;
            }

            return string.Empty;
        }
    }

    /// <summary>License cache file names for Standard and Enterprise.</summary>
    public static class EditionLicenseCache
    {
        public const string StandardFileName = "license_standard_v5.dat";
        public const string EnterpriseFileName = "license_enterprise_v5.dat";
        public const string DevFileName = "license_dev_v5.dat";

        /// <summary>
        /// Always returns the Enterprise file name, whichever edition is licensed.
        /// </summary>
        public static string GetCacheFileName()
        {
            return EnterpriseFileName;
        }
    }
}
