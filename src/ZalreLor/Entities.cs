/*
 * Holds plain records for contacts and cluster spots, plus two static helpers that turn DX cluster
 * text lines into spots. SpectrumScopeClusterRenderer parses lines or dashboard entries into a
 * shared dictionary keyed by call. It later draws those spots as labelled markers over a spectrum
 * area and stores each label's rectangle back on its spot. SpectrumClusterDiagnosticsAndNormalizer
 * parses the same kind of lines into standalone SpectrumDxSpot objects without storing them, and
 * maps frequencies to bands and to pixel positions. Both parsers scale a frequency to kHz by its
 * magnitude first and reject results outside 1800 to 450000 kHz.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Linq;
using System.Text.RegularExpressions;
using System.Media;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Globalization;
using System.Drawing;
using System.Drawing.Drawing2D;
using App.Text;

namespace ZalreLor
{
    /// <summary>
    /// Plain record of one contact with the target position, the short and long path bearings and
    /// distances in two units; nothing here computes them, so any numeric field a caller leaves
    /// unset stays 0.
    /// </summary>
    public class VectorContactRecord
    {
        public string CallSign { get; set; } = string.Empty;
        public string GridSquare { get; set; } = string.Empty;
        public string Band { get; set; } = StringTable.StringAt707();
        public string Mode { get; set; } = StringTable.StringAt882();
        /// <summary>
        /// The default timestamp is taken when the object is constructed, not when it is logged or
        /// saved.
        /// </summary>
        public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
        public double TargetLat { get; set; }
        public double TargetLon { get; set; }
        public double ShortPathBearing { get; set; }
        public double LongPathBearing { get; set; }
        public double DistanceMiles { get; set; }
        public double DistanceKm { get; set; }
    }

    public static class ZalreLorManualDocumentation
    {
        /// <summary>
        /// Returns the whole manual as one string from the string table; nothing is cached or
        /// formatted here.
        /// </summary>
        public static string GetManualText() => StringTable.StringAt2884();
    }

    /// <summary>
    /// One spot as held in the renderer's shared dictionary; DrawLiveClusterSpotsOnSpectrum
    /// overwrites HitBox on every pass in which the spot is drawn.
    /// </summary>
    public class LiveSpectrumSpot
    {
        public string DxCall { get; set; } = string.Empty;
        public string SpotterCall { get; set; } = string.Empty;
        public double FrequencyKhz { get; set; }
        public string Mode { get; set; } = StringTable.StringAt882();
        public string GridSquare { get; set; } = string.Empty;
        /// <summary>
        /// Default only; both producers below replace it with a number derived from the call sign's
        /// hash, not from any received report.
        /// </summary>
        public int EstimatedSnrDb { get; set; } = 18;
        public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Label rectangle as last drawn, in the coordinates of the Graphics passed to the draw
        /// method; it stays empty until the spot is first drawn and keeps its old value on passes
        /// where the spot is not drawn.
        /// </summary>
        public RectangleF HitBox { get; set; }
    }

    public static class SpectrumScopeClusterRenderer
    {
        /// <summary>
        /// Latest spot per DX call, with calls compared case-insensitively. Nothing in this class
        /// removes an entry; a newer spot for the same call replaces the older one. Being
        /// concurrent, it can be filled and read from different threads without extra locking.
        /// </summary>
        private static readonly ConcurrentDictionary<string, LiveSpectrumSpot> ActiveSpots = new ConcurrentDictionary<string, LiveSpectrumSpot>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A match is read as spotter in group 1, frequency in group 2, DX call in group 3 and
        /// comment in group 4.
        /// </summary>
        private static readonly Regex DxLineRegex = new Regex(StringTable.StringAt2887(),
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Backfill lines are read in a different group order: frequency, DX call, comment, then
        /// spotter.
        /// </summary>
        private static readonly Regex BackfillLineRegex = new Regex(StringTable.StringAt2888(),
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Group 1 of a match is taken as the grid square and upper-cased.
        /// </summary>
        private static readonly Regex GridRegex = new Regex(StringTable.StringAt2889(),
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Scales by magnitude: above 1,000,000 is taken as Hz, below 1000 as MHz, anything between
        /// as already kHz. For example 14074000 gives 14074, 14.074 gives 14074, and 14074 stays
        /// 14074; zero or negative gives 0, which the parsers' 1800 kHz lower bound rejects.
        /// </summary>
        public static double NormalizeToKhz(double freq)
        {
            if (freq <= 0) return 0;
            if (freq > 1000000) return freq / 1000.0;
            if (freq < 1000) return freq * 1000.0;
            return freq;
        }

        /// <summary>
        /// Tries the standard layout, then the backfill layout only if the standard one does not
        /// match, validates the frequency, builds a spot and stores it under its DX call. Returns
        /// false with parsedSpot null for blank, unmatched or out-of-range lines; a standard match
        /// with an unreadable frequency is not retried as backfill.
        /// </summary>
        public static bool ProcessIncomingClusterLine(string rawLine, out LiveSpectrumSpot parsedSpot)
        {
            parsedSpot = null;
            if (string.IsNullOrWhiteSpace(rawLine)) return false;

            string cleanLine = rawLine.Trim();
            string parsedDx = null, parsedSpotter = null, parsedFreqStr = null, parsedComment = null;

            Match dxMatch = DxLineRegex.Match(cleanLine);
            if (dxMatch.Success)
            {
                parsedSpotter = dxMatch.Groups[1].Value.Trim();
                parsedFreqStr = dxMatch.Groups[2].Value.Trim();
                parsedDx = dxMatch.Groups[3].Value.Trim().ToUpperInvariant();
                parsedComment = dxMatch.Groups[4].Value.Trim();
            }
            else
            {
                Match backfillMatch = BackfillLineRegex.Match(cleanLine);
                if (backfillMatch.Success)
                {
                    parsedFreqStr = backfillMatch.Groups[1].Value.Trim();
                    parsedDx = backfillMatch.Groups[2].Value.Trim().ToUpperInvariant();
                    parsedComment = backfillMatch.Groups[3].Value.Trim();
                    parsedSpotter = backfillMatch.Groups[4].Value.Trim();
                }
            }

            // Both a call and a frequency text are required; a line matching neither pattern
            // leaves them null and stops here.
            if (string.IsNullOrEmpty(parsedDx) || string.IsNullOrEmpty(parsedFreqStr)) return false;

            // Invariant culture makes a dot the decimal separator on any machine locale;
            // NumberStyles.Any also admits a comma as a thousands separator.
            if (!double.TryParse(parsedFreqStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double rawFreq))
                return false;

            double cleanKhz = NormalizeToKhz(rawFreq);
            // Example: 14.074 normalizes to 14074 and passes, while 0.5 becomes 500 kHz and is
            // dropped.
            if (cleanKhz < 1800 || cleanKhz > 450000) return false;

            string extractedGrid = string.Empty;
            // The grid square is looked for only in the comment; without a match the spot keeps an
            // empty grid.
            Match gridMatch = GridRegex.Match(parsedComment ?? string.Empty);
            if (gridMatch.Success) extractedGrid = gridMatch.Groups[1].Value.ToUpperInvariant();

            // SNR is 15 plus the absolute hash modulo 22, that is 0 to 21, so it lies between 15
            // and 36 dB and repeats for the same call within one run.
            parsedSpot = new LiveSpectrumSpot
            {
                DxCall = parsedDx,
                SpotterCall = parsedSpotter ?? StringTable.StringAt2885(),
                FrequencyKhz = cleanKhz,
                Mode = DetectMode(cleanKhz, parsedComment),
                GridSquare = extractedGrid,
                EstimatedSnrDb = 15 + (Math.Abs(parsedDx.GetHashCode()) % 22),
                TimestampUtc = DateTime.UtcNow
            };

            // Assignment overwrites any earlier spot for this call, so each call appears once on
            // the scope at its latest frequency.
            ActiveSpots[parsedDx] = parsedSpot;
            return true;
        }

        /// <summary>
        /// Adds or replaces a spot from values already known elsewhere, without parsing. The same
        /// kHz window applies, and calls are trimmed and upper-cased so they land on the same key
        /// as parsed spots for that station. SpotterCall stays empty here.
        /// </summary>
        public static void SyncSpotFromDashboardList(string dxCall, double rawFrequency, string gridSquare = "", string mode = "SSB")
        {
            if (string.IsNullOrWhiteSpace(dxCall)) return;

            double cleanKhz = NormalizeToKhz(rawFrequency);
            if (cleanKhz < 1800 || cleanKhz > 450000) return;

            string normalizedCall = dxCall.Trim().ToUpperInvariant();

            // A blank mode is inferred from frequency alone. SNR here is 16 plus hash modulo 20,
            // giving 16 to 35, a different range from parsed spots.
            ActiveSpots[normalizedCall] = new LiveSpectrumSpot
            {
                DxCall = normalizedCall,
                FrequencyKhz = cleanKhz,
                GridSquare = gridSquare ?? string.Empty,
                Mode = string.IsNullOrWhiteSpace(mode) ? DetectMode(cleanKhz, StringTable.StringAt52()) : mode,
                EstimatedSnrDb = 16 + Math.Abs(normalizedCall.GetHashCode()) % 20,
                TimestampUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Draws each spot inside centre ± spanKhz/2 as a dashed vertical line with a coloured dot
        /// and a boxed label, and records the box on the spot. Example: VFO 14.2 MHz with the
        /// default span of 350 gives 14025 to 14375 kHz.
        /// </summary>
        public static void DrawLiveClusterSpotsOnSpectrum(Graphics g, Rectangle bounds, double currentVfoFreqRaw, double spanKhz = 350.0)
        {
            // Areas 20 pixels or smaller in either direction are skipped, since the fixed margins
            // below would leave no room.
            if (bounds.Width <= 20 || bounds.Height <= 20) return;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            double centerKhz = NormalizeToKhz(currentVfoFreqRaw);

            double minKhz = centerKhz - (spanKhz / 2.0);
            double maxKhz = centerKhz + (spanKhz / 2.0);

            // The copy is a snapshot, so updates arriving during drawing do not change this pass.
            // Sorting by frequency makes the label lanes step in order across the scope.
            var allSpots = new List<LiveSpectrumSpot>(ActiveSpots.Values);
            allSpots.Sort((a, b) => a.FrequencyKhz.CompareTo(b.FrequencyKhz));

            var visibleSpots = allSpots.FindAll(s => s.FrequencyKhz >= minKhz && s.FrequencyKhz <= maxKhz);

            if (visibleSpots.Count == 0 && allSpots.Count > 0)
            {
                // Fall back to the whole band around the current frequency
                GetFullBandLimits(centerKhz, out minKhz, out maxKhz);
                visibleSpots = allSpots.FindAll(s => s.FrequencyKhz >= minKhz && s.FrequencyKhz <= maxKhz);

                // If still empty, show the lowest spots known
                if (visibleSpots.Count == 0)
                {
                    // Since the list is sorted, these are the lowest-frequency spots, at most 18;
                    // the 15 kHz padding on each side makes the range at least 30 kHz wide.
                    visibleSpots = allSpots.GetRange(0, Math.Min(18, allSpots.Count));
                    if (visibleSpots.Count > 0)
                    {
                        minKhz = visibleSpots[0].FrequencyKhz - 15.0;
                        maxKhz = visibleSpots[visibleSpots.Count - 1].FrequencyKhz + 15.0;
                        if (Math.Abs(maxKhz - minKhz) < 10) maxKhz = minKhz + 100;
                    }
                }
            }

            using (var font = new Font(StringTable.StringAt72(), 8.25f, FontStyle.Bold))
            using (var penGlow = new Pen(Color.FromArgb(65, 0, 229, 255), 4.0f))
            using (var penSolid = new Pen(Color.FromArgb(210, 0, 229, 255), 1.3f) { DashStyle = DashStyle.Dash })
            {
                int lane = 0;
                foreach (var spot in visibleSpots)
                {
                    // Fraction of the range; the Math.Max guard stops a zero-width range from
                    // dividing by zero. Example: 14200 in 14025 to 14375 gives 0.5.
                    double freqPct = (spot.FrequencyKhz - minKhz) / Math.Max(1.0, maxKhz - minKhz);

                    // Keeps a 24 px margin each side: with Left 0 and Width 648, 0.5 maps to 24 +
                    // 0.5 × 600 = 324.
                    float xCenter = bounds.Left + 24 + (float)(freqPct * (bounds.Width - 48));

                    // Safety clamp keeps markers inside the canvas frame
                    xCenter = Math.Max(bounds.Left + 16, Math.Min(bounds.Right - 65, xCenter));

                    // Four label rows 22 px apart at Top+14, +36, +58 and +80. The row cycles with
                    // each spot, so spots next to each other in frequency get different rows.
                    float yLabel = bounds.Top + 14 + ((lane % 4) * 22);
                    float yBottom = bounds.Bottom - 18;
                    // One mode is drawn amber, another green, and every other mode cyan to match
                    // the line pens.
                    Color markerColor = spot.Mode == StringTable.StringAt108() ? Color.FromArgb(255, 195, 0) : (spot.Mode == StringTable.StringAt113()) ? Color.FromArgb(0, 230, 160) : Color.FromArgb(0, 229, 255);

                    // The line runs from just below the label row to 18 px above the bottom; the
                    // wide translucent glow pen goes first so the dashed pen sits on top.
                    g.DrawLine(penGlow, xCenter, yLabel + 16, xCenter, yBottom);
                    g.DrawLine(penSolid, xCenter, yLabel + 16, xCenter, yBottom);
                    using (Brush markerDot = new SolidBrush(markerColor)) g.FillEllipse(markerDot, xCenter - 3.5f, yLabel + 13, 7, 7);

                    string displayLabel = string.Format(StringTable.StringAt2886(), spot.DxCall, spot.FrequencyKhz);
                    SizeF sz = g.MeasureString(displayLabel, font);
                    // The box is centred on the marker, with 4 px padding each side and 3 px extra
                    // height. It is then pushed back within 4 px of the edges, left first and then
                    // right, so a label wider than the area ends up flush right.
                    var hitBox = new RectangleF(xCenter - sz.Width / 2f, yLabel, sz.Width + 8, sz.Height + 3f);

                    // Prevent labels from stretching out of view bounds
                    if (hitBox.Left < bounds.Left + 4) hitBox.X = bounds.Left + 4;
                    if (hitBox.Right > bounds.Right - 4) hitBox.X = bounds.Right - hitBox.Width - 4;

                    // The stored rectangle is the one actually drawn, after clamping.
                    spot.HitBox = hitBox;

                    using (Brush labelBg = new SolidBrush(Color.FromArgb(225, 12, 20, 30)))
                    using (Pen labelBorder = new Pen(markerColor, 1.2f))
                    using (Brush textBrush = new SolidBrush(Color.White))
                    {
                        g.FillRectangle(labelBg, hitBox);
                        g.DrawRectangle(labelBorder, hitBox.X, hitBox.Y, hitBox.Width, hitBox.Height);
                        g.DrawString(displayLabel, font, textBrush, hitBox.X + 4, hitBox.Y + 1.5f);
                    }
                    lane++;
                }
            }
        }

        /// <summary>
        /// Comment keywords are checked first, in a fixed order. Otherwise the remainder within
        /// each 1000 kHz decides: 14074 leaves 74, within 4 of 74, so the StringAt113 mode; 14025
        /// leaves 25, below 65, so the StringAt108 mode; 14200 falls to StringAt882. 7074 matches
        /// like 14074.
        /// </summary>
        private static string DetectMode(double khz, string comment)
        {
            string upper = (comment ?? StringTable.StringAt52()).ToUpperInvariant();
            if (upper.Contains(StringTable.StringAt113())) return StringTable.StringAt113();
            if (upper.Contains(StringTable.StringAt114())) return StringTable.StringAt114();
            if (upper.Contains(StringTable.StringAt108())) return StringTable.StringAt108();

            double decimalPart = khz % 1000.0;
            if (Math.Abs(decimalPart - 74.0) < 4.0) return StringTable.StringAt113();
            if (decimalPart < 65.0) return StringTable.StringAt108();
            return StringTable.StringAt882();
        }

        /// <summary>
        /// Fixed edges for the fallback view; a frequency outside every listed range gets a 350 kHz
        /// window centred on it.
        /// </summary>
        private static void GetFullBandLimits(double freqKhz, out double minKhz, out double maxKhz)
        {
            if (freqKhz >= 14000 && freqKhz <= 14350) { minKhz = 14000; maxKhz = 14350; return; } // 20m
            if (freqKhz >= 7000 && freqKhz <= 7300) { minKhz = 7000; maxKhz = 7300; return; }   // 40m
            if (freqKhz >= 21000 && freqKhz <= 21450) { minKhz = 21000; maxKhz = 21450; return; } // 15m
            if (freqKhz >= 28000 && freqKhz <= 29700) { minKhz = 28000; maxKhz = 29000; return; } // 10m
            if (freqKhz >= 3500 && freqKhz <= 4000) { minKhz = 3500; maxKhz = 4000; return; }     // 80m
            if (freqKhz >= 50000 && freqKhz <= 54000) { minKhz = 50000; maxKhz = 50500; return; }   // 6m
            minKhz = freqKhz - 175; maxKhz = freqKhz + 175;
        }
    }

    /// <summary>
    /// Spot produced by the diagnostics parser. Unlike LiveSpectrumSpot it carries a band and the
    /// comment text; FrequencyMhz is derived, so 14074 kHz reads as 14.074.
    /// </summary>
    public class SpectrumDxSpot
    {
        public string DxCall { get; set; } = string.Empty;
        public string SpotterCall { get; set; } = string.Empty;
        public double FrequencyKhz { get; set; }
        public double FrequencyMhz => FrequencyKhz / 1000.0;
        public string Band { get; set; } = string.Empty;
        public string Mode { get; set; } = string.Empty;
        public string GridSquare { get; set; } = string.Empty;
        public string Comment { get; set; } = string.Empty;
        public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Stateless counterpart to the renderer: it parses into new objects, keeps nothing, and adds
    /// band lookup and pixel mapping.
    /// </summary>
    public static class SpectrumClusterDiagnosticsAndNormalizer
    {
        /// <summary>
        /// Same pattern text as the renderer's DxLineRegex, so both read standard lines with the
        /// same groups.
        /// </summary>
        private static readonly Regex StandardDxRegex = new Regex(StringTable.StringAt2887(),
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// A different backfill pattern from the renderer's: groups 1, 2, 5 and 6 are read as
        /// frequency, call, comment and spotter, and groups 3 and 4 are not used.
        /// </summary>
        private static readonly Regex ShDxBackfillRegex = new Regex(StringTable.StringAt2890(),
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly Regex GridExtractRegex = new Regex(StringTable.StringAt2889(),
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static double NormalizeToKhz(double rawFreq)
        {
            if (rawFreq <= 0) return 0;
            if (rawFreq > 1000000) return rawFreq / 1000.0;
            if (rawFreq < 1000) return rawFreq * 1000.0;
            return rawFreq;
        }

        /// <summary>
        /// If the standard layout fails to match, or its frequency is unreadable or outside 1800 to
        /// 450000 kHz, the backfill layout is tried on the same line, so a line can succeed through
        /// either.
        /// </summary>
        public static bool TryParseClusterLine(string rawLine, out SpectrumDxSpot spot)
        {
            spot = null;
            if (string.IsNullOrWhiteSpace(rawLine)) return false;

            string cleanLine = rawLine.Trim();

            // 1. Try standard DX spot format
            Match standardMatch = StandardDxRegex.Match(cleanLine);
            if (standardMatch.Success)
            {
                string spotter = standardMatch.Groups[1].Value.Trim();
                string frequencyStr = standardMatch.Groups[2].Value.Trim();
                string dxCall = standardMatch.Groups[3].Value.Trim().ToUpperInvariant();
                string comment = standardMatch.Groups[4].Value.Trim();

                if (double.TryParse(frequencyStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double rawFreq))
                {
                    double khz = NormalizeToKhz(rawFreq);
                    if (khz >= 1800 && khz <= 450000)
                    {
                        spot = BuildSpot(dxCall, spotter, khz, comment);
                        return true;
                    }
                }
            }

            // 2. Try SH/DX Backfill format
            Match shDxMatch = ShDxBackfillRegex.Match(cleanLine);
            if (shDxMatch.Success)
            {
                string frequencyStr = shDxMatch.Groups[1].Value.Trim();
                string dxCall = shDxMatch.Groups[2].Value.Trim().ToUpperInvariant();
                string comment = shDxMatch.Groups[5].Value.Trim();
                string spotter = shDxMatch.Groups[6].Value.Trim();

                if (double.TryParse(frequencyStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double rawFreq))
                {
                    double khz = NormalizeToKhz(rawFreq);
                    if (khz >= 1800 && khz <= 450000)
                    {
                        spot = BuildSpot(dxCall, spotter, khz, comment);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Grid, band and mode are all derived here, so both parse paths fill the same fields in
        /// the same way.
        /// </summary>
        private static SpectrumDxSpot BuildSpot(string dxCall, string spotter, double khz, string comment)
        {
            string grid = string.Empty;
            Match gridMatch = GridExtractRegex.Match(comment ?? string.Empty);
            if (gridMatch.Success) grid = gridMatch.Groups[1].Value.ToUpperInvariant();

            return new SpectrumDxSpot
            {
                DxCall = dxCall,
                SpotterCall = spotter,
                FrequencyKhz = khz,
                Band = GetBandFromKhz(khz),
                Mode = InferModeFromKhzAndComment(khz, comment),
                GridSquare = grid,
                Comment = comment ?? string.Empty,
                TimestampUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Ranges are inclusive; anything outside them, including gaps between ranges, returns
        /// StringAt1789. Example: 14074 returns StringAt707, the same value as
        /// VectorContactRecord's default Band.
        /// </summary>
        public static string GetBandFromKhz(double khz)
        {
            if (khz >= 1800 && khz <= 2000) return StringTable.StringAt745();
            if (khz >= 3500 && khz <= 4000) return StringTable.StringAt746();
            if (khz >= 5330 && khz <= 5410) return StringTable.StringAt968();
            if (khz >= 7000 && khz <= 7300) return StringTable.StringAt747();
            if (khz >= 10100 && khz <= 10150) return StringTable.StringAt748();
            if (khz >= 14000 && khz <= 14350) return StringTable.StringAt707();
            if (khz >= 18068 && khz <= 18168) return StringTable.StringAt749();
            if (khz >= 21000 && khz <= 21450) return StringTable.StringAt750();
            if (khz >= 24890 && khz <= 24990) return StringTable.StringAt751();
            if (khz >= 28000 && khz <= 29700) return StringTable.StringAt752();
            if (khz >= 50000 && khz <= 54000) return StringTable.StringAt753();
            if (khz >= 144000 && khz <= 148000) return StringTable.StringAt754();
            return StringTable.StringAt1789();
        }

        /// <summary>
        /// Works like the renderer's DetectMode but checks more keywords and uses a 60 rather than
        /// 65 kHz threshold, so 14062 gets StringAt882 here and StringAt108 there. A null comment
        /// becomes empty here, not StringAt52.
        /// </summary>
        private static string InferModeFromKhzAndComment(double khz, string comment)
        {
            string upper = (comment ?? string.Empty).ToUpperInvariant();
            if (upper.Contains(StringTable.StringAt113())) return StringTable.StringAt113();
            if (upper.Contains(StringTable.StringAt114())) return StringTable.StringAt114();
            if (upper.Contains(StringTable.StringAt108())) return StringTable.StringAt108();
            if (upper.Contains(StringTable.StringAt882()) || upper.Contains(StringTable.StringAt118()) || upper.Contains(StringTable.StringAt107())) return StringTable.StringAt882();
            if (upper.Contains(StringTable.StringAt111())) return StringTable.StringAt111();

            double decimalPart = khz % 1000.0;
            if (Math.Abs(decimalPart - 74.0) < 4.0) return StringTable.StringAt113();
            if (decimalPart < 60.0) return StringTable.StringAt108();
            return StringTable.StringAt882();
        }

        /// <summary>
        /// Maps across the full canvas width with no margins, unlike the draw method, and returns
        /// false with pixelX -1 outside the span. Example: spot 14.074 MHz with centre 0 uses
        /// 14175, so the range is 14000 to 14350 and pct = 74/350 ≈ 0.211, about 148 px on a 700 px
        /// canvas.
        /// </summary>
        public static bool TryGetSpectrumPixelX(double spotFreqRaw, double vfoCenterFreqRaw, double spanKhz, int canvasWidth, out float pixelX)
        {
            pixelX = -1;
            if (canvasWidth <= 10) return false;

            double spotKhz = NormalizeToKhz(spotFreqRaw);
            double centerKhz = NormalizeToKhz(vfoCenterFreqRaw);

            // A missing centre becomes a fixed centre for the spot's range, and a non-positive
            // span becomes 350 kHz, the same default the draw method uses.
            if (centerKhz <= 0) centerKhz = GetDefaultBandCenterKhz(spotKhz);
            if (spanKhz <= 0) spanKhz = 350.0;

            double minKhz = centerKhz - (spanKhz / 2.0);
            double maxKhz = centerKhz + (spanKhz / 2.0);

            if (spotKhz < minKhz || spotKhz > maxKhz) return false;

            double pct = (spotKhz - minKhz) / (maxKhz - minKhz);
            pixelX = (float)(pct * canvasWidth);
            return true;
        }

        /// <summary>
        /// Fixed centre per known range; an unknown frequency centres on itself, which puts the
        /// spot exactly mid-canvas.
        /// </summary>
        private static double GetDefaultBandCenterKhz(double spotKhz)
        {
            if (spotKhz >= 14000 && spotKhz <= 14350) return 14175.0;
            if (spotKhz >= 7000 && spotKhz <= 7300) return 7150.0;
            if (spotKhz >= 21000 && spotKhz <= 21450) return 21225.0;
            if (spotKhz >= 28000 && spotKhz <= 29700) return 28400.0;
            if (spotKhz >= 3500 && spotKhz <= 4000) return 3750.0;
            if (spotKhz >= 50000 && spotKhz <= 54000) return 50150.0;
            return spotKhz;
        }
    }
}
