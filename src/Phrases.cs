using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HuginWhispers
{
    /// <summary>
    /// Phrases draws from plain text files, one per raven and kind. The whole point of the
    /// mod: change what the ravens say without a rebuild. Edits are picked up on the next
    /// spawn. Lines starting with # are comments, \n in a line is a line break.
    /// </summary>
    internal static class Phrases
    {
        private static readonly Random Rng = new Random();

        private static string FileFor(string dir, bool munin, bool title)
        {
            return Path.Combine(dir, (munin ? "munin" : "hugin")
                + (title ? "_titles.txt" : "_texts.txt"));
        }

        internal static string Pick(string dir, bool munin, bool title)
        {
            // The file is read again on every pick, so edits made during play apply to the next
            // call without a restart.
            var lines = Read(FileFor(dir, munin, title));
            if (lines.Count == 0)
                lines = new List<string>(Defaults.Get(munin, title));
            if (lines.Count == 0)
                return munin ? "Кра." : "Кра!";
            return lines[Rng.Next(lines.Count)];
        }

        private static List<string> Read(string path)
        {
            var lines = new List<string>();
            if (!File.Exists(path))
                return lines;
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                var line = raw.Trim();
                // Trimming comes first, so indented # lines are still skipped and blank-only lines
                // are dropped.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                // A literal backslash-n becomes a real newline; a line holding only "\n" survives
                // as a break.
                lines.Add(line.Replace("\\n", "\n"));
            }
            return lines;
        }

        /// <summary>Write starter phrase files next to the config, once, if none exist.</summary>
        internal static void EnsureDefaults(string dir)
        {
            Directory.CreateDirectory(dir);
            Write(FileFor(dir, false, true), "Хугін: що він каже над головою, коли прилітає. Одна фраза на рядок.", Defaults.HuginTitles);
            Write(FileFor(dir, false, false), "Хугін: що він каже після розмови. Одна фраза на рядок, \\n — новий рядок.", Defaults.HuginTexts);
            Write(FileFor(dir, true, true), "Мунін: що він каже над головою, коли прилітає. Одна фраза на рядок.", Defaults.MuninTitles);
            Write(FileFor(dir, true, false), "Мунін: що він каже після розмови. Одна фраза на рядок, \\n — новий рядок.", Defaults.MuninTexts);
        }

        private static void Write(string path, string header, string[] lines)
        {
            // Existing files are never overwritten, so a player's edits survive every start.
            if (File.Exists(path))
                return;
            var all = new List<string>();
            all.Add("# " + header);
            all.Add("# Рядки з # на початку пропускаються. Файл можна правити під час гри.");
            all.AddRange(lines);
            // UTF-8 without a BOM, so the first header line still begins with # when read back.
            File.WriteAllLines(path, all.ToArray(), new UTF8Encoding(false));
        }
    }
}
