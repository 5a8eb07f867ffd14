using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace libSmartCard.UI
{
    public enum Languages
    {
        German = 0,
        English = 1,
        DE = German,
        EN = English,
        /// <summary>No language: callers show no texts of their own.</summary>
        NULL = 2,
        invalid = -1
    }

    /// <summary>
    /// UI texts in German and English from data/languages.txt beside the library: one key a
    /// line, then the German and the English text, separated by tabs; "\n" stands for a line
    /// break.
    /// </summary>
    public class mL
    {
        private static Dictionary<string, string[]> texts;
        private static readonly object loadLock = new object();

        public Languages Language { get; set; }

        public mL(Languages l)
        {
            Language = l;
            Load();
        }

        public static string DataFile =>
            Path.Combine(Path.GetDirectoryName(typeof(mL).Assembly.Location), "data", "languages.txt");

        private static void Load()
        {
            lock (loadLock)
            {
                if (texts != null)
                    return;
                Dictionary<string, string[]> d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(DataFile, Encoding.UTF8))
                {
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    string[] p = line.Split('\t');
                    if (p.Length >= 3)
                        d[p[0]] = new[] { p[1].Replace("\\n", "\n"), p[2].Replace("\\n", "\n") };
                }
                texts = d;
            }
        }

        private bool TryGet(string key, out string text)
        {
            text = null;
            if (key == null || !texts.TryGetValue(key, out string[] t))
                return false;
            text = Language == Languages.English ? t[1] : t[0];
            return true;
        }

        /// <summary>The text for the key in the current language, or "" when there is none.</summary>
        public string get(string key) => TryGet(key, out string t) ? t : "";

        /// <summary>The text for the key, or the key itself when there is none.</summary>
        public string getOrNot(string key) => TryGet(key, out string t) ? t : key;
    }
}
