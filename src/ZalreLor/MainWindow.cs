/*
 * Builds the main window in code: a Help menu, a spectrum strip docked at the top that draws
 * cluster spots around the current radio frequency, the map console filling the rest, and a status
 * strip with the CAT status line. CatEngine events write the frequency, mode, S-meter and link
 * fields through OnUiThread, which then rebuilds the status label. On Load the license is checked
 * before the CAT port is connected, and on close the timer and engine are disposed. Colours come
 * from AppThemeManager.Current, and the menu and status strips are painted by GoldMenuRenderer
 * with opaque forms of them.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using ZalreLor;
using ZalreLor.Properties;

namespace ZalreLor
{
    /// <summary>
    /// Main window: themed menu, spectrum strip with cluster spots, the tactical map console and the
    /// CAT status line. Controls are built in code; there is no designer file for this form.
    /// </summary>
    public class MainWindow : Form
    {
        /// <summary>
        /// Until the radio reports a frequency, the status line shows this as 14.200000 MHz and the
        /// strip is centred on it.
        /// </summary>
        private const long DefaultFrequencyHz = 14200000;

        private readonly SpectrumStrip spectrumStrip;
        private readonly ToolStripStatusLabel catStatusLabel;
        private readonly Timer spectrumRefreshTimer;
        private readonly CatEngine catEngine;
        /// <summary>
        /// Read by the strip's Paint handler and the status label; CAT events change it only inside
        /// OnUiThread.
        /// </summary>
        private long radioFrequencyHz = DefaultFrequencyHz;
        private string radioMode = string.Empty;
        private int sMeterLevel;
        private CatLinkStatus linkStatus = CatLinkStatus.Disconnected;
        private string linkPort = string.Empty;
        private int linkBaud;

        public MainWindow()
        {
            Text = "ZalreLor";
            ClientSize = new Size(1360, 860);
            // The theme colour is forced to alpha 255, since a form's BackColor cannot be
            // transparent.
            BackColor = Opaque(AppThemeManager.Current.SurfacePanel);
            ForeColor = AppThemeManager.Current.TextColor;

            var manualItem = new ToolStripMenuItem("&Manual");
            manualItem.Click += (s, e) => MessageBox.Show(this, ZalreLorManualDocumentation.GetManualText(), "Manual");
            var helpMenu = new ToolStripMenuItem("&Help");
            helpMenu.DropDownItems.Add(manualItem);
            var menu = new MenuStrip { Renderer = new GoldMenuRenderer() };
            menu.Items.Add(helpMenu);
            MainMenuStrip = menu;

            spectrumStrip = new SpectrumStrip { Dock = DockStyle.Top, Height = 130, BackColor = Opaque(AppThemeManager.Current.SurfaceCard) };
            // The frequency is read at paint time, so each repaint uses the latest value the CAT
            // engine delivered.
            spectrumStrip.Paint += (s, e) => SpectrumScopeClusterRenderer.DrawLiveClusterSpotsOnSpectrum(e.Graphics, spectrumStrip.ClientRectangle, radioFrequencyHz);
            // The map's plots add spots to the renderer's table, so the strip is repainted once a
            // second to show them.
            spectrumRefreshTimer = new Timer { Interval = 1000 };
            spectrumRefreshTimer.Tick += (s, e) => spectrumStrip.Invalidate();
            spectrumRefreshTimer.Start();

            var mapConsole = new ZalreLorTopographicalVectorConsole();
            // The console starts from the saved station call, grid and antenna, and its save
            // callback below writes edits back and persists them at once.
            mapConsole.SetStationProfile(Settings.Default.StationCall, Settings.Default.StationGrid, Settings.Default.AntennaProfile);
            mapConsole.OnSaveOperatorProfileToSettings = (call, grid, antenna) =>
            {
                Settings.Default.StationCall = call;
                Settings.Default.StationGrid = grid;
                Settings.Default.AntennaProfile = antenna;
                Settings.Default.Save();
            };

            catStatusLabel = new ToolStripStatusLabel { ForeColor = AppThemeManager.Current.TextColor };
            var statusStrip = new StatusStrip { Renderer = new GoldMenuRenderer() };
            statusStrip.Items.Add(catStatusLabel);
            // Runs before any CAT event, so the label first reads Disconnected with an empty port,
            // 0 baud and 14.200000 MHz.
            UpdateCatStatusLabel();

            // Docking is applied from the last control added, so the map that fills the rest comes
            // first.
            Controls.Add(mapConsole);
            Controls.Add(spectrumStrip);
            Controls.Add(statusStrip);
            Controls.Add(menu);

            catEngine = new CatEngine
            {
                ProtocolFamilyProvider = () => Settings.Default.CatProtocolFamily,
                RigModelProvider = () => Settings.Default.CatRigModel
            };
            // The engine raises its events on serial and pool threads.
            catEngine.LinkStateChanged += (status, port, baud) => OnUiThread(() => { linkStatus = status; linkPort = port; linkBaud = baud; });
            // Invalidating here redraws the strip around the new frequency at once instead of
            // waiting for the next timer tick.
            catEngine.FrequencyReceived += hz => OnUiThread(() => { radioFrequencyHz = hz; spectrumStrip.Invalidate(); });
            catEngine.ModeReceived += mode => OnUiThread(() => radioMode = mode);
            catEngine.SMeterReceived += level => OnUiThread(() => sMeterLevel = level);
            // Diagnostics go to the log directly, without marshalling to the UI thread.
            catEngine.Diagnostic += AppLog.Error;

            Load += (s, e) =>
            {
                LicenseDecision decision = LicenseGate.Evaluate();
                // When the license is refused, anything but OK from the activation dialog closes
                // the window and returns before Connect, so the CAT port is never opened.
                if (!decision.Allowed)
                {
                    using (var activation = new ActivationForm(decision))
                    {
                        if (activation.ShowDialog() != DialogResult.OK)
                        {
                            Close();
                            return;
                        }
                    }
                }
                catEngine.Connect(Settings.Default.CatPort, Settings.Default.CatBaud);
            };
            FormClosed += (s, e) =>
            {
                // Disposing the timer stops further ticks from invalidating the strip during
                // teardown.
                spectrumRefreshTimer.Dispose();
                catEngine.Dispose();
            };
        }

        /// <summary>The colour made fully opaque.</summary>
        public static Color Opaque(Color c) => Color.FromArgb(255, c);

        /// <summary>
        /// Events arriving after the form is disposed are dropped. From another thread the update
        /// is queued with BeginInvoke, so the caller is not blocked; on the UI thread it runs at
        /// once. Each update is followed by a label refresh, so every field change reaches the
        /// status line.
        /// </summary>
        private void OnUiThread(Action update)
        {
            if (IsDisposed) return;
            Action apply = () =>
            {
                update();
                UpdateCatStatusLabel();
            };
            if (InvokeRequired) BeginInvoke(apply);
            else apply();
        }

        private void UpdateCatStatusLabel()
        {
            // InvariantCulture keeps a dot as the decimal separator; for example 7074000 Hz is
            // divided by 1000000.0 and shown as 7.074000 MHz.
            catStatusLabel.Text = string.Format(CultureInfo.InvariantCulture, "CAT {0} {1} @ {2} baud  |  {3:0.000000} MHz  |  {4}  |  S {5}",
                linkStatus, linkPort, linkBaud, radioFrequencyHz / 1000000.0, radioMode, sMeterLevel);
        }

        /// <summary>
        /// Double buffering avoids flicker from the once-a-second repaint, and ResizeRedraw
        /// repaints the whole strip on resize because the drawing depends on ClientRectangle.
        /// </summary>
        private sealed class SpectrumStrip : Panel
        {
            public SpectrumStrip()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
            }
        }
    }

    /// <summary>
    /// Selected and pressed items and the drop-down background use opaque theme surfaces, so menus
    /// never show through to what lies behind them.
    /// </summary>
    public class CustomMenuColorTable : ProfessionalColorTable
    {
        public override Color MenuItemSelected => MainWindow.Opaque(AppThemeManager.Current.SurfaceCard);
        /// <summary>
        /// Borders use the theme colour directly, without MainWindow.Opaque.
        /// </summary>
        public override Color MenuItemBorder => AppThemeManager.Current.AccentCyan;
        public override Color MenuBorder => AppThemeManager.Current.BorderColor;
        public override Color MenuItemSelectedGradientBegin => MainWindow.Opaque(AppThemeManager.Current.SurfaceCard);
        public override Color MenuItemSelectedGradientEnd => MainWindow.Opaque(AppThemeManager.Current.SurfaceCard);
        public override Color MenuItemPressedGradientBegin => MainWindow.Opaque(AppThemeManager.Current.SurfacePanel);
        public override Color MenuItemPressedGradientEnd => MainWindow.Opaque(AppThemeManager.Current.SurfacePanel);
        public override Color MenuItemPressedGradientMiddle => MainWindow.Opaque(AppThemeManager.Current.SurfacePanel);
        public override Color ToolStripDropDownBackground => MainWindow.Opaque(AppThemeManager.Current.SurfacePanel);
    }
    /// <summary>
    /// Item text is forced to the theme text colour, and the strip background is a flat fill with
    /// the opaque panel colour over the affected bounds instead of the base gradient.
    /// </summary>
    public class GoldMenuRenderer : ToolStripProfessionalRenderer
    {
        public GoldMenuRenderer() : base(new CustomMenuColorTable()) { }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor = AppThemeManager.Current.TextColor; base.OnRenderItemText(e); }
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) { using (var b = new SolidBrush(MainWindow.Opaque(AppThemeManager.Current.SurfacePanel))) e.Graphics.FillRectangle(b, e.AffectedBounds); }
    }
}
