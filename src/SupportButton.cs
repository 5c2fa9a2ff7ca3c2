using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace MimeRex
{
    /// <summary>The badge at the toolbar's right edge; a click opens the vendor's support site.</summary>
    sealed class SupportButton : Button
    {
        const string SupportSite = "https://www.soltavex.example/support";

        public SupportButton()
        {
            Text = "Support";
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Palette.Series;
            ForeColor = Color.White;
            Cursor = Cursors.Hand;
        }

        /// <summary>The width the badge's text needs, with room either side.</summary>
        public int PreferredWidth => TextRenderer.MeasureText(Text, Font).Width + Dpi.Px(24);

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // No browser, or none registered for the link: the badge simply does nothing.
            try { Process.Start(new ProcessStartInfo(SupportSite) { UseShellExecute = true }); } catch { }
        }
    }
}
