/*
 * Keeps a per-user licence lease on disk. FinalizeActivationAsync asks the hosted seat check to
 * accept a key. Only if the check accepts it does it write a lease as JSON through
 * LeasePayloadJsonConverter. Evaluate later reads that file and allows the program when it holds a
 * non-blank key, treating a missing or unreadable file as no licence. Both methods locate the file
 * through GetLeaseFilePath.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using App.Text;
using CaldaRel;

namespace ZalreLor {
public class LicenseDecision {
    private bool allowed;

    public bool Allowed {
        get { return this.allowed; }

        set { this.allowed = value; }
    }

    public string Message {
        get { return message; }

        set { message = value; }
    }

    private string message = string.Empty;
}

[JsonConverter(typeof(LeasePayloadJsonConverter))]
public class LeasePayload {
    [JsonPropertyName("LicenseKey")]
    public string LicenseKey { get; set; } = string.Empty;

    [JsonPropertyName("InstanceId")]
    public string InstanceId { get; set; } = string.Empty;

    [JsonPropertyName("Hwid")]
    public string Hwid { get; set; } = string.Empty;

    [JsonPropertyName("Tier")]
    public string Tier { get; set; } = StringTable.StringAt45();

    [JsonPropertyName("LastVerifiedUtc")]
    public DateTime LastVerifiedUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("PayloadSignature")]
    public string PayloadSignature { get; set; } = string.Empty;
}

public sealed class LeasePayloadJsonConverter : JsonConverter<LeasePayload> {
    public override LeasePayload Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        // A JSON null yields a null lease, which Evaluate treats as no licence.
        if (reader.TokenType == JsonTokenType.Null) {
            return null;
        }

        using (var doc = JsonDocument.ParseValue(ref reader)) {
            var root = doc.RootElement;
            // Because this converter handles the whole type, fields are looked up by the keys
            // given here rather than by the JsonPropertyName attributes on LeasePayload.
            var payload = new LeasePayload
            {
                LicenseKey = StationJson.ReadString(root, StringTable.StringAt46()),
                InstanceId = StationJson.ReadString(root, StringTable.StringAt47()),
                Hwid = StationJson.ReadString(root, StringTable.StringAt48()),
                Tier = StationJson.ReadString(root, StringTable.StringAt49()),
                LastVerifiedUtc = StationJson.ReadDateTime(root, StringTable.StringAt50()),
                PayloadSignature = StationJson.ReadString(root, StringTable.StringAt51())
            };
            // A blank tier falls back to the same default the property starts with, so a lease
            // read from disk always has a tier.
            if (string.IsNullOrWhiteSpace(payload.Tier)) {
                payload.Tier = StringTable.StringAt45();
            }
            return payload;
        }
    }

    public override void Write(Utf8JsonWriter writer, LeasePayload value, JsonSerializerOptions options) {
        writer.WriteStartObject();
        if (value != null) {
            writer.WriteString(StringTable.StringAt46(), value.LicenseKey ?? StringTable.StringAt52());
            writer.WriteString(StringTable.StringAt47(), value.InstanceId ?? StringTable.StringAt52());
            writer.WriteString(StringTable.StringAt48(), value.Hwid ?? StringTable.StringAt52());
            writer.WriteString(StringTable.StringAt49(), value.Tier ?? StringTable.StringAt45());
            // The time is converted to UTC before formatting with the invariant culture, so local
            // and UTC values of the same instant give the same text.
            writer.WriteString(StringTable.StringAt50(), value.LastVerifiedUtc.ToUniversalTime()
                .ToString(StringTable.StringAt53(), System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteString(StringTable.StringAt51(), value.PayloadSignature ?? StringTable.StringAt52());
        }

        writer.WriteEndObject();
    }
}

/// <summary>
/// The licence gate: a lease is saved only after the hosted seat check accepts the key, and the
/// program runs only while such a lease is on this computer.
/// </summary>
public static class LicenseGate {
    public static async Task<bool> FinalizeActivationAsync(string licenseKey, LicenseTier tier, IWin32Window owner) {
        // Any tier other than Enterprise is checked against the standard product.
        string permalink = tier == LicenseTier.Enterprise ? LicenseValidator.EnterprisePermalink : LicenseValidator.StandardPermalink;
        // This call passes incrementUses as true. A rejected seat returns false before anything is
        // written.
        var seat = await LicenseValidator.Shared.VerifyProductSeatAsync(licenseKey, permalink, incrementUses: true);
        if (!seat.IsValid) {
            return false;
        }

        // Only the key, tier and time are set, and the other fields keep their empty defaults. A
        // null key is stored as an empty string.
        var lease = new LeasePayload {
            LicenseKey = (licenseKey ?? string.Empty).Trim(),
            Tier = tier.ToString(),
            LastVerifiedUtc = DateTime.UtcNow
        };
        string path = GetLeaseFilePath();
        // The folder is created first because WriteAllText fails when the directory is missing. An
        // existing lease is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, StationJson.Serialize(lease));
        return true;
    }

    public static LicenseDecision Evaluate() {
        // Only I/O, access and JSON errors are swallowed, and any other exception reaches the
        // caller.
        try {
            string path = GetLeaseFilePath();
            LeasePayload lease = File.Exists(path) ? StationJson.Deserialize<LeasePayload>(File.ReadAllText(path)) : null;
            // Only a non-blank key is checked, and tier and LastVerifiedUtc are not consulted.
            if (lease != null && !string.IsNullOrWhiteSpace(lease.LicenseKey)) {
                return new LicenseDecision { Allowed = true };
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException) {
            // An unreadable lease counts as none.
        }

        return new LicenseDecision { Allowed = false, Message = "No licence is activated on this computer." };
    }

    /// <summary>
    /// The file sits under a fixed subfolder of the user's local application data folder, with the
    /// name supplied by EditionLicenseCache.
    /// </summary>
    private static string GetLeaseFilePath() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreLor",
            EditionLicenseCache.GetCacheFileName());
    }
} }
