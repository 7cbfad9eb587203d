using System.Drawing;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using ZalreLor;

namespace ZalreLor
{
    /// <summary>
    /// Each property reads AppThemeManager.Current when the renderer asks for it, so a theme switch
    /// shows on the next repaint.
    /// </summary>
    public class CustomMenuColorTable : ProfessionalColorTable
    {
        public override Color MenuItemSelected => Form1.A(AppThemeManager.Current.SurfaceCard);
        /// <summary>
        /// Borders use the theme colour directly, without Form1.A.
        /// </summary>
        public override Color MenuItemBorder => AppThemeManager.Current.AccentCyan;
        public override Color MenuBorder => AppThemeManager.Current.BorderColor;
        public override Color MenuItemSelectedGradientBegin => Form1.A(AppThemeManager.Current.SurfaceCard);
        public override Color MenuItemSelectedGradientEnd => Form1.A(AppThemeManager.Current.SurfaceCard);
        public override Color MenuItemPressedGradientBegin => Form1.A(AppThemeManager.Current.SurfacePanel);
        public override Color MenuItemPressedGradientEnd => Form1.A(AppThemeManager.Current.SurfacePanel);
        public override Color MenuItemPressedGradientMiddle => Form1.A(AppThemeManager.Current.SurfacePanel);
        public override Color ToolStripDropDownBackground => Form1.A(AppThemeManager.Current.SurfacePanel);
    }
    public class GoldMenuRenderer : ToolStripProfessionalRenderer
    {
        public GoldMenuRenderer() : base(new CustomMenuColorTable()) { }
        /// <summary>
        /// TextColor is set before the base call because the base uses it when drawing, so every
        /// item's text follows the theme.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor = AppThemeManager.Current.TextColor; base.OnRenderItemText(e); }
        /// <summary>
        /// Fills the whole strip with the panel shade and skips the base call, so the base
        /// background is never drawn underneath.
        /// </summary>
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) { using (var b = new SolidBrush(Form1.A(AppThemeManager.Current.SurfacePanel))) e.Graphics.FillRectangle(b, e.AffectedBounds); }
    }
}
