/*
 * Defines the JSON shape of a pattern stream payload: two lists, session and archive, of items
 * holding a call, band, antenna and a latitude and longitude. System.Text.Json attributes fix the
 * key names, and both the "call" and "Callsign" keys read and write the same stored call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Forms;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Media;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using App.Text;

namespace ZalreLor
{
    public class PatternStreamItem
    {
        [JsonPropertyName("call")]
        public string Call { get; set; } = StringTable.StringAt52();

        [JsonPropertyName("band")]
        public string Band { get; set; } = StringTable.StringAt52();

        [JsonPropertyName("antenna")]
        public string Antenna { get; set; } = StringTable.StringAt52();

        /// <summary>
        /// An alias for Call. The getter falls back to the table string when Call is null; the
        /// setter ignores null or blank input and stores it trimmed and upper-cased, so " k1abc "
        /// becomes "K1ABC". Serialising writes both keys with the same value.
        /// </summary>
        [JsonPropertyName("Callsign")]
        public string Callsign
        {
            get => Call ?? StringTable.StringAt52();
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    Call = value.Trim().ToUpperInvariant();
                }
            }
        }

        /// <summary>
        /// A missing coordinate stays 0.
        /// </summary>
        [JsonPropertyName("lat")]
        public double Lat { get; set; } = 0;

        [JsonPropertyName("lon")]
        public double Lon { get; set; } = 0;
    }

    public class PatternStreamPayload
    {
        /// <summary>
        /// Both lists start empty, so a payload that omits a key still yields a list to iterate.
        /// </summary>
        [JsonPropertyName("session")]
        public List<PatternStreamItem> Session { get; set; } = new List<PatternStreamItem>();

        [JsonPropertyName("archive")]
        public List<PatternStreamItem> Archive { get; set; } = new List<PatternStreamItem>();
    }
}
