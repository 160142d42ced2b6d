/*
 * Drives the WinForms Launcher from xUnit on the test thread. Helpers make temp folders and XEX2
 * game folders, find controls by an item or text they show, read the private status label by
 * reflection and pump messages until a job's Task ends. Tests run sh, mono and xdelta3 through
 * Shell and share Core.Home and Core.App, which is why some of them delete or overwrite files
 * there first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The jobs share the data folder (XDG_DATA_HOME in the test command) and the launcher's folder, and the form wants one thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests {
    internal static string Temp() { string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }
    /// <summary>A game folder whose default.xex is a bare XEX2 header with the execution info at 0x20 and its title ID 12 bytes in.</summary>
    internal static string Game(uint title, string magic = "XEX2") {
        var xex = new byte[0x30]; Encoding.ASCII.GetBytes(magic).CopyTo(xex, 0);
        // Writes big-endian words: header count 1 at 0x14, key 0x00040006 at 0x18 and its data
        // offset 0x20 at 0x1C. The title goes 12 bytes further at 0x2C, which is the path
        // ContentFolder follows.
        foreach (var field in new[] { new[] { 0x14u, 1u }, new[] { 0x18u, 0x00040006u }, new[] { 0x1Cu, 0x20u }, new[] { 0x2Cu, title } })
            for (int i = 0; i < 4; i++) xex[field[0] + i] = (byte)(field[1] >> (24 - 8 * i));
        string game = Temp(); File.WriteAllBytes(Path.Combine(game, "default.xex"), xex); return game;
    }
    static IEnumerable<Control> All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }
    /// <summary>
    /// A combo box is found by an item it lists, so Combo(form, "1x") finds the scale box whatever
    /// it currently shows.
    /// </summary>
    static ComboBox Combo(Form form, string item) { return All(form).OfType<ComboBox>().First(c => c.Items.Contains(item)); }
    static CheckBox Check(Form form, string text) { return All(form).OfType<CheckBox>().First(c => c.Text == text); }
    static Launcher Open() { var form = new Launcher(); form.Show(); Application.DoEvents(); return form; }
    static string Status(Launcher form) { return ((Label)typeof(Launcher).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text; }
    /// <summary>Runs one of the form's jobs to its end on the form's thread; message boxes are answered at once.</summary>
    static Task Job(Launcher form, string job) {
        // A WindowsFormsSynchronizationContext is installed so that the job's awaits resume on
        // this thread through the messages that the polling loop pumps. The previous context is
        // restored in finally.
        var context = SynchronizationContext.Current; SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var answer = new System.Windows.Forms.Timer { Interval = 100 };
        // Every 100 ms each open form other than the launcher is closed, so no dialog the job
        // opens can stall the loop.
        answer.Tick += delegate { foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) box.Close(); }; answer.Start();
        try {
            // The job is found by name among public and non-public instance methods and is called
            // with no arguments, so it must be parameterless and return a Task.
            var task = (Task)typeof(Launcher).GetMethod(job, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            // Waits at most 60 seconds, pumping messages every 10 ms. A faulted task still counts
            // as completed and is returned, so callers can check IsFaulted.
            for (var clock = Stopwatch.StartNew(); !task.IsCompleted && clock.Elapsed.TotalSeconds < 60; Thread.Sleep(10)) Application.DoEvents();
            Assert.True(task.IsCompleted, job + " did not finish"); return task;
        } finally { answer.Dispose(); SynchronizationContext.SetSynchronizationContext(context); }
    }
    static string Shell(string command) {
        // The command is wrapped in single quotes for sh -c, so it cannot itself contain a single
        // quote. Only standard output is read, and a non-zero exit code fails the test.
        var run = Process.Start(new ProcessStartInfo("sh", "-c '" + command + "'") { UseShellExecute = false, RedirectStandardOutput = true });
        string output = run.StandardOutput.ReadToEnd(); run.WaitForExit(); Assert.Equal(0, run.ExitCode); return output;
    }

    [Fact]
    public void SelfTestChecksTheArgumentQuoting() {
        var output = new StringWriter(); var console = Console.Out; Console.SetOut(output);
        try { Program.Main(new[] { "--self-test" }); } finally { Console.SetOut(console); }
        Assert.Equal("Core argument test OK", output.ToString().Trim());
    }

    [Fact]
    public void PreviewWritesAScreenshotOfTheWindow() {
        string shot = Path.Combine(Temp(), "shot.png");
        Shell("mono \"" + Path.Combine(Core.App, "Launcher.exe") + "\" --preview=" + shot);
        using (var image = System.Drawing.Image.FromFile(shot)) Assert.True(image.Width > 1000 && image.Height > 700);
    }

    [Fact]
    public void SettingsShowAgainAfterClosingAndPresetsDriveTheControls() {
        File.Delete(Path.Combine(Core.Home, "settings.xml"));
        var form = Open();
        Assert.Equal("Alta · 1440p / High", Combo(form, "Ultra · 4K").Text);
        Combo(form, "English").SelectedIndex = 1;
        Assert.Contains(All(form).OfType<Button>(), b => b.Text == "START GAME   →");
        Combo(form, "Ultra · 4K").SelectedIndex = 1;
        // The second preset sets 1600x900, 1x, FXAA and FSR. Each combo is found by an item it
        // lists, and its shown text is compared.
        Assert.Equal(new[] { "1600x900", "1x", "FXAA", "FSR" }, new[] { "1280x720", "1x", "FXAA", "FSR" }.Select(item => Combo(form, item).Text));
        Check(form, "Tela cheia / Fullscreen").Checked = true; All(form).OfType<TextBox>().Single().Text = "/games/x";
        form.Close();
        form = Open();
        // After reopening, the language, resolution, preset, fullscreen box and game path all come
        // back from the saved settings.
        Assert.Equal(new[] { "English", "1600x900", "Equilibrado · 900p / Balanced" }, new[] { "English", "1280x720", "Ultra · 4K" }.Select(item => Combo(form, item).Text));
        Assert.True(Check(form, "Tela cheia / Fullscreen").Checked); Assert.Equal("/games/x", All(form).OfType<TextBox>().Single().Text);
        Combo(form, "1x").SelectedIndex = 1;
        // Changing only the scale makes the controls match no preset, so the preset box shows
        // Custom.
        Assert.Equal("Personalizado / Custom", Combo(form, "Ultra · 4K").Text);
        form.Close();
    }

    [Fact]
    public void SavedValuesOutsideTheListsLoadAsTheCommentsSay() {
        Directory.CreateDirectory(Core.Home); File.WriteAllText(Path.Combine(Core.Home, "settings.xml"), "not xml");
        Assert.Equal(2560, Core.Load().Width);
        // Every value here is outside the lists: language 7, 1000x10, scale 0, msaa and sharp. The
        // form shows them as English, 1280x720, 1x, FXAA, Bilinear and Custom.
        Core.Save(new Settings { Language = 7, Width = 1000, Height = 10, Scale = 0, AA = "msaa", Effect = "sharp" });
        var form = Open();
        Assert.Equal(new[] { "English", "1280x720", "1x", "FXAA", "Bilinear", "Personalizado / Custom" }, new[] { "English", "1280x720", "1x", "FXAA", "FSR", "Ultra · 4K" }.Select(item => Combo(form, item).Text));
        form.Close();
    }

    [Fact]
    public void TranslationPatchesDefaultXexOnceAndLogsTheRun() {
        string game = Game(1), xex = Path.Combine(game, "default.xex"), changed = Path.Combine(Temp(), "changed.xex"), patch = Path.Combine(Core.App, "TranslationPatch_test.xdelta");
        // The halves swap places, so the patch copies from the source, and applying it twice fails xdelta3's checksum.
        var original = File.ReadAllBytes(xex).Concat(Enumerable.Range(0, 4000).Select(i => (byte)(i * 7 % 251))).ToArray(); File.WriteAllBytes(xex, original);
        // The changed copy is the file's bytes from 2024 onwards followed by its first 2024 bytes.
        File.WriteAllBytes(changed, original.Skip(2024).Concat(original.Take(2024)).ToArray());
        // xdelta3 encodes the change into a TranslationPatch_*.xdelta file in the launcher's
        // folder; -f replaces an older patch of that name.
        Shell("xdelta3 -f -e -s " + xex + " " + changed + " \"" + patch + "\"");
        var form = Open(); All(form).OfType<TextBox>().Single().Text = game; Combo(form, "English").SelectedIndex = 1;
        Job(form, "Translate");
        Assert.Equal("Patch applied.", Status(form));
        Assert.Equal(File.ReadAllBytes(changed), File.ReadAllBytes(xex));
        Assert.Contains("default.xex patched.", File.ReadAllText(new DirectoryInfo(Path.Combine(Core.Home, "Logs")).GetFiles("patch-*.log").OrderBy(f => f.LastWriteTimeUtc).Last().FullName));
        Job(form, "Translate");
        Assert.NotEqual("Patch applied.", Status(form));
        Assert.Equal(File.ReadAllBytes(changed), File.ReadAllBytes(xex));
        File.Delete(patch); form.Close();
    }

    [Fact]
    public void DlcImportCopiesContentFoldersWithHeadersAndBacksUpOldHeaders() {
        string game = Game(0x4E4D07D2), data = Path.Combine(game, "DLC"), title = Path.Combine(Core.Home, "Storage", "4E4D07D2");
        if (Directory.Exists(title)) Directory.Delete(title, true);
        // Three content folders are made, but only two get a header under Headers/00000002. The
        // folder without a header must not be imported.
        foreach (string id in new[] { "0123456789ABCDEF", "FEDCBA9876543210", "NOHEADER00000000" }) { Directory.CreateDirectory(Path.Combine(data, id)); File.WriteAllText(Path.Combine(data, id, "content.bin"), id); }
        Directory.CreateDirectory(Path.Combine(data, "Headers", "00000002"));
        foreach (string id in new[] { "0123456789ABCDEF", "FEDCBA9876543210" }) File.WriteAllText(Path.Combine(data, "Headers", "00000002", id + ".header"), id);
        var form = Open(); All(form).OfType<TextBox>().Single().Text = game; Combo(form, "English").SelectedIndex = 1;
        Job(form, "ImportDlc");
        Assert.Equal("2 DLC(s) imported.", Status(form));
        Assert.Equal("FEDCBA9876543210", File.ReadAllText(Path.Combine(title, "00000002", "FEDCBA9876543210", "content.bin")));
        Assert.False(Directory.Exists(Path.Combine(title, "00000002", "NOHEADER00000000")));
        Job(form, "ImportDlc");
        // A second import leaves exactly one backup of the replaced header, named with the
        // .header.backup- suffix.
        Assert.Single(Directory.GetFiles(Path.Combine(title, "Headers", "00000002"), "0123456789ABCDEF.header.backup-*"));
        form.Close();
    }

    [Fact]
    public void PlayStartsTheEmulatorWithTheOnScreenGraphicsAndTheGameLast() {
        string game = Game(1), args = Path.Combine(Core.App, "args.txt");
        // The fake emulator is a shell script that writes each argument on its own line to
        // args.txt. The test reads that file from the launcher's folder.
        File.WriteAllText(Core.Xenia, "#!/bin/sh\nprintf '%s\\n' \"$@\" > args.txt\n"); Shell("chmod +x \"" + Core.Xenia + "\"");
        var form = Open(); All(form).OfType<TextBox>().Single().Text = game;
        // Selects the third resolution, the second scale, the third AA and the second effect,
        // which appear in the arguments as 1920x1080, 2x, fxaa_extreme and cas.
        Combo(form, "1280x720").SelectedIndex = 2; Combo(form, "1x").SelectedIndex = 1; Combo(form, "FXAA").SelectedIndex = 2; Combo(form, "FSR").SelectedIndex = 1;
        Check(form, "Tela cheia / Fullscreen").Checked = true; Check(form, "Dithering").Checked = false;
        Job(form, "Play");
        // The graphics options come in GraphicsArgs order, and the game's default.xex is the last
        // argument.
        Assert.Equal(new[] { "--fullscreen=true", "--draw_resolution_scale_x=2", "--draw_resolution_scale_y=2", "--postprocess_antialiasing=fxaa_extreme", "--postprocess_scaling_and_sharpening=cas",
            "--postprocess_dither=false", "--internal_display_resolution=17", "--internal_display_resolution_x=1920", "--internal_display_resolution_y=1080", Path.Combine(game, "default.xex") }, File.ReadAllLines(args));
        Assert.Contains("content_root = '" + Path.Combine(Core.Home, "Storage") + "'", File.ReadAllLines(Path.Combine(Core.App, "xenia-canary.config.toml")));
        // A direct start that cannot launch shows the window again and hands the error to its caller.
        All(form).OfType<TextBox>().Single().Text = Temp();
        Assert.True(Job(form, "StartDirect").IsFaulted); Assert.True(form.Visible);
        File.Delete(Core.Xenia); form.Close();
    }

    [Fact]
    public void DataFolderButtonOpensTheDataFolder() {
        var form = Open(); Combo(form, "English").SelectedIndex = 1;
        All(form).OfType<Button>().First(b => b.Text == "Open data and logs").PerformClick();
        Assert.True(Directory.Exists(Core.Home));
        form.Close();
    }
}
