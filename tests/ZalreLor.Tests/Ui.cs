/*
 * Test helpers for driving WinForms screens against a local tile server. Ui shows a control in a
 * sized form, walks and searches the control tree, and pumps the message loop until a condition
 * holds or time runs out. TileServer listens on a free loopback port and points the imagery and
 * topo tile settings at itself while it lives. It records each request path and answers with a
 * solid PNG coloured by ColourOf. Dispose restores the settings and closes the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZalreLor.Properties;

namespace ZalreLor.Tests
{
    internal static class Ui
    {
        public static Form Show(Control content)
        {
            var form = new Form { ClientSize = new Size(1280, 800) };
            form.Controls.Add(content);
            form.Show();
            // Lets the form handle its pending layout and paint messages before the test looks at
            // it.
            Application.DoEvents();
            return form;
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                // Depth-first and pre-order: each child comes before its own descendants.
                foreach (Control grandChild in All(child)) yield return grandChild;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            // Single throws when no control or more than one control has this text.
            return All(root).OfType<T>().Single(c => c.Text == text);
        }

        public static bool PumpUntil(Func<bool> done, int milliseconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // Checks again after the loop, so a condition that came true at the deadline still
            // counts.
            return done();
        }
    }

    /// <summary>
    /// A tile server on 127.0.0.1 for one test: topo tiles carry red, imagery tiles blue, at half
    /// strength in odd rows, and tiles finer than the overview's zoom 2 also carry green. The tile
    /// settings point here while it runs.
    /// </summary>
    internal sealed class TileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Read at construction, before the constructor overwrites the settings, so Dispose can put
        /// them back.
        /// </summary>
        private readonly string previousImagery = Settings.Default.UsgsImageryTileFmt;
        private readonly string previousTopo = Settings.Default.UsgsTopoTileFmt;

        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public TileServer()
        {
            string prefix = FreePrefix();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Settings.Default.UsgsImageryTileFmt = prefix + "imagery/tile/{0}/{1}/{2}";
            Settings.Default.UsgsTopoTileFmt = prefix + "topo/tile/{0}/{1}/{2}";
            Task.Run(Serve);
        }

        /// <summary>An address on 127.0.0.1 at a port that nothing listens on now.</summary>
        public static string FreePrefix()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>
        /// Example: topo, z 3, row 5 gives red 200 - 1*100 = 100, green 200, blue 0; imagery, z 2,
        /// row 4 gives (0, 0, 200).
        /// </summary>
        public static Color ColourOf(bool topo, int z, int row) => Color.FromArgb(topo ? 200 - row % 2 * 100 : 0, z > 2 ? 200 : 0, topo ? 0 : 200 - row % 2 * 100);

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath;
                Requests.Enqueue(path);
                // "/topo/tile/3/5/7" splits into topo, tile, 3, 5, 7, so parts[2] is the zoom and
                // parts[3] the row.
                string[] parts = path.Trim('/').Split('/');
                using (var tile = new Bitmap(256, 256))
                using (var g = Graphics.FromImage(tile))
                using (var body = new MemoryStream())
                {
                    g.Clear(ColourOf(parts[0] == "topo", int.Parse(parts[2]), int.Parse(parts[3])));
                    tile.Save(body, ImageFormat.Png);
                    context.Response.ContentType = "image/png";
                    context.Response.OutputStream.Write(body.ToArray(), 0, (int)body.Length);
                    context.Response.Close();
                }
            }
        }

        public void Dispose()
        {
            Settings.Default.UsgsImageryTileFmt = previousImagery;
            Settings.Default.UsgsTopoTileFmt = previousTopo;
            listener.Close();
        }
    }
}
