/*
 * Converts the station's records to and from JSON. Serialize and Deserialize check the value
 * against a fixed set of types: archive rows and lists of them, vector rows and lists of them,
 * lease payloads and string lists. Those go to ZalreLorJsonContext. Anything else is written by a
 * hand-built Utf8JsonWriter walk, or read by the generic JsonSerializer with the shared Options.
 * ArchiveQsoRecordJsonConverter reads rows through the StationJson lookup helpers, which match
 * keys without regard to case. Instead of failing, those helpers fall back to empty strings, zero,
 * the current UTC time or a new Guid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreLor
{
    /// <summary>JSON helpers for QSO vectors, archive log rows, and leases — AOT-safe (source-generated context for core types).</summary>
    public static class StationJson
    {
        /// <summary>
        /// Built once and shared, but only the fallback in Deserialize passes it. Its
        /// case-insensitive names and converters therefore don't reach the typed paths or
        /// SerializeLoose, and its indenting never applies to SerializeLoose output.
        /// </summary>
        private static readonly JsonSerializerOptions Options = CreateOptions();

        private static JsonSerializerOptions CreateOptions()
        {
            return new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                WriteIndented = true,
                Converters =
                {
                     new ArchiveQsoRecordJsonConverter(),
                     new LeasePayloadJsonConverter()
                }
            };
        }

        /// <summary>
        /// Tests the runtime value, not T, so a List&lt;ArchiveQsoRecord&gt; passed as object still
        /// takes the typed path. Lists are tested before single rows. Anything unmatched, including
        /// null and lists of other element types, goes to SerializeLoose; null, for example,
        /// becomes the text null.
        /// </summary>
        public static string Serialize<T>(T value)
        {
            if (value is List<ArchiveQsoRecord> archiveList)
            {
                return JsonSerializer.Serialize(archiveList, ZalreLorJsonContext.Default.ListArchiveQsoRecord);
            }

            if (value is ArchiveQsoRecord archive)
            {
                return JsonSerializer.Serialize(archive, ZalreLorJsonContext.Default.ArchiveQsoRecord);
            }

            if (value is List<QsoVectorRecord> list)
            {
                return JsonSerializer.Serialize(list, ZalreLorJsonContext.Default.ListQsoVectorRecord);
            }

            if (value is QsoVectorRecord rec)
            {
                return JsonSerializer.Serialize(rec, ZalreLorJsonContext.Default.QsoVectorRecord);
            }

            if (value is LeasePayload lp)
            {
                return JsonSerializer.Serialize(lp, ZalreLorJsonContext.Default.LeasePayload);
            }

            if (value is List<string> strs)
            {
                return JsonSerializer.Serialize(strs, ZalreLorJsonContext.Default.ListString);
            }

            return SerializeLoose(value);
        }

        /// <summary>Lightweight JSON for dynamic dictionaries / short arrays.</summary>
        public static string SerializeLoose(object value)
        {
            // The writer is flushed and closed before ms.ToArray so no buffered bytes are missing
            // from the string. It is built without options, so this output is compact, not
            // indented.
            using (MemoryStream ms = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(ms))
                {
                    WriteLoose(writer, value);
                    writer.Flush();
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// The order of tests matters. A string is caught before IEnumerable, which would otherwise
        /// write it as an array of one-character strings. Dictionary&lt;string, object&gt; is
        /// caught before IEnumerable so it becomes an object rather than an array of pairs.
        /// </summary>
        private static void WriteLoose(Utf8JsonWriter writer, object value)
        {
            if (writer == null)
            {
                return;
            }

            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            if (value is string s)
            {
                writer.WriteStringValue(s);
                return;
            }

            if (value is bool b)
            {
                writer.WriteBooleanValue(b);
                return;
            }

            // Every integer type widens to long; a ulong above long.MaxValue makes Convert.ToInt64
            // throw OverflowException.
            if (value is int || value is long || value is short || value is byte ||
                value is sbyte || value is uint || value is ulong || value is ushort)
            {
                writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                return;
            }

            // Floats and decimals pass through double, so a decimal keeps only double precision. A
            // float shows its binary value: 0.1f is written as about 0.10000000149011612.
            if (value is double || value is float || value is decimal)
            {
                writer.WriteNumberValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                return;
            }

            if (value is JsonElement je)
            {
                je.WriteTo(writer);
                return;
            }

            // Only this exact dictionary type becomes a JSON object. A Dictionary<string, string>,
            // for instance, falls to the IEnumerable branch, and the fallback writes each
            // KeyValuePair as a string.
            if (value is Dictionary<string, object> dict)
            {
                writer.WriteStartObject();
                foreach (KeyValuePair<string, object> kv in dict)
                {
                    writer.WritePropertyName(kv.Key ?? string.Empty);
                    WriteLoose(writer, kv.Value);
                }

                writer.WriteEndObject();
                return;
            }

            if (value is IEnumerable seq)
            {
                writer.WriteStartArray();
                foreach (object item in seq)
                {
                    WriteLoose(writer, item);
                }

                writer.WriteEndArray();
                return;
            }

            // Any other value, such as a DateTime or Guid, is written as its invariant-culture
            // text inside a JSON string.
            writer.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
        }

        /// <summary>
        /// Unlike Serialize, this compares T exactly, so a subclass or an interface such as
        /// IList&lt;QsoVectorRecord&gt; goes to the generic fallback with Options. Null, empty or
        /// whitespace input returns default(T) without parsing; malformed JSON still throws from
        /// JsonSerializer.
        /// </summary>
        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }

            Type t = typeof(T);
            if (t == typeof(List<ArchiveQsoRecord>))
            {
                return (T)(object)JsonSerializer.Deserialize(json, ZalreLorJsonContext.Default.ListArchiveQsoRecord);
            }

            if (t == typeof(ArchiveQsoRecord))
            {
                return (T)(object)JsonSerializer.Deserialize(json, ZalreLorJsonContext.Default.ArchiveQsoRecord);
            }

            if (t == typeof(List<QsoVectorRecord>))
            {
                return (T)(object)JsonSerializer.Deserialize(json, ZalreLorJsonContext.Default.ListQsoVectorRecord);
            }

            if (t == typeof(QsoVectorRecord))
            {
                return (T)(object)JsonSerializer.Deserialize(json, ZalreLorJsonContext.Default.QsoVectorRecord);
            }

            if (t == typeof(LeasePayload))
            {
                return (T)(object)JsonSerializer.Deserialize(json, ZalreLorJsonContext.Default.LeasePayload);
            }

            if (t == typeof(List<string>))
            {
                return (T)(object)JsonSerializer.Deserialize(json, ZalreLorJsonContext.Default.ListString);
            }

            return JsonSerializer.Deserialize<T>(json, Options);
        }

        public static List<T> DeserializeList<T>(string json)
        {
            // Turns both blank input and a JSON null into an empty list, so callers never get null
            // from here.
            return Deserialize<List<T>>(json) ?? new List<T>();
        }

        /// <summary>
        /// Tries each name in order and returns the first property found holding a string, number
        /// or boolean. A property holding null, an object or an array is passed over, so a later
        /// alias can still match. Numbers keep their raw JSON text, so 14.0740 stays "14.0740", and
        /// booleans come back as "True" or "False". With no match the result is empty, never null.
        /// </summary>
        internal static string ReadString(JsonElement el, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                JsonElement v;
                if (TryGetPropertyIgnoreCase(el, names[i], out v))
                {
                    if (v.ValueKind == JsonValueKind.String)
                    {
                        return v.GetString() ?? string.Empty;
                    }

                    if (v.ValueKind == JsonValueKind.Number || v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
                    {
                        return v.ToString();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Empty or missing input ends at DateTime.UtcNow rather than failing, so a row without a
        /// time gets the moment it was read.
        /// </summary>
        internal static DateTime ReadDateTime(JsonElement el, params string[] names)
        {
            string raw = ReadString(el, names);
            DateTime parsed;
            // RoundtripKind keeps any zone marker. Text ending in Z or an offset is converted to
            // UTC, while text with no marker is only labelled UTC, so its clock digits stay as
            // written.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
            {
                return parsed.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc) : parsed.ToUniversalTime();
            }

            // Second chance for formats that only the current culture accepts. AssumeUniversal
            // reads the digits as UTC but returns local time, which ToUniversalTime shifts back.
            if (DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal, out parsed))
            {
                return parsed.ToUniversalTime();
            }

            return DateTime.UtcNow;
        }

        /// <summary>
        /// A missing or unparsable value yields a fresh random Guid on every call, so the same bad
        /// input never maps to a stable id.
        /// </summary>
        internal static Guid ReadGuid(JsonElement el, params string[] names)
        {
            Guid g;
            if (Guid.TryParse(ReadString(el, names), out g))
            {
                return g;
            }

            return Guid.NewGuid();
        }

        /// <summary>
        /// Numbers stored as strings are accepted only in invariant form: "14.074" parses, but
        /// "14,074" does not and the next name is tried. The 0 fallback can't be told apart from a
        /// real zero.
        /// </summary>
        internal static double ReadDouble(JsonElement el, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                JsonElement v;
                if (TryGetPropertyIgnoreCase(el, names[i], out v))
                {
                    if (v.ValueKind == JsonValueKind.Number)
                    {
                        return v.GetDouble();
                    }

                    double parsed;
                    if (v.ValueKind == JsonValueKind.String &&
                        double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                    {
                        return parsed;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// The exact-case TryGetProperty runs first; only on a miss does it scan every property.
        /// The scan returns the first case-insensitive match in document order: with keys "CALL"
        /// then "Call" and a lookup of "call", "CALL" wins. Any non-object element gives false and
        /// a default value.
        /// </summary>
        internal static bool TryGetPropertyIgnoreCase(JsonElement el, string name, out JsonElement value)
        {
            if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out value))
            {
                return true;
            }

            if (el.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty prop in el.EnumerateObject())
                {
                    if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        value = prop.Value;
                        return true;
                    }
                }
            }

            value = default(JsonElement);
            return false;
        }
    }

    /// <summary>Persistent vector row (tactical map).</summary>
    public class QsoVectorRecord
    {
        /// <summary>
        /// The initializer gives each instance a new id, so JSON without an id still yields a
        /// distinct one.
        /// </summary>
        [JsonPropertyName("id")]
        public Guid Id { get; set; } = Guid.NewGuid();

        [JsonPropertyName("operatorCall")]
        public string OperatorCall { get; set; } = string.Empty;

        [JsonPropertyName("homeGrid")]
        public string HomeGrid { get; set; } = string.Empty;

        [JsonPropertyName("targetCall")]
        public string TargetCall { get; set; } = string.Empty;

        [JsonPropertyName("targetGrid")]
        public string TargetGrid { get; set; } = string.Empty;

        [JsonPropertyName("band")]
        public string Band { get; set; } = string.Empty;

        [JsonPropertyName("mode")]
        public string Mode { get; set; } = string.Empty;

        [JsonPropertyName("antennaUsed")]
        public string AntennaUsed { get; set; } = string.Empty;

        /// <summary>Field logging UTC.</summary>
        [JsonPropertyName("timestampUtc")]
        public DateTime TimestampUtc { get; set; }

        /// <summary>
        /// Call and Callsign are aliases of TargetCall, so when written all three keys carry the
        /// same text. When read, a non-blank value is trimmed and upper-cased into TargetCall,
        /// while a blank leaves it alone. Properties are set in JSON order, so a later alias
        /// overrides an earlier targetCall: "targetCall":"x" followed by "call":" k1abc " leaves
        /// K1ABC.
        /// </summary>
        [JsonPropertyName("call")]
        public string Call
        {
            get => TargetCall ?? string.Empty;
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    TargetCall = value.Trim().ToUpperInvariant();
                }
            }
        }

        /// <summary>
        /// Same rule as Call. Its key keeps a capital C, which matters only when the options in use
        /// compare names case-sensitively.
        /// </summary>
        [JsonPropertyName("Callsign")]
        public string Callsign
        {
            get => TargetCall ?? string.Empty;
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    TargetCall = value.Trim().ToUpperInvariant();
                }
            }
        }

        /// <summary>
        /// Coordinates default to 0, so a row without them sits at latitude 0, longitude 0 rather
        /// than being marked as missing.
        /// </summary>
        [JsonPropertyName("homeLat")]
        public double HomeLat { get; set; }

        [JsonPropertyName("homeLon")]
        public double HomeLon { get; set; }

        [JsonPropertyName("targetLat")]
        public double TargetLat { get; set; }

        [JsonPropertyName("targetLon")]
        public double TargetLon { get; set; }
    }

    /// <summary>Archive log row, read and written by ArchiveQsoRecordJsonConverter under its own keys.</summary>
    [JsonConverter(typeof(ArchiveQsoRecordJsonConverter))]
    public class ArchiveQsoRecord
    {
        /// <summary>
        /// None of these property names is used as a JSON key; the converter maps each to its own
        /// lower-case key, and Callsign is stored under call.
        /// </summary>
        public string Date { get; set; } = string.Empty;

        public string Time { get; set; } = string.Empty;

        public string Callsign { get; set; } = string.Empty;

        public string Band { get; set; } = string.Empty;

        public string Freq { get; set; } = string.Empty;

        public string Mode { get; set; } = string.Empty;

        public string RST { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Grid { get; set; } = string.Empty;

        public string Country { get; set; } = string.Empty;

        public string Bearing { get; set; } = string.Empty;

        public string Address { get; set; } = string.Empty;

        public string City { get; set; } = string.Empty;

        public string State { get; set; } = string.Empty;

        public string Email { get; set; } = string.Empty;

        public string Sent { get; set; } = string.Empty;

        public string Rcvd { get; set; } = string.Empty;

        public string LatLon { get; set; } = string.Empty;

        public string Notes { get; set; } = string.Empty;

        public string QSL { get; set; } = string.Empty;

        public string QRZ { get; set; } = string.Empty;

        public string Eqsl { get; set; } = string.Empty;

        public string Lotw { get; set; } = string.Empty;

        public string Antenna { get; set; } = string.Empty;
    }

    /// <summary>Named by ZalreLorJsonContext; nothing reads a member of it.</summary>
    public class VaultArchiveDisplayRecord
    {
    }

    /// <summary>JSON converter for archive log rows.</summary>
    public sealed class ArchiveQsoRecordJsonConverter : JsonConverter<ArchiveQsoRecord>
    {
        /// <summary>
        /// JsonDocument.ParseValue consumes the whole value and leaves the reader after it, as a
        /// converter must. The document is disposed once the fields are copied out as strings. A
        /// missing key gives an empty string, and a non-object value such as a bare string yields a
        /// row with only Date and Time filled.
        /// </summary>
        public override ArchiveQsoRecord Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            using (JsonDocument doc = JsonDocument.ParseValue(ref reader))
            {
                JsonElement root = doc.RootElement;
                ArchiveQsoRecord rec = new ArchiveQsoRecord();
                rec.Date = StationJson.ReadString(root, "date");
                rec.Time = StationJson.ReadString(root, "time");
                rec.Callsign = StationJson.ReadString(root, "call");
                rec.Band = StationJson.ReadString(root, "band");
                rec.Freq = StationJson.ReadString(root, "freq");
                rec.Mode = StationJson.ReadString(root, "mode");
                rec.RST = StationJson.ReadString(root, "rst");
                rec.Name = StationJson.ReadString(root, "name");
                rec.Grid = StationJson.ReadString(root, "grid");
                rec.Country = StationJson.ReadString(root, "country");
                rec.Bearing = StationJson.ReadString(root, "bearing");
                rec.Address = StationJson.ReadString(root, "address");
                rec.City = StationJson.ReadString(root, "city");
                rec.State = StationJson.ReadString(root, "state");
                rec.Email = StationJson.ReadString(root, "email");
                rec.Sent = StationJson.ReadString(root, "sent");
                rec.Rcvd = StationJson.ReadString(root, "rcvd");
                rec.LatLon = StationJson.ReadString(root, "latLon");
                rec.Notes = StationJson.ReadString(root, "notes");
                rec.QSL = StationJson.ReadString(root, "qsl");
                rec.QRZ = StationJson.ReadString(root, "qrz");
                rec.Eqsl = StationJson.ReadString(root, "eqsl");
                rec.Lotw = StationJson.ReadString(root, "lotw");
                rec.Antenna = StationJson.ReadString(root, "antenna");
                // A blank date becomes today's UTC date as eight digits in year, month, day order.
                if (string.IsNullOrWhiteSpace(rec.Date))
                {
                    // The invariant culture keeps the Gregorian digits whatever the current
                    // calendar is.
                    rec.Date = DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                }

                // A blank time becomes the current UTC time as six digits on a 24-hour clock:
                // 5:07:09 pm gives 170709.
                if (string.IsNullOrWhiteSpace(rec.Time))
                {
                    rec.Time = DateTime.UtcNow.ToString("HHmmss", CultureInfo.InvariantCulture);
                }

                return rec;
            }
        }

        /// <summary>
        /// Writes all 24 keys in a fixed order and turns null fields into empty strings, so every
        /// key is always present. A null row handed to this method becomes an empty object rather
        /// than JSON null.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, ArchiveQsoRecord value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            if (value != null)
            {
                writer.WriteString("date", value.Date ?? string.Empty);
                writer.WriteString("time", value.Time ?? string.Empty);
                writer.WriteString("call", value.Callsign ?? string.Empty);
                writer.WriteString("band", value.Band ?? string.Empty);
                writer.WriteString("freq", value.Freq ?? string.Empty);
                writer.WriteString("mode", value.Mode ?? string.Empty);
                writer.WriteString("rst", value.RST ?? string.Empty);
                writer.WriteString("name", value.Name ?? string.Empty);
                writer.WriteString("grid", value.Grid ?? string.Empty);
                writer.WriteString("country", value.Country ?? string.Empty);
                writer.WriteString("bearing", value.Bearing ?? string.Empty);
                writer.WriteString("address", value.Address ?? string.Empty);
                writer.WriteString("city", value.City ?? string.Empty);
                writer.WriteString("state", value.State ?? string.Empty);
                writer.WriteString("email", value.Email ?? string.Empty);
                writer.WriteString("sent", value.Sent ?? string.Empty);
                writer.WriteString("rcvd", value.Rcvd ?? string.Empty);
                writer.WriteString("latLon", value.LatLon ?? string.Empty);
                writer.WriteString("notes", value.Notes ?? string.Empty);
                writer.WriteString("qsl", value.QSL ?? string.Empty);
                writer.WriteString("qrz", value.QRZ ?? string.Empty);
                writer.WriteString("eqsl", value.Eqsl ?? string.Empty);
                writer.WriteString("lotw", value.Lotw ?? string.Empty);
                writer.WriteString("antenna", value.Antenna ?? string.Empty);
            }

            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// IsConfigured needs a non-blank CallSign and coordinates that
    /// MaidenheadLocator.IsValidCoordinate accepts; nothing here checks CallSign beyond blankness.
    /// </summary>
    public class DynamicOperatorProfile
    {
        public string CallSign { get; set; } = string.Empty;

        public string GridSquare { get; set; } = string.Empty;

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public string AntennaProfile { get; set; } = AntennaBeamConfig.DefaultAntennaProfile;

        public double BeamwidthDegrees { get; set; } = 28;

        public bool HasValidHomeCoordinates => MaidenheadLocator.IsValidCoordinate(Latitude, Longitude);

        public bool IsConfigured => !string.IsNullOrWhiteSpace(CallSign) && HasValidHomeCoordinates;
    }

    /// <summary>
    /// Holds computed values side by side; nothing here derives the bearings or distances, or keeps
    /// DistanceMi and DistanceKm in step.
    /// </summary>
    public class TacticalVectorEntry
    {
        public string CallSign { get; set; } = string.Empty;

        public string GridSquare { get; set; } = string.Empty;

        public double TargetLat { get; set; }

        public double TargetLon { get; set; }

        public double ShortPathDeg { get; set; }

        public double LongPathDeg { get; set; }

        public double DistanceMi { get; set; }

        public double DistanceKm { get; set; }

        public string Band { get; set; } = string.Empty;

        public string Mode { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to the moment of construction, unlike QsoVectorRecord.TimestampUtc, which stays
        /// DateTime.MinValue unless set.
        /// </summary>
        public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    }
}
