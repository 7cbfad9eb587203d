/*
 * UI tests for the map console and the main window, run on real WinForms controls. Some only
 * construct the console and read its operator profile, while others show it, press buttons found
 * by caption and compare bitmaps drawn with DrawToBitmap. Reflection reaches the console's private
 * viewport and projection, so test coordinates land on the console's own pixels, and it also
 * reaches the private tile memory. A TileServer serves tiles and records request paths, and
 * Settings values steer tile formats and the station.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App.Text;
using ZalreLor.Properties;
using Xunit;

namespace ZalreLor.Tests
{
    public class MapConsoleTests
    {
        [Fact]
        public void TheStationGridSetsTheHome()
        {
            using (var console = new ZalreLorTopographicalVectorConsole())
            {
                // Padded lower-case input is expected back trimmed and upper-cased. The home is
                // FN42's centre: F and N give -80 and 40, 4 and 2 add 8° and 2°, and half a 2° by
                // 1° square gives -71, 42.5.
                console.SetStationProfile(" k1abc ", "fn42", "Multiplexed Bin Yagi");

                Assert.Equal("K1ABC", console.OperatorProfile.CallSign);
                Assert.Equal("FN42", console.OperatorProfile.GridSquare);
                Assert.Equal("Multiplexed Bin Yagi", console.OperatorProfile.AntennaProfile);
                Assert.Equal(42.5, console.OperatorProfile.Latitude, 6);
                Assert.Equal(-71.0, console.OperatorProfile.Longitude, 6);
                Assert.True(console.OperatorProfile.IsConfigured);
            }
        }

        [Fact]
        public void APlottedGridGetsBearingsAndDistanceFromHome()
        {
            var console = new ZalreLorTopographicalVectorConsole();
            using (Ui.Show(console))
            {
                console.SetStationProfile("K1ABC", "FN42");
                // Overlays are turned off so pixel differences come only from the plotted paths,
                // not the gray line or grid.
                HideOverlays(console);

                // CM87's centre is -123, 37.5, so from FN42 the short path heads roughly
                // west-north-west over about 4300 km, within the ranges below.
                console.SelectAndPlotTargetByGrid("W6XYZ", "CM87");

                TacticalVectorEntry target = console.ActiveTarget;
                Assert.True(console.HasActiveTarget);
                Assert.Equal("W6XYZ", target.CallSign);
                Assert.InRange(target.ShortPathDeg, 280, 295);
                Assert.Equal((target.ShortPathDeg + 180) % 360, target.LongPathDeg, 6);
                Assert.InRange(target.DistanceKm, 4200, 4400);
                Assert.Equal(target.DistanceKm * 0.621371, target.DistanceMi, 6);

                // The dashed long path leaves home on the long-path bearing: it is what a second
                // shot without it lacks, 10° to 30° out along that bearing.
                using (Bitmap with = Shot(console))
                {
                    // Turning the long-path plot off makes the second shot differ only by that
                    // path.
                    Ui.Find<Button>(console, "LONG-PATH PLOT: ON").PerformClick();
                    using (Bitmap without = Shot(console))
                    {
                        // Destination point on a sphere, in radians: going from home latitude phi1
                        // along bearing theta for angular distance d gives latitude phi2 and a
                        // longitude offset added to home's -71.
                        double phi1 = 42.5 * Math.PI / 180, theta = target.LongPathDeg * Math.PI / 180;
                        for (int degrees = 10; degrees <= 30; degrees += 5)
                        {
                            double d = degrees * Math.PI / 180;
                            double phi2 = Math.Asin(Math.Sin(phi1) * Math.Cos(d) + Math.Cos(phi1) * Math.Sin(d) * Math.Cos(theta));
                            double lon = -71 + Math.Atan2(Math.Sin(theta) * Math.Sin(d) * Math.Cos(phi1), Math.Cos(d) - Math.Sin(phi1) * Math.Sin(phi2)) * 180 / Math.PI;
                            Point p = ScreenOf(console, phi2 * 180 / Math.PI, lon);
                            bool drawn = false;
                            // Any changed pixel in the 7 by 7 box around the projected point
                            // counts, which allows for rounding and line width.
                            for (int x = p.X - 3; x <= p.X + 3; x++)
                                for (int y = p.Y - 3; y <= p.Y + 3; y++)
                                    drawn |= with.GetPixel(x, y) != without.GetPixel(x, y);
                            Assert.True(drawn, degrees + "°");
                        }
                    }
                }
            }
        }

        [Fact]
        public void AnInvalidGridPlotsNothing()
        {
            using (var console = new ZalreLorTopographicalVectorConsole())
            {
                console.SetStationProfile("K1ABC", "FN42");

                // ZZ99 fails validation because Z lies past the field's last letter R, so nothing
                // is plotted.
                console.SelectAndPlotTargetByGrid("W6XYZ", "ZZ99");

                Assert.False(console.HasActiveTarget);
                Assert.Null(console.ActiveTarget);
            }
        }

        [Fact]
        public void TheRecalculateButtonSetsTheBeamwidthOfThePickedAntenna()
        {
            var console = new ZalreLorTopographicalVectorConsole();
            using (Ui.Show(console))
            {
                ComboBox antenna = Ui.All(console).OfType<ComboBox>().Single();
                Button recalculate = Ui.Find<Button>(console, "RECALCULATE PREDICTION VECTORS");

                // The beamwidth changes only through the recalculate click. The list's third entry
                // is expected to give 360° and the fourth 45°.
                antenna.SelectedIndex = 2;
                recalculate.PerformClick();
                Assert.Equal("Omni-Directional (V-Dipole)", console.OperatorProfile.AntennaProfile);
                Assert.Equal(360, console.OperatorProfile.BeamwidthDegrees);

                antenna.SelectedIndex = 3;
                recalculate.PerformClick();
                Assert.Equal(45, console.OperatorProfile.BeamwidthDegrees);
            }
        }

        [Fact]
        public void TheSwitcherStitchesANewOverviewFromTheServedTiles()
        {
            using (var tiles = new TileServer())
            {
                var console = new ZalreLorTopographicalVectorConsole();
                using (Ui.Show(console))
                {
                    HideOverlays(console);
                    // Counts the zoom-2 topo requests made before the switch, so only those the
                    // switch causes are measured.
                    int before = tiles.Requests.Count(p => p.StartsWith("/topo/tile/2/", StringComparison.Ordinal));
                    Ui.Find<Button>(console, "TOPO").PerformClick();

                    // Zoom 2 has 4 by 4 = 16 tiles, each fetched once and stitched at 256 pixels
                    // apiece into a 1024-pixel square overview.
                    Assert.Equal(before + 16, tiles.Requests.Count(p => p.StartsWith("/topo/tile/2/", StringComparison.Ordinal)));
                    string overview = Directory.GetFiles(TestEnvironment.Root, "USGS_DYNAMIC_TOPO_CONUS_OVERVIEW.png", SearchOption.AllDirectories).Single();
                    using (var stitched = new Bitmap(overview))
                    {
                        Assert.Equal(new Size(1024, 1024), stitched.Size);
                        // Pixel 640, 384 lies in tile column 2, row 1, since 640 / 256 = 2.5 and
                        // 384 / 256 = 1.5, so it must carry that tile's colour.
                        Assert.Equal(TileServer.ColourOf(true, 2, 1).ToArgb(), stitched.GetPixel(640, 384).ToArgb());
                    }
                    // The whole-world map puts each latitude in the shade of its Web Mercator row.
                    Assert.True(MercatorRowShare(console, 2, c => c.R < 150, -80, 80, -165, 165) > 0.85);
                }
            }
        }

        [Fact]
        public void TheRegionalTilesAreDrawnOnceFetched()
        {
            Bitmap[] held;
            using (var tiles = new TileServer())
            {
                var console = new ZalreLorTopographicalVectorConsole();
                using (Ui.Show(console))
                {
                    // A home recentres the view at zoom 3.2, which asks for regional tiles once the
                    // view settles.
                    console.SetStationProfile("K1ABC", "FN42");
                    HideOverlays(console);

                    // Waits up to 15 seconds for over half of the sampled pixels to pass the green
                    // test, which shows that fetched imagery has been drawn.
                    Assert.True(Ui.PumpUntil(() => Share(console, c => c.G > 100 && c.G > c.R) > 0.5, 15000));
                    Assert.Contains(tiles.Requests, p => p.StartsWith("/imagery/tile/5/", StringComparison.Ordinal));
                    // The regional tiles sit where their latitudes are: the view spans about 16° to
                    // 69° and −127° to −15°.
                    Assert.True(MercatorRowShare(console, 5, c => c.B < 78, 20, 65, -120, -25) > 0.85);
                    // Reads the private _usgsTileMemory dictionary by reflection and keeps its
                    // bitmaps to test them after the console is closed.
                    held = ((System.Collections.Generic.IDictionary<string, Bitmap>)typeof(ZalreLorTopographicalVectorConsole)
                        .GetField("_usgsTileMemory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(console)).Values.ToArray();
                }
            }
            // Closing the map releases the tiles it held.
            Assert.NotEmpty(held);
            // Reading Width from a disposed Bitmap throws, so each held tile must have been
            // disposed along with the console.
            Assert.All(held, tile => Assert.ThrowsAny<Exception>(() => tile.Width));
        }

        [Fact]
        public void WithoutTilesTheReliefIsDrawnAndNoOverviewIsCached()
        {
            foreach (string cached in Directory.GetFiles(TestEnvironment.Root, "*_CONUS_OVERVIEW.png", SearchOption.AllDirectories))
                File.Delete(cached);
            string previousImagery = Settings.Default.UsgsImageryTileFmt, previousTopo = Settings.Default.UsgsTopoTileFmt;
            // Both tile formats point at the prefix from TileServer.FreePrefix, and no TileServer
            // runs in this test, so each fetch fails.
            string nothing = TileServer.FreePrefix() + "{0}/{1}/{2}";
            Settings.Default.UsgsImageryTileFmt = Settings.Default.UsgsTopoTileFmt = nothing;
            try
            {
                var console = new ZalreLorTopographicalVectorConsole();
                using (Ui.Show(console))
                {
                    // Over 90% of sampled pixels must differ from the plain background 12, 22, 38,
                    // which shows a relief is drawn when no tiles arrive.
                    Assert.True(Share(console, c => c.ToArgb() != Color.FromArgb(12, 22, 38).ToArgb()) > 0.9);
                    Assert.Empty(Directory.GetFiles(TestEnvironment.Root, "*_CONUS_OVERVIEW.png", SearchOption.AllDirectories));
                }
            }
            finally
            {
                Settings.Default.UsgsImageryTileFmt = previousImagery;
                Settings.Default.UsgsTopoTileFmt = previousTopo;
            }
        }

        /// <summary>Turns the gray line and the grid overlay off, so shots show the map beneath.</summary>
        private static void HideOverlays(Control console)
        {
            Ui.Find<Button>(console, "GRAY-LINE DKT: ON").PerformClick();
            Ui.Find<Button>(console, "GRID OVERLAY: ON").PerformClick();
        }

        private static Bitmap Shot(Control console)
        {
            // DrawToBitmap renders the control into the bitmap, so the shot does not depend on
            // what covers the window on screen.
            var shot = new Bitmap(console.Width, console.Height);
            console.DrawToBitmap(shot, new Rectangle(Point.Empty, console.Size));
            return shot;
        }

        /// <summary>Where the console draws a point, through its own projection.</summary>
        private static Point ScreenOf(ZalreLorTopographicalVectorConsole console, double lat, double lon)
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            Type type = typeof(ZalreLorTopographicalVectorConsole);
            // Uses the console's own viewport and projection, so points match the drawn pixels at
            // whatever zoom and pan apply.
            var bounds = (Rectangle)type.GetMethod("GetMapViewportBounds", Private).Invoke(console, null);
            return Point.Round((PointF)type.GetMethod("LatLonToNormalizedPoint", Private).Invoke(console, new object[] { lat, lon, (RectangleF)bounds }));
        }

        /// <summary>
        /// The share of whole-degree points in the window whose drawn shade tells the parity of the
        /// Web Mercator tile row at zoom z that holds them; points near a row's edge are left out.
        /// </summary>
        private static double MercatorRowShare(ZalreLorTopographicalVectorConsole console, int z, Func<Color, bool> oddRow, double minLat, double maxLat, double minLon, double maxLon)
        {
            using (Bitmap shot = Shot(console))
            {
                int agreeing = 0, all = 0;
                for (double lat = minLat; lat <= maxLat; lat++)
                {
                    double phi = lat * Math.PI / 180;
                    // Web Mercator tile row: (1 - ln(tan φ + sec φ) / π) / 2 × 2^z. At zoom 2,
                    // latitude 0 gives exactly 2.0, a row edge, and latitude 41 gives about 1.5,
                    // inside row 1.
                    double row = (1 - Math.Log(Math.Tan(phi) + 1 / Math.Cos(phi)) / Math.PI) / 2 * (1 << z);
                    // Points within a tenth of a row of an edge are skipped, since rounding could
                    // place them in the neighbouring row.
                    if (Math.Abs(row - Math.Round(row)) < 0.1) continue;
                    for (double lon = minLon; lon <= maxLon; lon += 15)
                    {
                        Point p = ScreenOf(console, lat, lon);
                        all++;
                        if (oddRow(shot.GetPixel(p.X, p.Y)) == ((int)row % 2 == 1)) agreeing++;
                    }
                }
                return agreeing / (double)all;
            }
        }

        /// <summary>The share of the map's pixels that the given test counts.</summary>
        private static double Share(Control console, Func<Color, bool> counts)
        {
            using (Bitmap shot = Shot(console))
            {
                int counted = 0, all = 0;
                // Samples a 16-pixel grid inside margins of 300 pixels on the left, 40 on the
                // right, 60 at the top and 80 at the bottom.
                for (int x = 300; x < console.Width - 40; x += 16)
                {
                    for (int y = 60; y < console.Height - 80; y += 16)
                    {
                        Color c = shot.GetPixel(x, y);
                        all++;
                        if (counts(c)) counted++;
                    }
                }
                return counted / (double)all;
            }
        }
    }

    public class MainWindowTests
    {
        [Fact]
        public void TheWindowHandsTheSavedStationToItsMapAndSavesItBack()
        {
            // Settings are written before the window is built, so its console must take them up at
            // construction.
            Settings.Default.StationCall = "K1ABC";
            Settings.Default.StationGrid = "FN42";
            Settings.Default.AntennaProfile = "Bi-Directional Rotator Loop";

            using (var form = new MainWindow())
            {
                ZalreLorTopographicalVectorConsole console = form.Controls.OfType<ZalreLorTopographicalVectorConsole>().Single();
                Assert.Equal("K1ABC", console.OperatorProfile.CallSign);
                Assert.Equal("FN42", console.OperatorProfile.GridSquare);
                Assert.Equal("Bi-Directional Rotator Loop", console.OperatorProfile.AntennaProfile);
                Assert.True(console.OperatorProfile.HasValidHomeCoordinates);

                console.OnSaveOperatorProfileToSettings("W1AW", "FN31", "Multiplexed Bin Yagi");
            }

            // Reload rereads the stored values, so these checks show that the console's save
            // persisted rather than only changing memory.
            Settings.Default.Reload();
            Assert.Equal("W1AW", Settings.Default.StationCall);
            Assert.Equal("FN31", Settings.Default.StationGrid);
            Assert.Equal("Multiplexed Bin Yagi", Settings.Default.AntennaProfile);
        }

        [Fact]
        public void WithoutALeaseTheActivationDialogOpensAndCancelClosesTheWindow()
        {
            // Without a lease, showing the window opens the activation dialog. A timer polls for
            // that dialog, stops once it is found and presses the button whose caption is the
            // table entry below.
            ActivationForm seen = null;
            var form = new MainWindow();
            // A WinForms timer ticks on the UI thread, so it runs while PumpUntil pumps messages.
            using (var watcher = new Timer { Interval = 100 })
            {
                watcher.Tick += (s, e) =>
                {
                    seen = Application.OpenForms.OfType<ActivationForm>().FirstOrDefault();
                    if (seen == null) return;
                    watcher.Stop();
                    Ui.Find<Button>(seen, StringTable.StringAt74()).PerformClick();
                };
                watcher.Start();

                form.Show();

                // Pumps messages for up to 10 seconds until pressing that button has disposed the
                // main window.
                Assert.True(Ui.PumpUntil(() => form.IsDisposed, 10000));
            }
            Assert.NotNull(seen);
        }
    }
}
