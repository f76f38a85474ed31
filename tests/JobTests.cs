/*
 * Runs the FocusLock program end to end, as its user and as Chrome do. Helpers start it with mono
 * as a window or as a Chrome native-messaging host, speak the host's length-prefixed protocol over
 * its standard streams, and drive DeskWindow in-process by finding controls, clicking buttons and
 * answering the modal dialogs those clicks open. Program.Save and Program.Read bridge the two
 * sides through the shared data file, and every test starts from an empty Program.Folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Drives the program as its user and Chrome do. Its data and Mono registry live in a temporary
// XDG_DATA_HOME and HOME, never the user's; the window tests need an X display and stubs/user32 on LD_LIBRARY_PATH.
public class JobTests
{
  /// <summary>
  /// A fresh folder per test run, so runs never share saved desks, registry entries or marker
  /// files.
  /// </summary>
  static readonly string Data = Path.Combine(Path.GetTempPath(), "focuslock-tests-" + Guid.NewGuid().ToString("N"));
  static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FocusLock.exe");
  /// <summary>
  /// Set before any test touches Program, so Program.Folder and Mono's registry resolve under Data;
  /// child processes started by Run inherit both variables.
  /// </summary>
  static JobTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data); Environment.SetEnvironmentVariable("HOME", Data); }
  /// <summary>
  /// The assertion guards the deletion that follows: files are removed only once Program.Folder is
  /// proven to lie under Data.
  /// </summary>
  public JobTests() { Assert.StartsWith(Data, Program.Folder); Directory.CreateDirectory(Program.Folder); foreach (string f in Directory.GetFiles(Program.Folder)) File.Delete(f); }

  /// <summary>
  /// Arguments are appended straight after the exe path, so callers pass a leading space; an empty
  /// string opens the window, while a chrome-extension origin starts the host as Chrome would.
  /// </summary>
  static Process Run(string args) { return Process.Start(new ProcessStartInfo("mono", Exe + args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true }); }
  /// <summary>
  /// The command is wrapped in double quotes, so it must not contain any; the xdotool patterns use
  /// single quotes for that reason.
  /// </summary>
  static string Shell(string command) { using (Process p = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false, RedirectStandardOutput = true })) return p.StandardOutput.ReadToEnd().Trim(); }
  /// <summary>
  /// Pumps Windows Forms messages while polling, so the window's timers keep firing; on timeout it
  /// returns quietly and the caller's own assertion reports the failure.
  /// </summary>
  static void Wait(Func<bool> done, int ms = 10000) { DateTime until = DateTime.Now.AddMilliseconds(ms); while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); } }
  /// <summary>
  /// A five-minute session that started now, so the host and the window treat it as running.
  /// </summary>
  static Session Running(string app, Rules rules) { return new Session { Id = Guid.NewGuid().ToString(), Name = "Essay", App = app, Minutes = 5, Start = Program.Now, End = Program.Now + TimeSpan.FromMinutes(5).Ticks, Rules = rules }; }

  // Host: each message is a 4-byte little-endian length, then the body.
  static void Send(Process host, int size, int bytes) { Stream s = host.StandardInput.BaseStream; s.Write(BitConverter.GetBytes(size), 0, 4); s.Write(new byte[bytes], 0, bytes); s.Flush(); }
  /// <summary>
  /// Loops because one Read may return fewer bytes than asked for; a zero-byte read means the pipe
  /// closed before n bytes arrived.
  /// </summary>
  static byte[] Read(Stream s, int n) { byte[] b = new byte[n]; for (int got = 0, r; got < n; got += r) if ((r = s.Read(b, got, n - got)) == 0) throw new EndOfStreamException(); return b; }
  static Dictionary<string, object> Ask(Process host, Session active)
  {
    // The desk is saved first so the host's answer reflects this session; the 2-byte body is two
    // zero bytes.
    Program.Save(new Desk { Active = active }); Send(host, 2, 2);
    Stream s = host.StandardOutput.BaseStream;
    // The reply is framed like the request: a 4-byte length, then that many bytes of UTF-8 JSON.
    return Program.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Read(s, BitConverter.ToInt32(Read(s, 4), 0))));
  }

  // Window: controls are found as the user sees them, and a dialog opened by a click is handled
  // by a timer that runs inside its modal loop (under Mono a MessageBox is an ordinary Form).
  static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
  /// <summary>
  /// First throws when no control has that text, which fails the test at the point of the missing
  /// button.
  /// </summary>
  static T Named<T>(Control c, string text) where T : Control { return All(c).OfType<T>().First(x => x.Text == text); }
  /// <summary>
  /// Reads a private instance field by name; a renamed field surfaces as a null reference here.
  /// </summary>
  static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
  static void Click(Control c, string text, Action<Form> dialog = null)
  {
    var timer = new System.Windows.Forms.Timer { Interval = 50 };
    // PerformClick blocks in the dialog's modal loop, and this tick runs inside it; the timer
    // stops before calling the handler, so one dialog is handled only once.
    timer.Tick += (o, e) => { Form open = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal); if (open != null) { timer.Stop(); dialog(open); } };
    if (dialog != null) timer.Start();
    Named<Button>(c, text).PerformClick(); timer.Dispose();
  }
  // The program has one window for its lifetime; here each test's window stops its ticker when disposed.
  static DeskWindow Show(Desk desk) { DeskWindow window = new DeskWindow(desk); window.Disposed += (o, e) => Field<System.Windows.Forms.Timer>(window, "ticker").Stop(); window.Show(); return window; }
  /// <summary>
  /// Fills in task "Essay", picks the app if one is given, chooses 45 minutes, then starts and
  /// answers the one dialog with button.
  /// </summary>
  static DeskWindow Start(Desk desk, string app, List<string> said, string button = "OK")
  {
    DeskWindow window = Show(desk);
    ComboBox apps = Field<ComboBox>(window, "apps");
    if (app != null) { apps.Items.Add(app); apps.SelectedIndex = 0; }
    Field<TextBox>(window, "task").Text = "Essay"; Click(window, "45m");
    // msgbox_text is the private text field of Mono's MessageBox form; each Start appends exactly
    // one message to said.
    Click(window, "Start focus session", box => { said.Add(Field<string>(box, "msgbox_text")); Named<Button>(box, button).PerformClick(); }); return window;
  }

  [Fact]
  public void StartWritesAndRegistersTheHostManifestAndOpensTheWindow()
  {
    string registered = Path.Combine(Data, ".mono/registry/CurrentUser/software/google/chrome/nativemessaginghosts/site.focuslock.session/values.xml");
    using (Process app = Run(string.Empty))
    {
      Func<bool> window = () => Shell("xdotool search --name '^Focus Lock$'") != string.Empty;
      // Waits up to 20 seconds for both the registry entry and a window titled exactly "Focus
      // Lock".
      Wait(() => File.Exists(registered) && window(), 20000); Assert.True(window());
      string manifestFile = Path.Combine(Program.Folder, "chrome-host.json");
      var manifest = Program.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(manifestFile));
      Assert.Equal(Exe, manifest["path"]); Assert.Equal("site.focuslock.session", manifest["name"]);
      // The registry value names the manifest file, which in turn names the exe and host name
      // Chrome launches.
      Assert.Contains(manifestFile, File.ReadAllText(registered)); app.Kill();
    }
  }

  [Fact]
  public void HostAnswersEachFramedMessageWithTheRunningSession()
  {
    Session active = Running("Chrome", new Rules { SingleTab = true, AllowSites = false, SitesAllowed = "docs.rs", SitesBlocked = "Example.com; news.example.com,example.com" });
    using (Process host = Run(" chrome-extension://test/"))
    {
      var reply = Ask(host, active);
      // The host touches chrome.ready when it answers, which is how the window later learns the
      // extension is live.
      Assert.True(DateTime.UtcNow - File.GetLastWriteTimeUtc(Path.Combine(Program.Folder, "chrome.ready")) < TimeSpan.FromSeconds(5));
      // lockTab holds because SingleTab is set and the app is Chrome; allow is false because
      // AllowSites is false.
      Assert.Equal(active.Id, reply["id"]); Assert.Equal(new object[] { true, true, true, false }, new[] { reply["active"], reply["lockTab"], reply["filter"], reply["allow"] });
      Assert.Equal(new DateTimeOffset(active.End, TimeSpan.Zero).ToUnixTimeMilliseconds(), Convert.ToInt64(reply["end"]));
      // The blocked list is sent lowercased and with the duplicate example.com merged, in
      // first-seen order.
      Assert.Equal(new object[] { "example.com", "news.example.com" }, reply["sites"]);
      Assert.Equal(true, Ask(host, active)["active"]);
    }
  }

  [Fact]
  public void HostSendsTheListOfTheSiteModeLocksOnlyChromeAndForgetsEndedSessions()
  {
    // An ended session: End is one tick in the past.
    Session over = Running("chrome", new Rules()); over.End = Program.Now - 1;
    using (Process host = Run(" chrome-extension://test/"))
    {
      var reply = Ask(host, Running("code", new Rules { SingleTab = true, SitesAllowed = "docs.rs", SitesBlocked = "example.com" }));
      // With AllowSites left unset the allowed list is sent, and SingleTab gives no tab lock when
      // the app is not Chrome.
      Assert.Equal(new object[] { "docs.rs" }, reply["sites"]); Assert.Equal(false, reply["lockTab"]);
      Assert.Equal("{\"active\":false}", Program.Json.Serialize(Ask(host, over)));
      Assert.Equal("{\"active\":false}", Program.Json.Serialize(Ask(host, null)));
    }
  }

  [Fact]
  public void HostEndsOnASizeOutsideItsLimitsOrAShortRead()
  {
    // 0, 4097 and -1 lie outside the accepted sizes; 10 announces ten bytes but delivers only
    // three. Each host first answers a normal message to show it was working.
    foreach (int size in new[] { 0, 4097, -1, 10 })
      using (Process host = Run(" chrome-extension://test/"))
      {
        Assert.Equal(false, Ask(host, null)["active"]);
        Send(host, size, size == 10 ? 3 : 0); host.StandardInput.Close();
        Assert.True(host.WaitForExit(5000)); Assert.Equal(string.Empty, host.StandardOutput.ReadToEnd());
      }
    // 4096 is the largest size accepted, shown by the host writing a reply.
    using (Process host = Run(" chrome-extension://test/")) { Send(host, 4096, 4096); Assert.Equal(4, Read(host.StandardOutput.BaseStream, 4).Length); }
  }

  [Fact]
  public void StartSavesTheSessionWithACopyOfTheRulesAndCountsDown()
  {
    // App filtering is off so the sleep process chosen as the app is not pushed away.
    Desk desk = new Desk(); desk.Options.FilterApps = false; var said = new List<string>();
    using (DeskWindow window = Start(desk, "sleep", said))
    {
      Assert.StartsWith("Stay with sleep for 45 minutes?", said.Single());
      Session active = Program.Read().Active;
      Assert.Equal(new object[] { "Essay", "sleep", 45 }, new object[] { active.Name, active.App, active.Minutes });
      // NotSame shows the session keeps its own copy of the rules, so later edits to Options leave
      // it alone.
      Assert.Equal(TimeSpan.FromMinutes(45).Ticks, active.End - active.Start); Assert.NotSame(desk.Options, desk.Active.Rules); Assert.True(window.TopMost);
      // One second after 45:00 the clock reads 44:59.
      Wait(() => Field<Label>(window, "clock").Text == "44:59"); Assert.Equal("44:59", Field<Label>(window, "clock").Text);
    }
  }

  [Fact]
  public void StartRefusesWithoutAnAppOrWhenBrowserRulesMeetASilentExtension()
  {
    var said = new List<string>();
    using (Start(new Desk(), null, said)) Assert.StartsWith("Open the app you want", said[0]);
    Desk desk = new Desk(); desk.Options.SitesAllowed = "docs.rs";
    // Site rules need the extension even when the session app is not Chrome; no chrome.ready
    // exists yet.
    using (Start(desk, "sleep", said)) Assert.StartsWith("Open Chrome and enable", said[1]);
    desk.Options.SitesAllowed = string.Empty; desk.Options.SingleTab = true;
    using (Start(desk, "chrome", said)) Assert.StartsWith("Open Chrome and enable", said[2]);
    // An empty chrome.ready marks the extension as live, so the next start reaches the
    // confirmation dialog.
    File.WriteAllText(Path.Combine(Program.Folder, "chrome.ready"), string.Empty);
    using (Start(desk, "chrome", said, "Cancel")) Assert.EndsWith("Chrome will close every other tab in this profile.", said[3]);
    // Every refusal or cancel leaves no active session and writes no file.
    Assert.Null(desk.Active); Assert.False(File.Exists(Program.FileName));
  }

  [Fact]
  public void RunningSessionRefusesACloseAndPushesAwayAppsTheRulesDoNotAllow()
  {
    // Each tuple is AllowApps, the app list, and whether xterm should end up hidden: an empty
    // allow list hides it, "XTerm" allows it despite the case, and a block list hides only what it
    // names.
    foreach (var rule in new[] { Tuple.Create(true, "", true), Tuple.Create(true, "XTerm", false), Tuple.Create(false, "xterm", true), Tuple.Create(false, "", false) })
    {
      Desk desk = new Desk(); desk.Options.AllowApps = rule.Item1; desk.Options.AppsAllowed = desk.Options.AppsBlocked = rule.Item2;
      using (DeskWindow window = Start(desk, "sleep", new List<string>()))
      using (Process xterm = Process.Start("xterm"))
      {
        // Closing is refused while a session runs, so the window stays visible.
        window.Close(); Assert.True(window.Visible);
        string id = Shell("xdotool search --sync --pid " + xterm.Id + " | head -1"); Shell("xdotool windowfocus " + id);
        // Waits the full 1.2 seconds so the window's ticker can act on the focused xterm.
        Wait(() => false, 1200);
        Assert.Equal(rule.Item3, Shell("xwininfo -id " + id).Contains("IsUnMapped")); xterm.Kill();
      }
    }
  }

  [Fact]
  public void SessionEndsIntoTheHistoryAndTheReviewNoteLandsOnItsRecord()
  {
    // An older record sits in History so the test can check where the new one lands.
    Desk desk = new Desk(); desk.History.Add(new Record { Session = Running("code", new Rules()) }); desk.Options.Sound = "Bell";
    using (DeskWindow window = Start(desk, "sleep", new List<string>()))
    {
      // Moving End to now lets the ticker end the session on its next tick.
      Session active = desk.Active; active.End = Program.Now;
      Wait(() => desk.Active == null);
      // The ended session is inserted at index 0, ahead of the older record, and Review holds its
      // Id until a note is saved.
      Assert.Same(active, desk.History[0].Session); Assert.Equal(active.Id, Program.Read().Review);
      Named<Label>(window, "What did you accomplish?"); Field<TextBox>(window, "note").Text = "Wrote the outline"; Click(window, "Save");
      Desk saved = Program.Read();
      Assert.Null(saved.Review); Assert.Equal("Wrote the outline", saved.History[0].Note); Assert.Equal(string.Empty, saved.History[1].Note);
      Assert.Contains(All(window).OfType<Label>(), l => l.Text.EndsWith("Essay · 45m · sleep\nWrote the outline"));
    }
  }

  [Fact]
  public void HistoryCountsTodaysSessionsTowardTheGoalAndListsTheNewestThirty()
  {
    Desk desk = new Desk();
    // 35 sessions: S0 and S1 end today, the rest two days earlier.
    for (int i = 0; i < 35; i++) { Session s = Running("code", new Rules()); s.Name = "S" + i; s.End -= TimeSpan.FromDays(i < 2 ? 0 : 2).Ticks; desk.History.Add(new Record { Session = s }); }
    using (DeskWindow window = Show(desk))
    {
      var labels = All(window).OfType<Label>().Select(l => l.Text).ToList();
      // Only today's two count toward the goal of 4, while the total counts all 35.
      Assert.Contains("Daily goal 2/4   ·   Total 35", labels);
      // With index 0 newest, S0 through S29 are listed and S30 to S34 are left out.
      Assert.Equal(30, labels.Count(t => t.Contains(" · S"))); Assert.Contains(labels, t => t.Contains(" · S29 · "));
    }
  }

  [Fact]
  public void SettingsSavePersistsAndHandsOnlyTheAppFilterToARunningSession()
  {
    Desk desk = new Desk();
    using (DeskWindow window = Show(desk))
    {
      // Closing the form without saving changes neither Options nor the data file.
      Click(window, "Settings", form => { Named<CheckBox>(form, "Filter apps").Checked = false; form.Close(); });
      Assert.True(desk.Options.FilterApps); Assert.False(File.Exists(Program.FileName));
      Click(window, "Settings", form =>
      {
        // The third text box holds the allowed sites; Add collection appends its fixed reference
        // sites after docs.rs.
        Named<CheckBox>(form, "Filter apps").Checked = false; All(form).OfType<TextBox>().ElementAt(2).Text = "docs.rs"; Click(form, "Add collection");
        // The first number box is the default duration, which the window's duration box takes on;
        // the second is the daily goal.
        All(form).OfType<NumericUpDown>().ElementAt(0).Value = 15; All(form).OfType<NumericUpDown>().ElementAt(1).Value = 6; Click(form, "Save settings");
      });
      Rules saved = Program.Read().Options;
      Assert.False(saved.FilterApps); Assert.Equal(6, saved.Goal); Assert.Equal(15, Field<NumericUpDown>(window, "duration").Value);
      Assert.Equal("docs.rs, wikipedia.org, wikimedia.org, doi.org, crossref.org, semanticscholar.org, arxiv.org, jstor.org", saved.SitesAllowed);
    }
    desk.Active = Running("sleep", new Rules());
    using (DeskWindow window = Show(desk))
      Click(window, "Settings", form =>
      {
        // The second text box is the blocked apps list and the fourth the blocked sites list.
        Named<CheckBox>(form, "Use app allow list (off uses block list)").Checked = false; All(form).OfType<TextBox>().ElementAt(1).Text = "steam";
        All(form).OfType<TextBox>().ElementAt(3).Text = "reddit.com"; Named<CheckBox>(form, "Keep timer above other windows").Checked = false; Click(form, "Save settings");
      });
    Rules running = Program.Read().Active.Rules;
    Assert.False(running.FilterApps); Assert.False(running.AllowApps); Assert.Equal("steam", running.AppsBlocked);
    // Site rules and Floating stay as the session began, while Options takes every saved change.
    Assert.Equal(string.Empty, running.SitesBlocked); Assert.True(running.Floating); Assert.Equal("reddit.com", desk.Options.SitesBlocked);
  }

  [Fact]
  public void ItemsSplitTrimLowercaseAndMerge()
  {
    // Separators are semicolons, commas and line breaks; items are trimmed and lowercased, empties
    // are dropped and repeats merge into the first.
    Assert.Equal(new[] { "github.com", "docs.rs" }, Program.Items(" GitHub.com;\r\ngithub.com, docs.rs,, "));
    Assert.Empty(Program.Items(null));
  }
}
