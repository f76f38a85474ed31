/*
 * Runs a desktop focus timer that keeps one chosen app in front and also acts as a Chrome native
 * messaging host for a companion extension. Both modes share one JSON file under local app data:
 * the window writes the desk (settings, active session, history) and the host reads it on each
 * extension message to report the active session's browser rules. In window mode, a half-second
 * timer counts down, ends the session on expiry, and minimizes foreground windows that fail the
 * session's app rules. The host touches a marker file on every message, and the window checks its
 * age before allowing browser rules.
 */
using System;
using System.Collections.Generic;
using System.Media;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// User settings; Start copies them into each session, so later edits leave a running session
/// unchanged except where Settings copies fields across.
/// </summary>
public class Rules
{
  public bool SingleTab;
  public bool FilterApps = true;
  public bool AllowApps = true;
  public bool FilterSites = true;
  public bool AllowSites = true;
  public bool Floating = true;
  public string AppsAllowed = string.Empty;
  public string AppsBlocked = string.Empty;
  public string SitesAllowed = string.Empty;
  public string SitesBlocked = string.Empty;
  public string Sound = "Asterisk";
  public int Minutes = 25;
  public int Goal = 4;
  public int Volume = 70;
}
public class Session
{
  public string Name;
  public string App;
  public string Id;
  /// <summary>
  /// Start and End are UTC DateTime ticks taken from Program.Now.
  /// </summary>
  public long Start;
  public long End;
  public int Minutes;
  public Rules Rules;
}
public class Record
{
  public Session Session;
  public string Note = string.Empty;
}
public class Desk
{
  public Session Active;
  /// <summary>
  /// Id of the session that just ended and still awaits a note; while set and no session is active,
  /// Draw shows the review panel.
  /// </summary>
  public string Review;
  public Rules Options = new Rules();
  /// <summary>
  /// Newest first, because Tick inserts each finished session at index 0.
  /// </summary>
  public List<Record> History = new List<Record>();
}
internal class Program
{
  internal static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FocusLock");
  internal static readonly string FileName = Path.Combine(Folder, "sessions.json");
  internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
  internal static long Now { get { return DateTime.UtcNow.Ticks; } }
  /// <summary>
  /// Returns an empty desk when no file exists yet, so first launch needs no setup.
  /// </summary>
  internal static Desk Read()
  {
    if (!File.Exists(FileName))
    {
      return new Desk();
    }
    // FileShare.Delete lets the other process swap the file through Save while this read is open.
    using (FileStream stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
    using (StreamReader reader = new StreamReader(stream))
    {
      return Json.Deserialize<Desk>(reader.ReadToEnd());
    }
  }
  /// <summary>
  /// Writes the whole desk to a side file, then swaps it in, so a reader never sees a half-written
  /// file; File.Replace needs the target to exist, hence Move on the first save.
  /// </summary>
  internal static void Save(Desk d)
  {
    string next = FileName + ".new";
    File.WriteAllText(next, Json.Serialize(d));
    if (File.Exists(FileName))
    {
      File.Replace(next, FileName, null);
    }
    else
    {
      File.Move(next, FileName);
    }
  }
  /// <summary>
  /// Normalizes a user list: splits on line breaks, commas and semicolons, trims, lowercases and
  /// removes duplicates; e.g. "GitHub.com, ,docs.rs;github.com" gives ["github.com", "docs.rs"],
  /// and null gives an empty array.
  /// </summary>
  internal static string[] Items(string text)
  {
    return (text ?? string.Empty)
      .Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
      .Select(x => x.Trim().ToLowerInvariant())
      .Where(x => x.Length > 0)
      .Distinct()
      .ToArray();
  }
  /// <summary>
  /// Native messaging loop: each request is a 4-byte length followed by that many bytes, and the
  /// reply uses the same framing; the request content is read but ignored.
  /// </summary>
  private static void Host()
  {
    using (BinaryReader input = new BinaryReader(Console.OpenStandardInput()))
    using (BinaryWriter output = new BinaryWriter(Console.OpenStandardOutput()))
    while (true)
    {
      int size;
      // A clean end of stdin means Chrome closed the port, so the host exits.
      try { size = input.ReadInt32(); }
      catch (EndOfStreamException) { return; }
      // Sizes outside 1–4096 or a short read also end the loop rather than risking a misaligned
      // stream.
      if (size < 1 || size > 4096 || input.ReadBytes(size).Length != size) return;
      // Heartbeat: Start treats a marker written within the last 10 seconds as proof the extension
      // is connected.
      File.WriteAllText(Path.Combine(Folder, "chrome.ready"), string.Empty);
      Session active = Read().Active;
      object reply = new { active = false };
      // An expired session still stored as Active is reported as inactive, so browser rules lapse
      // even before the window's Tick clears it.
      if (active != null && active.End > Now)
      {
        Rules r = active.Rules;
        // end shifts the UTC ticks by a fixed offset and divides by ticks per millisecond, giving
        // a millisecond count for the extension; sites carries only the list matching the
        // allow/block mode.
        reply = new
        {
          active = true,
          id = active.Id,
          end = (active.End - 621355968000000000L) / TimeSpan.TicksPerMillisecond,
          lockTab = r.SingleTab && active.App.Equals("chrome", StringComparison.OrdinalIgnoreCase),
          filter = r.FilterSites,
          allow = r.AllowSites,
          sites = Items(r.AllowSites ? r.SitesAllowed : r.SitesBlocked)
        };
      }
      byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(reply));
      output.Write(payload.Length);
      output.Write(payload);
      output.Flush();
    }
  }
  [STAThread]
  private static void Main(string[] args)
  {
    Directory.CreateDirectory(Folder);
    // Chrome launches a native host with the calling extension's origin as the first argument,
    // which selects host mode instead of the window.
    if (args.Length > 0 && args[0].StartsWith("chrome-extension://")) { Host(); return; }
    bool first;
    // Named mutex keeps a single window instance per session; a second launch just returns.
    using (new Mutex(true, @"Local\FocusLock.Windows", out first))
    {
      if (!first) return;
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      try
      {
        // Rewrites the bundled manifest with this executable's path and registers it under the
        // per-user Chrome key, on every window start, so the host path follows the program if it
        // moves.
        var manifest = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.template.json")));
        manifest["path"] = Application.ExecutablePath;
        string manifestFile = Path.Combine(Folder, "chrome-host.json");
        File.WriteAllText(manifestFile, Json.Serialize(manifest));
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Google\Chrome\NativeMessagingHosts\site.focuslock.session")) key.SetValue(string.Empty, manifestFile);
        Application.Run(new DeskWindow(Read()));
      }
      catch (Exception e)
      {
        // Any startup failure, including a missing template, is shown once and the program exits.
        MessageBox.Show(e.Message, "Focus Lock", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }
  }
}
internal class DeskWindow : Form
{
  private static readonly Color Lavender = Color.FromArgb(200, 187, 237);
  private static readonly Color Paper = Color.FromArgb(255, 251, 237);
  private static readonly Color Ink = Color.FromArgb(41, 38, 52);
  private static readonly Color Coral = Color.FromArgb(255, 168, 169);
  private Desk desk; private FlowLayoutPanel body; private Label clock; private TextBox task, note;
  private ComboBox apps; private NumericUpDown duration; private System.Windows.Forms.Timer ticker = new System.Windows.Forms.Timer { Interval = 500 };
  /// <summary>
  /// Own process id, excluded from the app list and from foreground checks so the timer window is
  /// never minimized.
  /// </summary>
  private int own = Process.GetCurrentProcess().Id;
  [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
  [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr hwnd, int cmd);
  [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
  public DeskWindow(Desk data)
  {
    desk = data;
    Text = "Focus Lock";
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    BackColor = Lavender; ForeColor = Ink; Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;
    ClientSize = new Size(485, 610); MinimumSize = new Size(495, 420);
    body = Stack(); body.Dock = DockStyle.Fill; body.AutoScroll = true; body.Padding = new Padding(14); Controls.Add(body);
    // While a session is running, only user-initiated closes are cancelled; shutdown and other
    // reasons still close the form.
    FormClosing += (o, e) => { if (desk.Active != null && desk.Active.End > Program.Now && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; SystemSounds.Beep.Play(); } };
    Draw();
    ticker.Tick += (o, e) => Tick();
    ticker.Start();
  }
  private static FlowLayoutPanel Stack()
  {
    return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
  }
  private static Label LabelOf(string s)
  {
    return new Label { Text = s, AutoSize = true, MaximumSize = new Size(425, 0), Margin = new Padding(3, 5, 3, 5) };
  }
  private static Button Btn(string s, Action run, bool primary = false)
  {
    Button button = new Button { Text = s, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = primary ? Coral : Paper, ForeColor = Ink, Font = new Font("Consolas", 10, FontStyle.Bold) };
    button.Click += (o, e) => run(); return button;
  }
  /// <summary>
  /// Clamps the starting value into 1..max so the control never rejects it.
  /// </summary>
  private static NumericUpDown Number(int value, int max) { return new NumericUpDown { Minimum = 1, Maximum = max, Value = Math.Max(1, Math.Min(value, max)), Width = 65 }; }
  private static FlowLayoutPanel Row(params Control[] children) { FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(435, 0) }; row.Controls.AddRange(children); return row; }
  private FlowLayoutPanel PanelFor(string title)
  {
    FlowLayoutPanel panel = Stack(); panel.Padding = new Padding(9); panel.BackColor = Paper; panel.BorderStyle = BorderStyle.FixedSingle; panel.MinimumSize = new Size(440, 0);
    Label header = LabelOf(title); header.Font = new Font("Consolas", 11, FontStyle.Bold); header.BackColor = Lavender;
    header.AutoSize = false; header.Width = 410; header.Height = 26; header.TextAlign = ContentAlignment.MiddleCenter;
    panel.Controls.Add(header); body.Controls.Add(panel); return panel;
  }
  /// <summary>
  /// Disposing a child removes it from its parent, so the loop shrinks the collection until empty.
  /// </summary>
  private static void Clear(Control c) { while (c.Controls.Count > 0) c.Controls[0].Dispose(); }
  /// <summary>
  /// Rebuilds the whole window from the desk: one of three panels (running session, review, setup)
  /// chosen in that priority, then history; fields such as clock, task, apps and duration point at
  /// the latest controls only.
  /// </summary>
  private void Draw()
  {
    body.SuspendLayout(); Clear(body);
    Label heading = LabelOf("Focus Lock."); heading.Font = new Font("Georgia", 26, FontStyle.Bold);
    body.Controls.Add(Row(new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Width = 48, Height = 48 }, heading));
    TopMost = desk.Active != null && desk.Active.Rules.Floating;
    if (desk.Active != null)
    {
      FlowLayoutPanel panel = PanelFor("Focus session");
      panel.Controls.Add(Row(LabelOf(desk.Active.Name), Btn("Settings", Settings)));
      clock = LabelOf(string.Empty); clock.Font = new Font("Consolas", 40, FontStyle.Bold); panel.Controls.Add(clock);
      panel.Controls.Add(LabelOf("Focus app · " + desk.Active.App)); UpdateClock();
    }
    else if (desk.Review != null)
    {
      FlowLayoutPanel panel = PanelFor("Session complete"); panel.Controls.Add(LabelOf("What did you accomplish?"));
      note = new TextBox { Width = 405 }; panel.Controls.Add(note);
      panel.Controls.Add(Btn("Save", () => { Record r = desk.History.Find(x => x.Session.Id == desk.Review); if (r != null) r.Note = note.Text; desk.Review = null; Program.Save(desk); Draw(); }, true));
    }
    else
    {
      FlowLayoutPanel panel = PanelFor("Session setup");
      task = new TextBox { Width = 408 };
      panel.Controls.Add(Row(LabelOf("Session name"), Btn("Settings", Settings)));
      panel.Controls.Add(task);
      apps = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 }; RefreshApps();
      panel.Controls.Add(Row(LabelOf("Focus app"), apps, Btn("Refresh", RefreshApps)));
      duration = Number(desk.Options.Minutes, 480);
      panel.Controls.Add(Row(LabelOf("Minutes"), duration));
      panel.Controls.Add(Row(new[] { 15, 25, 45, 60 }.Select(n => Btn(n + "m", () => duration.Value = n)).ToArray()));
      panel.Controls.Add(Btn("Start focus session", Start, true));
    }
    FlowLayoutPanel history = PanelFor("Session history");
    // Counts records whose end falls on today's local date against the daily goal.
    int done = desk.History.Count(r => new DateTime(r.Session.End, DateTimeKind.Utc).ToLocalTime().Date == DateTime.Today);
    history.Controls.Add(LabelOf("Daily goal " + done + "/" + desk.Options.Goal + "   ·   Total " + desk.History.Count));
    // Shows the 30 newest records only.
    foreach (Record record in desk.History.Take(30))
    {
      history.Controls.Add(LabelOf(new DateTime(record.Session.Start, DateTimeKind.Utc).ToLocalTime().ToString("g") + " · " + record.Session.Name + " · " + record.Session.Minutes + "m · " + record.Session.App + (record.Note.Length > 0 ? "\n" + record.Note : string.Empty)));
    }
    body.ResumeLayout(true);
  }
  private void RefreshApps()
  {
    string previous = apps.SelectedItem as string;
    var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (Process p in Process.GetProcesses()) using (p) { try { if (p.Id != own && p.MainWindowHandle != IntPtr.Zero) found.Add(p.ProcessName); } catch (InvalidOperationException) {} }
    // Restores the previous pick when it is still running; IndexOf returns -1 otherwise, which
    // Math.Max turns into the first item.
    apps.Items.Clear(); apps.Items.AddRange(found.Cast<object>().ToArray()); if (found.Count > 0) apps.SelectedIndex = Math.Max(0, apps.Items.IndexOf(previous ?? string.Empty));
  }
  private void Start()
  {
    string app = apps.SelectedItem as string;
    if (app == null) { MessageBox.Show("Open the app you want to work in, then click Refresh."); return; }
    // Browser rules matter only when tab locking targets Chrome or site filtering has a non-empty
    // list; only then is the heartbeat required.
    Rules options = desk.Options; bool locked = options.SingleTab && app.Equals("chrome", StringComparison.OrdinalIgnoreCase);
    if (locked || (options.FilterSites && Program.Items(options.AllowSites ? options.SitesAllowed : options.SitesBlocked).Length > 0))
      if (DateTime.UtcNow - File.GetLastWriteTimeUtc(Path.Combine(Program.Folder, "chrome.ready")) > TimeSpan.FromSeconds(10))
      { MessageBox.Show("Open Chrome and enable the bundled Focus Lock extension before starting with browser rules."); return; }
    if (MessageBox.Show("Stay with " + app + " for " + duration.Value + " minutes? Quit is disabled until time is up." + (locked ? " Chrome will close every other tab in this profile." : string.Empty), "Start focus session", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
    long now = Program.Now;
    // The JSON round trip makes a separate Rules copy for the session, so editing desk.Options
    // later does not alter it.
    desk.Active = new Session { Id = Guid.NewGuid().ToString(), Name = string.IsNullOrWhiteSpace(task.Text) ? "Focus session" : task.Text.Trim(), App = app, Minutes = (int)duration.Value, Start = now, End = now + TimeSpan.FromMinutes((int)duration.Value).Ticks, Rules = Program.Json.Deserialize<Rules>(Program.Json.Serialize(options)) };
    // Saving before Draw lets the host see the new session immediately.
    Program.Save(desk); Draw(); ActivateTarget();
  }
  private void ActivateTarget()
  {
    // Restores and focuses the first window of a process with the chosen name; ShowWindowAsync
    // command 9 is the Win32 restore command.
    foreach (Process p in Process.GetProcessesByName(desk.Active.App)) using (p) if (p.MainWindowHandle != IntPtr.Zero) { ShowWindowAsync(p.MainWindowHandle, 9); SetForegroundWindow(p.MainWindowHandle); break; }
  }
  /// <summary>
  /// Shows total minutes rather than hours, e.g. 90 minutes left gives "90:00"; remaining time is
  /// clamped at zero.
  /// </summary>
  private void UpdateClock() { TimeSpan remaining = TimeSpan.FromTicks(Math.Max(0, desk.Active.End - Program.Now)); clock.Text = ((int)remaining.TotalMinutes).ToString("00") + ":" + remaining.Seconds.ToString("00"); }
  // Runs every half second: ends the session on expiry and minimizes unwanted foreground apps in favour of the chosen one.
  private void Tick()
  {
    Session current = desk.Active; if (current == null) return;
    // On expiry the session moves to history, Review is set so the note panel appears, and the
    // desk is saved before the sound plays, since Play blocks the UI thread for about half a
    // second.
    if (Program.Now >= current.End) { desk.History.Insert(0, new Record { Session = current }); desk.Review = current.Id; desk.Active = null; Program.Save(desk); Draw(); Play(current.Rules); Activate(); return; }
    UpdateClock(); if (!current.Rules.FilterApps) return;
    // Ignores windows with no owning process and the timer's own window.
    IntPtr foreground = GetForegroundWindow(); uint pid; GetWindowThreadProcessId(foreground, out pid); if (pid == 0 || pid == (uint)own) return;
    try
    {
      using (Process p = Process.GetProcessById((int)pid))
      {
        string name = p.ProcessName.ToLowerInvariant();
        // The focus app and listed Windows shell, logon and Task Manager processes are never
        // minimized, so the user can still reach the system.
        if (name == current.App.ToLowerInvariant() || new[] { "explorer", "taskmgr", "consent", "winlogon", "lockapp", "logonui", "shellexperiencehost", "startmenuexperiencehost" }.Contains(name)) return;
        bool listed = Program.Items(current.Rules.AllowApps ? current.Rules.AppsAllowed : current.Rules.AppsBlocked).Contains(name);
        // Allow mode minimizes unlisted apps and block mode minimizes listed ones; e.g. with
        // AllowApps on and "code" allowed, "notepad" is not listed, listed (false) differs from
        // true, so it is minimized and the focus app restored.
        if (listed != current.Rules.AllowApps) { ShowWindowAsync(foreground, 6); ActivateTarget(); }
      }
    }
    catch (ArgumentException) { }
    catch (InvalidOperationException) { }
  }
  /// <summary>
  /// Builds and plays a mono 16-bit PCM WAV in memory: 12000 samples at 24000 Hz is half a second,
  /// 880 Hz for Bell and 660 Hz for any other sound.
  /// </summary>
  private static void Play(Rules r)
  {
    if (r.Sound == "None" || r.Volume == 0) return;
    int frequency = r.Sound == "Bell" ? 880 : 660; using (MemoryStream sound = new MemoryStream())
    using (BinaryWriter wav = new BinaryWriter(sound, Encoding.ASCII, true))
    {
      // RIFF size is 36 header bytes plus 2 bytes per sample.
      int samples = 12000; wav.Write(Encoding.ASCII.GetBytes("RIFF")); wav.Write(36 + 2 * samples); wav.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
      wav.Write(16); wav.Write((short)1); wav.Write((short)1); wav.Write(24000); wav.Write(48000); wav.Write((short)2); wav.Write((short)16); wav.Write(Encoding.ASCII.GetBytes("data")); wav.Write(2 * samples);
      for (int i = 0; i < samples; i++)
        wav.Write((short)(r.Volume * 200 * Math.Sin(i * 2 * Math.PI * frequency / 24000) * Math.Exp(-4.0 * i / samples)));
      sound.Position = 0; using (SoundPlayer player = new SoundPlayer(sound)) player.PlaySync();
    }
  }
  private void Settings()
  {
    // Edits a JSON copy, so closing without saving leaves desk.Options untouched.
    Rules r = Program.Json.Deserialize<Rules>(Program.Json.Serialize(desk.Options));
    using (Form form = new Form { Text = "Focus Lock · Settings", Icon = Icon, BackColor = Lavender, ClientSize = new Size(465, 580), StartPosition = FormStartPosition.CenterParent })
    {
      FlowLayoutPanel panel = Stack(); panel.Dock = DockStyle.Fill; panel.Padding = new Padding(12); panel.AutoScroll = true; form.Controls.Add(panel);
      Action<string, bool, Action<bool>> toggle = (label, val, set) => { CheckBox check = new CheckBox { Text = label, Checked = val, AutoSize = true }; check.CheckedChanged += (s, e) => set(check.Checked); panel.Controls.Add(check); };
      Action<string, string, Action<string>> box = (label, val, set) => { panel.Controls.Add(LabelOf(label)); TextBox t = new TextBox { Width = 400, Text = val }; t.TextChanged += (s, e) => set(t.Text); panel.Controls.Add(t); };
      toggle("Filter apps", r.FilterApps, x => r.FilterApps = x);
      toggle("Use app allow list (off uses block list)", r.AllowApps, x => r.AllowApps = x);
      box("Allowed apps · process names, comma-separated", r.AppsAllowed, x => r.AppsAllowed = x);
      box("Blocked apps", r.AppsBlocked, x => r.AppsBlocked = x);
      toggle("Filter websites in Chrome", r.FilterSites, x => r.FilterSites = x);
      toggle("Use website allow list (off uses block list)", r.AllowSites, x => r.AllowSites = x);
      box("Allowed domains · comma-separated", r.SitesAllowed, x => r.SitesAllowed = x);
      box("Blocked domains", r.SitesBlocked, x => r.SitesBlocked = x);
      Dictionary<string, string> collections = new Dictionary<string, string>
      {
        { "Research", "wikipedia.org, wikimedia.org, doi.org, crossref.org, semanticscholar.org, arxiv.org, jstor.org" },
        { "Study", "khanacademy.org, edx.org, coursera.org, openstax.org, mit.edu, archive.org" },
        { "Development", "github.com, gitlab.com, stackoverflow.com, swift.org, python.org, rust-lang.org, npmjs.com, developer.mozilla.org" },
        { "Design", "figma.com, adobe.com, canva.com, sketch.com, dribbble.com" },
        { "Writing", "overleaf.com, grammarly.com, zotero.org, notion.so, typst.app" }
      };
      // Captured right after the four text boxes: indexes 0–3 are allowed apps, blocked apps,
      // allowed domains and blocked domains, which the collection button relies on.
      TextBox[] siteFields = panel.Controls.OfType<TextBox>().ToArray();
      ComboBox collection = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
      collection.Items.AddRange(collections.Keys.ToArray()); collection.SelectedIndex = 0;
      // Merges the chosen collection into the site list for the current allow/block mode, passing
      // through Items so entries are lowercased and duplicates dropped.
      panel.Controls.Add(Row(collection, Btn("Add collection", () => { TextBox target = siteFields[r.AllowSites ? 2 : 3]; target.Text = string.Join(", ", Program.Items(target.Text + "," + collections[(string)collection.SelectedItem])); })));
      toggle("Lock Chrome to its starting tab and close other tabs", r.SingleTab, x => r.SingleTab = x);
      toggle("Keep timer above other windows", r.Floating, x => r.Floating = x);
      NumericUpDown min = Number(r.Minutes, 480), goal = Number(r.Goal, 50);
      panel.Controls.Add(Row(LabelOf("Default minutes"), min, LabelOf("Daily goal"), goal));
      ComboBox sound = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 }; sound.Items.AddRange(new object[] { "Asterisk", "Bell", "None" }); sound.SelectedItem = r.Sound;
      // Number clamps its start value to at least 1, so the control is built first and then opened
      // to 0 so a stored volume of 0 can be shown.
      NumericUpDown vol = Number(Math.Max(1, r.Volume), 100); vol.Minimum = 0; vol.Value = r.Volume;
      // Preview writes the chosen sound and volume into the working copy, so they persist only if
      // saved.
      panel.Controls.Add(Row(sound, LabelOf("Volume"), vol, Btn("Preview", () => { r.Sound = (string)sound.SelectedItem; r.Volume = (int)vol.Value; Play(r); })));
      panel.Controls.Add(Btn("Save settings", () =>
      {
        r.Minutes = (int)min.Value; r.Goal = (int)goal.Value; r.Sound = (string)sound.SelectedItem; r.Volume = (int)vol.Value;
        // Only the app-filter fields reach a running session; site, tab, float and sound settings
        // there stay as they were at start.
        desk.Options = r; if (desk.Active != null) { desk.Active.Rules.FilterApps = r.FilterApps; desk.Active.Rules.AllowApps = r.AllowApps; desk.Active.Rules.AppsAllowed = r.AppsAllowed; desk.Active.Rules.AppsBlocked = r.AppsBlocked; }
        // The setup panel's minutes control exists only when no session or review is shown, hence
        // the null and disposed checks.
        Program.Save(desk); if (duration != null && !duration.IsDisposed) duration.Value = r.Minutes; form.Close();
      }, true));
      form.ShowDialog(this);
    }
  }
}
