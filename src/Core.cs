using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;

/// <summary>
/// The launcher's saved choices. The defaults are the preset the window selects first, "Alta · 1440p / High".
/// </summary>
public class Settings {
    public string Game = "", AA = "fxaa", Effect = "fsr";
    public int Language, Width = 2560, Height = 1440, Scale = 1;
    public bool Fullscreen, Fxaa, Dither = true;
}
public static class Core {
    public static readonly string App = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The data folder outside the installation, named the same whatever the exe is called: settings, Logs, Cache, Storage and ExtractedGame.
    /// </summary>
    public static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCPortLauncher");
    public static readonly string Xenia = Path.Combine(App, "xenia_canary.exe");
    static readonly string SettingsFile = Path.Combine(Home, "settings.xml");
    /// <summary>
    /// A missing or unreadable settings file gives the defaults.
    /// </summary>
    public static Settings Load() {
        try { using (var input = File.OpenRead(SettingsFile)) return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(input); } catch { return new Settings(); }
    }
    public static void Save(Settings settings) {
        Directory.CreateDirectory(Home);
        using (var output = File.Create(SettingsFile)) new XmlSerializer(typeof(Settings)).Serialize(output, settings);
    }
    public static string Quote(string value) { return "\"" + value + "\""; }
    public static string AppFile(string name) { return Path.Combine(App, name); }
    /// <summary>
    /// The newest file in the launcher's folder that matches the pattern, or null.
    /// </summary>
    public static string Latest(string pattern) { return new DirectoryInfo(App).GetFiles(pattern).OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName).FirstOrDefault(); }
    /// <summary>
    /// What the emulator boots: the game folder's default.xex, or the path itself when it names a file.
    /// </summary>
    public static string ToGuest(string game) { return File.Exists(game) ? game : Path.Combine(game, "default.xex"); }
    /// <summary>
    /// Runs the program without a shell, writes its output and errors into the log and gives the exit code.
    /// </summary>
    public static Task<int> Run(string exe, string args, string log) {
        return Task.Run(() => {
            using (var writer = new StreamWriter(log, false, Encoding.UTF8))
            using (var process = new Process { StartInfo = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } }) {
                DataReceivedEventHandler write = (sender, e) => { if (e.Data != null) lock (writer) writer.WriteLine(e.Data); };
                process.OutputDataReceived += write; process.ErrorDataReceived += write;
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); process.WaitForExit();
                return process.ExitCode;
            }
        });
    }
    /// <summary>
    /// Copies the folder tree, sub-folders included, replacing files that exist, and reports "pt / en · N%" by bytes copied.
    /// </summary>
    public static void InstallTree(string source, string dest, IProgress<string> progress) {
        source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        Func<string, string> target = item => Path.Combine(dest, item.Substring(source.Length + 1));
        Directory.CreateDirectory(dest);
        foreach (string folder in Directory.GetDirectories(source, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(target(folder));
        var files = new DirectoryInfo(source).GetFiles("*", SearchOption.AllDirectories); long total = files.Sum(f => f.Length), done = 0;
        foreach (var file in files) {
            file.CopyTo(target(file.FullName), true); done += file.Length;
            if (progress != null) progress.Report("Instalação / Installation · " + (total == 0 ? 100 : done * 100 / total) + "%");
        }
    }
    public static void CopyTree(string source, string dest) { InstallTree(source, dest, null); }
    /// <summary>
    /// The Xbox 360 read environment: the game must hold a default.xex with the XEX2 magic, and the cache folder is created.
    /// </summary>
    public static Task PrepareXex(string dest, string cache) { return Task.Run(() => { OpenXex(dest).Dispose(); Directory.CreateDirectory(cache); }); }
    /// <summary>
    /// Gives the title ID from default.xex's execution info (optional header 0x00040006), the name of the title's folder
    /// under Storage, and sets data to the DLC folder inside the game folder. Every XEX2 header field is big-endian.
    /// </summary>
    public static string ContentFolder(string game, out string data) {
        data = Path.Combine(Path.GetDirectoryName(ToGuest(game)), "DLC");
        using (var xex = OpenXex(game)) {
            uint count = Word(xex, 0x14);
            for (long i = 0; i < count; i++) if (Word(xex, 0x18 + i * 8) == 0x00040006) return Word(xex, Word(xex, 0x1C + i * 8) + 12L).ToString("X8");
        }
        throw new InvalidDataException("ID do título não encontrado no default.xex / Title ID not found in default.xex.");
    }
    static FileStream OpenXex(string game) {
        string file = ToGuest(game);
        if (!File.Exists(file)) throw new FileNotFoundException("default.xex não encontrado / default.xex not found: " + file);
        var xex = File.OpenRead(file);
        if (xex.Length < 4 || Word(xex, 0) != 0x58455832) { xex.Dispose(); throw new InvalidDataException("default.xex inválido, sem cabeçalho XEX2 / Invalid default.xex, no XEX2 header."); }
        return xex;
    }
    static uint Word(Stream input, long offset) {
        var data = new byte[4];
        if (offset < 0 || offset > input.Length - 4) throw new InvalidDataException("Cabeçalho XEX incompleto / Truncated XEX header.");
        input.Position = offset; input.Read(data, 0, 4);
        return (uint)(data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]);
    }
}
