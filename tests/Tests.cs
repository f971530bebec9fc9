/*
 * Drives the real PanelRadio and Badge as Main joins them, reaching private members by reflection.
 * All tests share apple_controls.json beside the test assembly, so xunit runs them one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// xunit builds a fresh instance for each test and calls Dispose after it, so the constructor and
/// Dispose bracket every test with a missing apple_controls.json.
/// </summary>
public class Tests : IDisposable {
    /// <summary>
    /// The type is found by assembly-qualified name, which is type PanelRadio in assembly
    /// PanelRadio; Type.GetType returns null if that assembly cannot be loaded.
    /// </summary>
    static readonly Type type = Type.GetType("PanelRadio, PanelRadio");
    /// <summary>
    /// The first seven entries are the key codes of the seven rows, in the order of the labels
    /// checked in DialogShowsSevenRowsWithLabels, and the last six are the pad order, a permutation
    /// of 0 to 5.
    /// </summary>
    static readonly int[] defaults = {116, 221, 219, 220, 118, 33, 34, 0, 1, 2, 3, 4, 5};
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// This is a valid table with the same key codes and pad indices as defaults, reordered, so a
    /// load of it shows up as changed data.
    /// </summary>
    const string other = "[33,34,116,221,219,220,118,5,4,3,2,1,0]";
    readonly string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "apple_controls.json");

    // Xvfb has no window manager, so the tests give a window the X input focus themselves.
    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    /// <summary>
    /// A revert value of 2 is RevertToParent and a time of zero is CurrentTime in Xlib.
    /// </summary>
    [DllImport("libX11.so.6")] static extern int XSetInputFocus(IntPtr d, IntPtr w, int revert, IntPtr time);
    [DllImport("libX11.so.6")] static extern int XSync(IntPtr d, bool discard);

    // Standard input for owned mode: a line per Add.
    class Lines : TextReader {
        public readonly BlockingCollection<string> Q = new BlockingCollection<string>();
        /// <summary>
        /// With an infinite timeout, TryTake blocks the reading thread until a test Adds a line, so
        /// the panel receives lines one at a time in Add order.
        /// </summary>
        public override string ReadLine() => Q.TryTake(out var s, -1) ? s : null;
    }

    /// <summary>
    /// File.Delete does nothing when the file is absent, so a clean start costs nothing.
    /// </summary>
    public Tests() => File.Delete(file);
    public void Dispose() => File.Delete(file);

    /// <summary>
    /// A pid of 0 gives the standalone dialog, shown at once, while any other pid gives owned mode,
    /// which starts hidden. The reader is swapped in before the instance exists.
    /// </summary>
    static Form Panel(int pid = 0, Lines stdin = null) {
        if (stdin != null) Console.SetIn(stdin);
        var p = (Form)Activator.CreateInstance(type, pid);
        if (pid == 0) p.Show();
        return p;
    }
    /// <summary>
    /// If the named field is renamed, GetField returns null and the test fails with a
    /// NullReferenceException rather than an assertion.
    /// </summary>
    static T Get<T>(Form p, string name) => (T)type.GetField(name, Private).GetValue(p);
    static int[] Data(Form p) => Get<int[]>(p, "data");
    static Button Key(Form p, int row) => Get<Button[]>(p, "keys")[row];
    static Button Named(Form p, string text) => p.Controls.OfType<Button>().Single(b => b.Text == text);
    /// <summary>
    /// ProcessCmdKey is called directly with an empty Message, and its result says whether the form
    /// handled the key.
    /// </summary>
    static bool Press(Form p, Keys k) => (bool)type.GetMethod("ProcessCmdKey", Private).Invoke(p, new object[] {new Message(), k});
    /// <summary>
    /// This calls the protected On method for the event, for example MouseDown gives OnMouseDown,
    /// so handlers run without real input.
    /// </summary>
    static void Raise(Control c, string e, EventArgs a) => c.GetType().GetMethod("On" + e, Private).Invoke(c, new object[] {a});
    /// <summary>
    /// Clicking a row's button starts capture for that row, and the next key press is what the row
    /// takes.
    /// </summary>
    static void Capture(Form p, int row, Keys k) { Key(p, row).PerformClick(); Press(p, k); }
    /// <summary>
    /// This pumps messages for at most 200 rounds of 10 ms, about 2 s. It returns quietly on
    /// timeout, so the following assert reports the failure.
    /// </summary>
    static void Pump(Func<bool> done) {
        for (int i = 0; i < 200 && !done(); i++) { Application.DoEvents(); Thread.Sleep(10); }
    }

    [Fact] public void DialogShowsSevenRowsWithLabels() {
        var p = Panel();
        Assert.Equal(new Size(460, 464), p.ClientSize);
        Assert.Equal(new[] {"F5", "]", "[", "\\", "F7", "Re Pág", "Av Pág"}, Enumerable.Range(0, 7).Select(i => Key(p, i).Text));
        Assert.Equal(new[] {0, 1, 2, 3, 4, 5}, Get<ComboBox[]>(p, "pads").Select(c => c.SelectedIndex));
    }

    [Fact] public void LoadTakesAGoodFile() {
        File.WriteAllText(file, "[ 33, 34, 116,221,219,220,118, 5,4,3,2,1,0 ]");
        Assert.Equal(new[] {33, 34, 116, 221, 219, 220, 118, 5, 4, 3, 2, 1, 0}, Data(Panel()));
    }

    [Fact] public void LoadKeepsDefaultsForABadFile() {
        // The bad tables are, in order: twelve entries, a duplicated 116, 255 in a key slot, pads
        // with 4 twice, and label text instead of numbers.
        foreach (var bad in new[] {"[116,221,219,220,118,33,34,0,1,2,3,4]", "[116,116,219,220,118,33,34,0,1,2,3,4,5]",
                "[255,221,219,220,118,33,34,0,1,2,3,4,5]", "[116,221,219,220,118,33,34,0,1,2,3,4,4]", "[F5,],[,\\,F7,Re Pág,Av Pág]"}) {
            File.WriteAllText(file, bad);
            Assert.Equal(defaults, Data(Panel()));
        }
    }

    [Fact] public void CaptureTakesKeysAndSideButtons() {
        var p = Panel();
        Capture(p, 2, Keys.F8);
        foreach (var (row, b) in new[] {(1, MouseButtons.XButton1), (3, MouseButtons.XButton2)}) {
            Key(p, row).PerformClick();
            Raise(Key(p, row), "MouseDown", new MouseEventArgs(b, 1, 0, 0, 0));
        }
        // Row 0 keeps 116, row 1 stores 5 for XButton1, row 2 stores 119 for F8, and row 3 stores
        // 6 for XButton2.
        Assert.Equal(new[] {116, 5, 119, 6}, Data(p).Take(4));
        Assert.Equal(new[] {"Ratón 4", "F8", "Ratón 5"}, new[] {1, 2, 3}.Select(i => Key(p, i).Text));
    }

    [Fact] public void CaptureRules() {
        var p = Panel();
        // Escape during capture cancels it, leaving data and label alone and keeping the dialog
        // open, unlike Escape outside capture.
        Capture(p, 1, Keys.Escape);
        Assert.Equal(defaults, Data(p));
        Assert.Equal("]", Key(p, 1).Text);
        Assert.True(p.Visible);
        // A bare modifier does not end capture, so row 1 is still waiting. Shift plus A then
        // stores 65, the key code without the modifier.
        Capture(p, 1, Keys.ShiftKey);
        Assert.Equal(1, Get<int>(p, "capture"));
        Press(p, Keys.Shift | Keys.A);
        Assert.Equal(65, Data(p)[1]);
        // 219 already belongs to row 2, so the rows swap: row 0 takes 219 and row 2 takes row 0's
        // old 116.
        Capture(p, 0, (Keys)219);
        Assert.Equal(new[] {219, 65, 116}, Data(p).Take(3));
    }

    [Fact] public void PadChoiceSwapsToKeepAPermutation() {
        var p = Panel();
        var c = Get<ComboBox[]>(p, "pads")[1];
        // Setting SelectedIndex in code does not fire SelectionChangeCommitted, so it is raised by
        // hand. Slot 4 held 4, so it takes slot 1's old 1.
        c.SelectedIndex = 4;
        Raise(c, "SelectionChangeCommitted", EventArgs.Empty);
        Assert.Equal(new[] {0, 4, 2, 3, 1, 5}, Data(p).Skip(7));
        Assert.Equal(1, Get<ComboBox[]>(p, "pads")[4].SelectedIndex);
    }

    [Fact] public void SaveWritesTheTableThatLoadReadsBackAndCloses() {
        var p = Panel();
        Capture(p, 2, Keys.F8);
        Named(p, "Guardar").PerformClick();
        Assert.Equal("[116,221,119,220,118,33,34,0,1,2,3,4,5]", File.ReadAllText(file));
        Assert.True(p.IsDisposed);
        // A second panel loads the saved row 2 change, adds F9 on row 6, and saves again. A third
        // panel then reads both changes back.
        p = Panel();
        Capture(p, 6, Keys.F9);
        Named(p, "Guardar").PerformClick();
        Assert.Equal(new[] {116, 221, 119, 220, 118, 33, 120}, Data(Panel()).Take(7));
    }

    [Fact] public void SaveFailureShowsTheMessageAndStaysOpen() {
        var p = Panel();
        // A directory at the file's path makes the write fail. The finally block removes it and
        // any .tmp file left beside it.
        Directory.CreateDirectory(file);
        try {
            Named(p, "Guardar").PerformClick();
            Assert.True(p.Visible);
            Assert.Contains("apple_controls.json", Get<Label>(p, "info").Text);
        } finally { Directory.Delete(file); File.Delete(file + ".tmp"); }
    }

    [Fact] public void RestablecerPutsTheDefaultsBack() {
        File.WriteAllText(file, other);
        var p = Panel();
        Named(p, "Restablecer").PerformClick();
        Assert.Equal(defaults, Data(p));
        Assert.Equal("F5", Key(p, 0).Text);
    }

    [Fact] public void DismissClosesTheDialogAndHidesTheOwnedPanel() {
        // Outside capture, Cancelar, Escape and F5 each dispose the standalone dialog.
        foreach (var way in new Action<Form>[] {p => Named(p, "Cancelar").PerformClick(), p => Press(p, Keys.Escape), p => Press(p, Keys.F5)}) {
            var p = Panel();
            way(p);
            Assert.True(p.IsDisposed);
        }
        // An owned panel, here pid 1, only hides on Cancelar, so it can be shown again.
        var owned = Panel(1, new Lines());
        owned.Show();
        Named(owned, "Cancelar").PerformClick();
        Assert.False(owned.Visible || owned.IsDisposed);
    }

    [Fact] public void OwnedModeRunsUntilStandardInputEnds() {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PanelRadio.exe");
        // The real executable runs under mono with pid 1. Once standard input closes, it must exit
        // with code 0 within 20 s, and it is killed on timeout so it cannot outlive the test.
        var run = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" 1") { UseShellExecute = false, RedirectStandardInput = true });
        run.StandardInput.WriteLine("menu");
        run.StandardInput.WriteLine("show");
        run.StandardInput.Close();
        var ended = run.WaitForExit(20000);
        if (!ended) run.Kill();
        Assert.True(ended);
        Assert.Equal(0, run.ExitCode);
    }

    [Fact] public void OwnedMenuReloadsAndShowsAndCloseOnlyHides() {
        var stdin = new Lines();
        var p = Panel(1, stdin);
        Assert.False(p.Visible);
        File.WriteAllText(file, other);
        stdin.Q.Add("menu");
        Pump(() => p.Visible);
        // The menu line reloaded the file, so row 0 now holds the 33 from other.
        Assert.Equal(33, Data(p)[0]);
        p.Close();
        Assert.False(p.Visible || p.IsDisposed);
    }

    // A focused 1152x700 window at (100, 50) scales by 0.6: a 63-pixel badge, 544 in from its left, 26 + 22 down.
    static Form Focused() {
        var f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new Point(100, 50), ClientSize = new Size(1152, 700) };
        f.Show();
        Application.DoEvents();
        var d = XOpenDisplay(IntPtr.Zero);
        // XSync flushes the request, so the focus change is in effect before the badge checks it.
        XSetInputFocus(d, f.Handle, 2, IntPtr.Zero);
        XSync(d, false);
        return f;
    }
    /// <summary>
    /// This is the test process's own pid, which owns the window that Focused creates.
    /// </summary>
    static int Me => Process.GetCurrentProcess().Id;

    [Fact] public void BadgeSitsOverTheFocusedWindowOfThePid() {
        using (Focused()) {
            var stdin = new Lines();
            var badge = Get<Form>(Panel(Me, stdin), "badge");
            stdin.Q.Add("show");
            // The first show may place the window by default; the next tick moves it into place.
            Pump(() => badge.Visible && badge.Left == 644);
            Assert.Equal(new Rectangle(644, 98, 63, 63), badge.Bounds);
            badge.Hide();
        }
    }

    [Fact] public void BadgeHidesUnlessEveryConditionHolds() {
        using (var target = Focused()) {
            var stdin = new Lines();
            var p = Panel(Me, stdin);
            var badge = Get<Form>(p, "badge");
            var pid = type.GetField("pid", Private);
            stdin.Q.Add("show");
            // Each pair breaks one condition and then restores it: a hide line, the menu showing
            // the panel, another pid, and a target height of 299. The badge must reappear before
            // each next pair.
            foreach (var (on, off) in new (Action on, Action off)[] {
                    (() => stdin.Q.Add("hide"), () => stdin.Q.Add("show")),
                    (() => stdin.Q.Add("menu"), () => p.Close()),
                    (() => pid.SetValue(p, 1), () => pid.SetValue(p, Me)),
                    (() => target.Height = 299, () => target.Height = 700)}) {
                Pump(() => badge.Visible);
                Assert.True(badge.Visible);
                on();
                Pump(() => !badge.Visible);
                Assert.False(badge.Visible);
                off();
            }
            badge.Hide();
        }
    }
}
