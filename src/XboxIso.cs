/*
 * Extracts every file of an Xbox disc image into an empty output folder. Extract finds the data
 * partition by probing four fixed offsets for the media header signature. Scan then walks the
 * directory tree recursively, creating folders as it goes and collecting file entries and their
 * byte total in shared fields. Only after the whole tree is read and free space is checked does it
 * copy each file in 1 MiB chunks, reporting progress at most every 150 ms. The log records the
 * partition, each file, a summary or the exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

public sealed class XboxIso {
    /// <summary>
    /// partition is the byte offset added to every sector address; total is the summed file size
    /// from Scan; done counts the bytes copied so far.
    /// </summary>
    FileStream input; StreamWriter log; long partition, total, done; string root; IProgress<string> progress;
    readonly System.Collections.Generic.List<Entry> files = new System.Collections.Generic.List<Entry>();
    readonly System.Collections.Generic.HashSet<long> directories = new System.Collections.Generic.HashSet<long>();
    byte[] Read(long offset, int count) {
        // Comparing against Length minus count keeps the check from overflowing on large offsets.
        if (offset < 0 || offset > input.Length - count) throw new InvalidDataException("ISO incompleta: offset fora do arquivo / Truncated ISO.");
        input.Position = offset; var data = new byte[count]; int got = 0;
        // Stream.Read may return fewer bytes than asked, so it loops until count is filled.
        while (got < count) { int read = input.Read(data, got, count - got); if (read == 0) throw new EndOfStreamException(); got += read; }
        return data;
    }
    /// <summary>
    /// Each directory table is a binary tree whose entries link to left and right children by
    /// offsets in 4-byte units.
    /// </summary>
    void Scan(uint sector, uint size, string folder, int depth) {
        if (depth > 128 || size > 64u << 20) throw new InvalidDataException("Diretório ISO inválido / Invalid ISO directory.");
        if (size == 0) return;
        long offset = partition + (long)sector * 2048;
        // A table offset seen before throws, so a table pointing back to an ancestor can't recurse
        // forever.
        if (!directories.Add(offset)) throw new InvalidDataException("ISO directory cycle");
        byte[] table = Read(offset, checked((int)size));
        var entries = new System.Collections.Generic.HashSet<int>();
        var pending = new System.Collections.Generic.List<int>(); pending.Add(0);
        while (pending.Count > 0) {
            int current = pending[pending.Count - 1]; pending.RemoveAt(pending.Count - 1);
            // The 14 bytes are the fixed entry header before the name; entries rejects an entry
            // offset reached twice.
            if (current < 0 || current > table.Length - 14 || !entries.Add(current)) throw new InvalidDataException("Invalid ISO directory entry");
            // An entry whose first word is 0xFFFF is skipped, and its children aren't followed.
            ushort left = BitConverter.ToUInt16(table, current); if (left == 0xFFFF) continue;
            ushort right = BitConverter.ToUInt16(table, current + 2);
            // Layout: left (2 bytes), right (2), start sector (4), size (4), attribute (1), name
            // length (1), then the name.
            uint file = BitConverter.ToUInt32(table, current + 4), bytes = BitConverter.ToUInt32(table, current + 8);
            byte attr = table[current + 12], length = table[current + 13];
            if (length == 0 || current + 14 + length > table.Length) throw new InvalidDataException("Invalid ISO name");
            string name = Encoding.GetEncoding(1252).GetString(table, current + 14, length);
            if (name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\', ':', '\0' }) >= 0) throw new InvalidDataException("Unsafe ISO path");
            string path = Path.GetFullPath(Path.Combine(folder, name));
            // The full path must begin with root plus a separator, compared ignoring case, so
            // names can't place output outside root.
            if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe ISO path");
            // Attribute bit 0x10 marks a directory, whose sector and size locate its own table.
            // Any other entry becomes a file whose data range must lie inside the image.
            if ((attr & 0x10) != 0) { Directory.CreateDirectory(path); Scan(file, bytes, path, depth + 1); }
            else { long source = partition + (long)file * 2048; if (source < 0 || source > input.Length - bytes) throw new InvalidDataException("Truncated ISO file"); files.Add(new Entry { Path = path, Offset = source, Size = bytes }); total += bytes; }
            // A child value of 3 means byte 12 of the table; 0 means no child.
            if (left != 0) pending.Add(left * 4);
            if (right != 0) pending.Add(right * 4);
        }
    }
    public static void Extract(string iso, string output, string logfile, IProgress<string> progress) {
        // The output folder must be missing or empty.
        var self = new XboxIso { progress = progress, root = Path.GetFullPath(output) };
        if (Directory.Exists(output) && Directory.GetFileSystemEntries(output).Length > 0) throw new IOException("Destino já existe / Destination already exists.");
        Directory.CreateDirectory(output);
        using (self.input = File.OpenRead(iso))
        using (self.log = new StreamWriter(logfile, false, Encoding.UTF8)) {
        try {
            byte[] header = null;
            // The header sits 64 KiB past the partition start. Bytes 20 and 24 give the root
            // table's sector and size.
            foreach (long candidate in new[] { 0L, 0x1BD00000L, 0x02080000L, 0x18300000L }) {
                if (candidate + 65536 + 2048 > self.input.Length) continue;
                var raw = self.Read(candidate + 65536, 2048);
                if (Encoding.ASCII.GetString(raw, 0, 20) == "MICROSOFT*XBOX*MEDIA") { self.partition = candidate; header = raw; break; }
            }
            if (header == null) throw new InvalidDataException("ISO Xbox não reconhecida / Xbox ISO not recognized.");
            self.log.WriteLine("Partition: 0x" + self.partition.ToString("X"));
            self.Scan(BitConverter.ToUInt32(header, 20), BitConverter.ToUInt32(header, 24), self.root, 0);
            if (self.files.Count == 0) throw new InvalidDataException("ISO vazia / Empty ISO.");
            var drive = new DriveInfo(Path.GetPathRoot(self.root));
            // A 64 MiB margin is required beyond the files' total size.
            if (drive.AvailableFreeSpace < self.total + (64L << 20)) throw new IOException("Espaço insuficiente no destino / Not enough destination space.");
            byte[] buffer = new byte[1 << 20]; var clock = Stopwatch.StartNew();
            foreach (var entry in self.files) {
                self.input.Position = entry.Offset; self.log.WriteLine(Path.GetFileName(entry.Path) + " " + entry.Size);
                // CreateNew throws if the file already exists.
                using (var outputFile = new FileStream(entry.Path, FileMode.CreateNew, FileAccess.Write)) { long remaining = entry.Size;
                    while (remaining > 0) { int read = self.input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining)); if (read == 0) throw new EndOfStreamException(); outputFile.Write(buffer, 0, read); remaining -= read; self.done += read;
                        // For example, 50 MiB done of 200 MiB gives 50*100/200 = 25%.
                        if (clock.ElapsedMilliseconds > 150) { self.progress.Report("Instalação / Installation · Naruto: Rise of a Ninja · " + (self.total == 0 ? 100 : self.done * 100 / self.total) + "%"); clock.Restart(); } } }
            }
            self.progress.Report("Instalação / Installation · Naruto: Rise of a Ninja · 100%"); self.log.WriteLine("Complete: " + self.files.Count + " files; " + self.done + " bytes");
        } catch (Exception error) { self.log.WriteLine(error.ToString()); throw; } }
    }
    /// <summary>
    /// Offset is an absolute byte position in the image file.
    /// </summary>
    sealed class Entry { public string Path; public long Offset; public uint Size; }
}
