using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WaterTD.Game
{
    /// <summary>The offline side of the whole chain: one JSON object per
    /// line, newest at the end, so a submit takes a prefix and an accepted
    /// batch leaves the suffix untouched.
    ///
    /// Bounded so a player who never gets a connection cannot grow the file
    /// forever. Trimming drops from the FRONT when the cap is crossed.</summary>
    public sealed class PlaytestOutbox
    {
        /// <summary>
        /// Cap of 1 MiB. Trim cuts the file to three quarters of that, 786,432 bytes.
        /// </summary>
        public const long MaxBytes = 1024 * 1024;

        private readonly string path;
        /// <summary>
        /// Null means not yet checked. Append, Drop, Clear and Write then keep it in step with
        /// their own writes.
        /// </summary>
        private bool? empty;

        /// <summary>
        /// Bumped by Clear and Trim, which remove lines no Take handed out. Drop does not bump it.
        /// </summary>
        private int _generation;

        public int Generation => _generation;

        public PlaytestOutbox(string path)
        {
            this.path = path;
        }

        public bool IsEmpty
        {
            get
            {
                empty ??= !File.Exists(path) || new FileInfo(path).Length == 0;
                return (bool)empty;
            }
        }

        public void Append(string line)
        {
            // A torn write must never glue two lines together: a file left
            // without its trailing newline gets one before the next line.
            var needsNewline = false;
            if (File.Exists(path))
            {
                // ReadWrite sharing lets this read open the file while another handle still has it
                // open.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite);
                if (fs.Length > 0)
                {
                    fs.Seek(-1, SeekOrigin.End);
                    needsNewline = fs.ReadByte() != '\n';
                }
            }

            // An empty or missing file gets no leading newline; only a torn last line does.
            File.AppendAllText(path, (needsNewline ? "\n" : "") + line + "\n", Utf8);
            empty = false;
            // Checked after writing, so the file can pass the cap by one line before the trim.
            if (new FileInfo(path).Length > MaxBytes)
            {
                Trim();
            }
        }

        /// <summary>Up to max whole lines, oldest first: what one submit sends.</summary>
        public List<string> Take(int max)
        {
            var lines = new List<string>();
            if (!File.Exists(path))
            {
                return lines;
            }

            // A blank or torn line is not an object: shipping it would take a
            // queue slot for nothing.
            foreach (var raw in File.ReadLines(path, Utf8))
            {
                if (lines.Count >= max)
                {
                    break;
                }

                var line = raw.Trim();
                // A line must be at least "{}" with braces at both ends. Skipped lines do not use
                // up max.
                if (line.Length >= 2 && line[0] == '{' && line[^1] == '}')
                {
                    lines.Add(line);
                }
            }

            return lines;
        }

        /// <summary>Drops what an accepted send shipped, keeping anything
        /// appended since Take read the file, so an attempt appended mid-send
        /// survives to the next one.</summary>
        public void Drop(int count)
        {
            if (!File.Exists(path))
            {
                empty = true;
                return;
            }

            var kept = new List<string>();
            var dropped = 0;
            foreach (var raw in File.ReadLines(path, Utf8))
            {
                var line = raw.Trim();
                var valid = line.Length >= 2 && line[0] == '{' && line[^1] == '}';
                // The first count valid lines go, along with any damaged lines between them.
                if (dropped < count)
                {
                    // Take counted only the brace balanced lines, so only they
                    // count towards what the server accepted.
                    if (valid)
                    {
                        dropped++;
                    }

                    continue;
                }

                // Damage at the head of what is left is shed, so it cannot
                // stall the lines behind it.
                if (!valid && kept.Count == 0)
                {
                    continue;
                }

                // Blank lines are dropped anywhere in what is kept.
                if (line.Length > 0)
                {
                    kept.Add(line);
                }
            }

            Write(kept);
        }

        public void Clear()
        {
            _generation++;
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            empty = true;
        }

        private void Trim()
        {
            _generation++;

            // ReadAllLines strips the line ends, hence the +1 per line below.
            var lines = new List<string>(File.ReadAllLines(path, Utf8));
            var size = new FileInfo(path).Length;
            var cut = 0;

            // Down to three quarters of the cap, not to the brim: trimming on
            // every append past the cap would rewrite the file each time.
            while (size > MaxBytes * 3 / 4 && cut < lines.Count)
            {
                // Bytes are counted with the same BOM-less UTF-8 used for writing, plus one for
                // the '\n' each line ended with.
                size -= Utf8.GetByteCount(lines[cut]) + 1;
                cut++;
            }

            Write(lines.GetRange(cut, lines.Count - cut));
        }

        private void Write(List<string> lines)
        {
            var sb = new StringBuilder();
            foreach (var line in lines)
            {
                sb.Append(line).Append('\n');
            }

            // Written to a side file and then swapped in, so a crash during the write leaves the
            // old file whole.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), Utf8);
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(tmp, path);
            // An empty list leaves an empty file rather than no file; IsEmpty reports true either
            // way.
            empty = sb.Length == 0;
        }

        // No BOM: a BOM at byte 0 would spoil the first line's JSON.
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    }
}
