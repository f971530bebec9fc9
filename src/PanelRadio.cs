/*
 * Edits a table of thirteen integers: seven key codes, one per action row, then six
 * controller-button indices for rows one to six that stay a permutation of 0 to 5. The table is
 * loaded from and saved to a bracketed list next to the executable. With no argument the panel
 * runs as an ordinary dialog. Given a process id, it starts hidden, takes commands from standard
 * input, and a 50 ms timer keeps a Badge over that process's foreground window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

class PanelRadio : Form {
    /// <summary>
    /// Indices 0–6 hold key codes; indices 7–12 hold the pad choices for rows 1–6, where data[i +
    /// 7] feeds pads[i].
    /// </summary>
    static readonly int[] defaults = {116, 221, 219, 220, 118, 33, 34, 0, 1, 2, 3, 4, 5};
    readonly string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "apple_controls.json");
    int[] data = (int[])defaults.Clone();
    string[] labels = {"Abrir menú", "Siguiente", "Anterior", "Pausa / reproducir", "Aleatorio", "Subir volumen", "Bajar volumen"};
    string[] buttons = {"Círculo", "Cuadrado", "Triángulo", "R1", "Arriba", "Abajo"};
    Button[] keys = new Button[7];
    ComboBox[] pads = new ComboBox[6];
    Color pink = Color.FromArgb(223, 39, 82);
    Label info;
    int capture = -1, pid;
    bool wheel;
    Badge badge = new Badge();

    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr w, out int pid);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr w, out Rectangle r);
    [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr w, ref Point p);

    Label TextAt(string s, int x, int y, int w) {
        var l = new Label { Text = s, Location = new Point(x, y), Size = new Size(w, 30), TextAlign = ContentAlignment.MiddleLeft };
        Controls.Add(l);
        return l;
    }
    Button Btn(string s, int x, int y, int w) {
        var b = new Button { Text = s, Location = new Point(x, y), Size = new Size(w, 31), BackColor = Color.FromArgb(51, 51, 64), FlatStyle = FlatStyle.Flat };
        b.FlatAppearance.BorderSize = 0;
        Controls.Add(b);
        return b;
    }

    public PanelRadio(int owner) {
        pid = owner;
        Text = "VI Radio  ·  Apple Music";
        TopMost = true; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10);
        BackColor = Color.FromArgb(25, 25, 33); ForeColor = Color.White;
        ClientSize = new Size(460, 464);
        TextAt("Apple Music    /    Controles", 20, 14, 420).Font = new Font("Segoe UI", 15, FontStyle.Bold);
        TextAt("Acción", 20, 55, 130); TextAt("Tecla o ratón", 165, 55, 125); TextAt("←  +  mando", 301, 55, 145);
        for (int i = 0; i < 7; i++) {
            int n = i;
            int y = 90 + i * 39;
            TextAt(labels[i], 20, y, 145);
            keys[i] = Btn("", 164, y, 121);
            keys[i].Click += (s, e) => { capture = n; RefreshKeys(); info.Text = "Pulsa una tecla o Ratón 4/5. Esc cancela."; };
            // Side mouse buttons are stored as codes 5 and 6 and go to whichever row is capturing;
            // when no row is capturing, Assign ignores them.
            keys[i].MouseDown += (s, e) => { if (e.Button == MouseButtons.XButton1) Assign((int)Keys.XButton1); if (e.Button == MouseButtons.XButton2) Assign((int)Keys.XButton2); };
            if (i != 0) {
                var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(302, y + 3), Width = 137 };
                c.Items.AddRange(buttons);
                Controls.Add(c);
                pads[i - 1] = c;
                c.SelectionChangeCommitted += (s, e) => {
                    // Swaps values so the six pad indices stay distinct: if row 2 holds 1 at
                    // data[8] and picks 4, which sits at data[11], then data[11] becomes 1 and
                    // data[8] becomes 4.
                    int p = Array.IndexOf(data, c.SelectedIndex, 7);
                    data[p] = data[n + 6];
                    data[n + 6] = c.SelectedIndex;
                    RefreshKeys();
                };
            }
        }
        info = TextAt("F5 también activa el modo a pie de VODKA.", 20, 363, 425);
        info.ForeColor = Color.LightPink;
        Btn("Restablecer", 20, 411, 125).Click += (s, e) => { data = (int[])defaults.Clone(); capture = -1; RefreshKeys(); };
        Btn("Cancelar", 198, 411, 110).Click += (s, e) => Dismiss();
        var save = Btn("Guardar", 317, 411, 122);
        save.BackColor = pink;
        save.Click += (s, e) => SaveData();
        LoadData();
        // When the panel belongs to a process, a user close only hides it, so the next menu
        // command can show it again.
        FormClosing += (s, e) => { if (pid != 0 && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); capture = -1; } };
        if (pid == 0) return;
        var poll = new System.Windows.Forms.Timer { Interval = 50 };
        poll.Tick += (s, e) => UpdateBadge();
        poll.Start();
        // Reading Handle creates the window handle, which BeginInvoke from the reader thread needs
        // even though the form has never been shown.
        _ = Handle;
        new Thread(() => {
            string line;
            // ReadLine returns null when standard input ends, and the message loop is then ended
            // on the UI thread.
            while ((line = Console.ReadLine()) != null) {
                var c = line;
                BeginInvoke((Action)(() => {
                    // The menu command reloads the file and drops unsaved edits; any other line
                    // turns the wheel on only if it is exactly show.
                    if (c == "menu") { LoadData(); Show(); Activate(); }
                    else { wheel = c == "show"; UpdateBadge(); }
                }));
            }
            BeginInvoke((Action)Application.ExitThread);
        }) { IsBackground = true }.Start();
    }

    void LoadData() {
        data = (int[])defaults.Clone();
        try {
            // Any read or parse failure leaves the defaults in place; int.Parse accepts spaces
            // around each number.
            var values = File.ReadAllText(file).Trim().Trim('[', ']').Split(',').Select(int.Parse).ToArray();
            // Only a full table is taken: seven distinct codes from 1 to 254, and six pad indices
            // that sort to 0 through 5.
            if (values.Length == 13 && values.Take(7).All(x => x > 0 && x < 255) && values.Take(7).Distinct().Count() == 7
                    && values.Skip(7).OrderBy(x => x).SequenceEqual(defaults.Skip(7)))
                data = values;
        } catch (IOException) { } catch (FormatException) { } catch (OverflowException) { }
        RefreshKeys();
    }

    void RefreshKeys() {
        for (int i = 0; i < 7; i++) {
            var v = (Keys)data[i];
            // A few codes get fixed labels, including 5 and 6 for the mouse side buttons; every
            // other code shows its Keys name.
            keys[i].Text = capture == i ? "Pulsa tecla…" : v == Keys.OemCloseBrackets ? "]" : v == Keys.OemOpenBrackets ? "[" : v == Keys.XButton2 ? "Ratón 5" :
                v == Keys.XButton1 ? "Ratón 4" : v == Keys.OemPipe ? "\\" : v == Keys.PageDown ? "Av Pág" : v == Keys.PageUp ? "Re Pág" : v.ToString();
            keys[i].BackColor = capture == i ? pink : Color.FromArgb(51, 51, 64);
            if (i < 6) pads[i].SelectedIndex = data[i + 7];
        }
    }

    void Assign(int code) {
        if (capture < 0) return;
        if (code == (int)Keys.Escape) { capture = -1; RefreshKeys(); return; }
        // Rejected codes leave capture set, so the row keeps waiting for another key.
        if (new[] {Keys.ShiftKey, Keys.ControlKey, Keys.Menu, Keys.LWin, Keys.RWin, Keys.LShiftKey, Keys.RShiftKey, Keys.LControlKey, Keys.RControlKey,
                Keys.LMenu, Keys.RMenu}.Contains((Keys)code) || code < 1 || code > 254) return;
        // A code already used by another row is swapped: if the capturing row 1 holds 221 and 220
        // is pressed while row 3 holds it, row 3 gets 221 and row 1 gets 220.
        int repeated = Array.IndexOf(data, code, 0, 7);
        if (repeated >= 0) data[repeated] = data[capture];
        data[capture] = code;
        capture = -1;
        RefreshKeys();
        info.Text = "Pulsa Guardar para aplicar los cambios.";
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys kd) {
        // Masking drops the modifier bits, so Shift plus a key gives the plain key code.
        int k = (int)(kd & Keys.KeyCode);
        if (capture >= 0) { Assign(k); return true; }
        if (k == (int)Keys.Escape || k == data[0]) { Dismiss(); return true; }
        return base.ProcessCmdKey(ref msg, kd);
    }

    void Dismiss() {
        capture = -1;
        if (pid == 0) Close(); else Hide();
    }

    void SaveData() {
        try {
            var temp = file + ".tmp";
            // The table is written to a temporary file first and then swapped in, in the same
            // bracketed form that LoadData parses; on any error the message is shown and the panel
            // stays open.
            File.WriteAllText(temp, "[" + string.Join(",", data) + "]");
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
            Dismiss();
        } catch (Exception ex) { info.Text = ex.Message; }
    }

    void UpdateBadge() {
        var w = GetForegroundWindow();
        GetWindowThreadProcessId(w, out int p);
        var o = Point.Empty;
        // The badge hides unless the wheel is on, the panel is hidden, the foreground window
        // belongs to pid, both Win32 calls succeed and the client area is at least 300 tall.
        if (!wheel || Visible || p != pid || !GetClientRect(w, out var r) || !ClientToScreen(w, ref o) || r.Height < 300) { badge.Hide(); return; }
        // Layout is scaled to a centred 1920×1080 box: a 2560×1080 client gives scale 1, a
        // 106-pixel badge, an x offset of 1227 and a y offset of 37.
        double scale = Math.Min(r.Width / 1920.0, r.Height / 1080.0);
        int diameter = (int)(106 * scale);
        badge.SetBounds(o.X + (r.Width - diameter) / 2, o.Y + (int)((r.Height - 1080 * scale) / 2 + 37 * scale), diameter, diameter);
        if (!badge.Visible) badge.Show();
    }

    [STAThread]
    static void Main(string[] args) {
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        int owner = args.Length == 0 ? 0 : int.Parse(args[0]);
        var panel = new PanelRadio(owner);
        // In owned mode the loop runs without a main form, so the panel stays hidden until a menu
        // command arrives, and the loop ends through ExitThread.
        if (owner == 0) Application.Run(panel); else Application.Run();
    }
}
