/*
 * A borderless, topmost window with no taskbar entry that shows the embedded wheel image zoomed to
 * fit, with lime pixels see-through; showing it does not take focus from the active window.
 */
using System.Drawing;
using System.Windows.Forms;

internal class Badge : Form {
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams { get {
        var p = base.CreateParams;
        // The extra flags are ORed in, so the base styles that Windows Forms supplies are kept.
        p.ExStyle |= 0x08000000 | 0x00000080 | 0x00000020;
        return p;
    } }
    public Badge() {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        TransparencyKey = Color.Lime; /* fondo verde = zona invisible en el PNG */
        BackColor = Color.FromArgb(23, 23, 30);
        BackgroundImage = Image.FromStream(typeof(Badge).Assembly.GetManifestResourceStream("wheel.png"));
        BackgroundImageLayout = ImageLayout.Zoom;
    }
}
