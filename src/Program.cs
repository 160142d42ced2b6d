using Microsoft.Win32;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

public static class Program {
    [STAThread]
    public static void Main(string[] args) {
        if (args.Length > 0 && args[0] == "--self-test") {
            if (Core.Quote("E:\\My Game") != "\"E:\\My Game\"") throw new Exception("Quote");
            Console.WriteLine("Core argument test OK");
            return;
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        var form = new Launcher();
        bool directStart = Path.GetFileNameWithoutExtension(Application.ExecutablePath).Equals("Naruto", StringComparison.OrdinalIgnoreCase);
        // Preview is only looked at when the exe name does not select a direct start. Its capture
        // runs 700 ms after Shown, copies the form's screen area at the form's size, saves a PNG
        // and closes the form, which ends Application.Run.
        if (directStart) { form.Opacity = 0; form.ShowInTaskbar = false; form.Shown += async delegate { await form.StartDirect(); }; }
        else if (args.Length > 0 && args[0].StartsWith("--preview=")) { string output = args[0].Substring(10); form.Shown += delegate { var timer = new Timer { Interval = 700 }; timer.Tick += delegate { timer.Stop(); using (var bitmap = new Bitmap(form.Width, form.Height)) { using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(form.Location, Point.Empty, form.Size); bitmap.Save(output, System.Drawing.Imaging.ImageFormat.Png); } form.Close(); }; timer.Start(); }; }
        Application.Run(form);
    }
}
