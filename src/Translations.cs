using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RobRunTurkce
{
    /// <summary>
    /// The Chinese translation: per string its table, key, the English it was made from and the
    /// translation, under one version. The file --disa-aktar writes has the same form.
    /// </summary>
    public sealed class Translations
    {
        public sealed class Entry
        {
            public string Table, Key, Source, Text;
        }

        public string Version;
        public readonly List<Entry> Entries = new List<Entry>();

        /// <summary>
        /// The translation embedded in the program, or the copy the updater saved in its data
        /// folder when that one is newer. A copy that cannot be read leaves the embedded one in use.
        /// </summary>
        public static Translations LoadActive()
        {
            return Updater.Active("ceviri.json", Parse, t => t.Version);
        }

        public static Translations LoadFile(string path)
        {
            return Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        private static Translations Parse(string json)
        {
            Json.Obj o = (Json.Obj)Json.Parse(json);
            var t = new Translations { Version = o["surum"] as string };
            foreach (Json.Obj m in (List<object>)o["metinler"])
                t.Entries.Add(new Entry
                {
                    Table = m["tablo"] as string, Key = m["anahtar"] as string,
                    Source = m["ingilizce"] as string, Text = m["ceviri"] as string,
                });
            return t;
        }
    }
}
