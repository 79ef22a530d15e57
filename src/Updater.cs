using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace RobRunTurkce
{
    /// <summary>
    /// Update check and downloads. The feed (guncelleme.json) names the newest program,
    /// translation and guide, each with its version, address and SHA-256; it is trusted only with
    /// a valid signature beside it (guncelleme.json.sig, base64 RSA SHA-256).
    /// </summary>
    public static class Updater
    {
        public static string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RobRunCN");

        /// <summary>From --guncelleme-kaynagi: an http(s) address, or a local feed file or folder (path or file:// address).</summary>
        public static string SourceOverride;

        const string DefaultSource = "https://patch-site.example/guncelleme/guncelleme.json";

        // Public half of the stand-in signing key in stubs/update (imza-anahtari.pem). The release
        // build carries its maker's key here instead.
        const string KeyModulus = "0kvWh8AEWqyuiXpO1guT6fauvGbLdxFESOyqDoRXISO5OAWrv/rFwcGX+8Il6FgnC0g8z+6nPcCzkmv+9PnSQUR5qHS7XXEVBeX7j6pDdv10o5LETSqP2nO6OhJk38hbogvtd7PDwubdXAGhwW7x4WmotXhCdLfFB61KMWljwJl7CMJWqRQDLTL76vFnwqefMIdbeVRc06AyXW/FxFfTROaDPItjPc/7y23F6+2/MfprDO2U7BPouxMIw+9e+NTO1DBRZaTGZH9pYHkkBsKY7SMhK+PbyOMVUBfEG0HcCyaeKJZ7GD5xkxoNavmFQQtrmAtDkvT59spR4ODnZbrDbQ==";
        const string KeyExponent = "AQAB";

        public static bool Enabled => DefaultSource.Length > 0 && KeyModulus.Length > 0;

        static string Exe => Assembly.GetExecutingAssembly().Location;

        public static UpdateInfo Check(int timeoutMs)
        {
            string source = SourceOverride ?? DefaultSource;
            Uri feed;
            if (!Uri.TryCreate(source, UriKind.Absolute, out feed)) feed = new Uri(Path.GetFullPath(source));
            if (feed.IsFile && Directory.Exists(feed.LocalPath)) feed = new Uri(Path.Combine(feed.LocalPath, "guncelleme.json"));

            byte[] body = Fetch(feed, timeoutMs);
            byte[] signature;
            try { signature = Convert.FromBase64String(Encoding.ASCII.GetString(Fetch(new Uri(feed.AbsoluteUri + ".sig"), timeoutMs)).Trim()); }
            catch (Exception e) { throw new InvalidDataException("无法读取更新信息的签名（" + e.Message + "），已拒绝。"); }
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(KeyModulus), Exponent = Convert.FromBase64String(KeyExponent) });
                if (!rsa.VerifyData(body, "SHA256", signature))
                    throw new InvalidDataException("更新信息签名无效，已拒绝。");
            }

            var data = (Json.Obj)Json.Parse(Encoding.UTF8.GetString(body));
            var info = new UpdateInfo
            {
                Feed = feed, Data = data,
                App = Part(data, "uygulama")?["surum"] as string,
                Tr = Part(data, "ceviri")?["surum"] as string,
                Wiki = Part(data, "wiki")?["surum"] as string,
            };
            info.AppNewer = ParseVersion(info.App) > ParseVersion(Program.Version)
                && !string.Equals(Part(data, "uygulama")?["sha256"] as string, Program.OwnSha256(), StringComparison.OrdinalIgnoreCase);
            return info;
        }

        /// <summary>
        /// "1.2" and "1.2.0" are the same version, "1" is 1.0, and missing or unreadable text is
        /// 0.0, so any readable version is newer than it.
        /// </summary>
        public static Version ParseVersion(string s)
        {
            Version v;
            s = (s ?? "").Trim();
            if (!Version.TryParse(s.Contains(".") ? s : s + ".0", out v)) return new Version(0, 0, 0, 0);
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        public static Translations UpdateTranslation(UpdateInfo info, int timeoutMs)
        {
            return Translations.LoadFile(Save(info, "ceviri", "ceviri.json", timeoutMs));
        }

        public static void UpdateWiki(UpdateInfo info, int timeoutMs)
        {
            Save(info, "wiki", "wiki.json", timeoutMs);
        }

        /// <summary>
        /// Puts the new program in place of the running one, which Windows lets be renamed while
        /// it runs (to a leftover that CleanupOld removes), and starts it with args.
        /// </summary>
        public static void UpdateApp(UpdateInfo info, string args, int timeoutMs)
        {
            byte[] bytes = Download(info, "uygulama", timeoutMs);
            CleanupOld();
            string old = Exe + ".old";
            File.Move(Exe, old);
            try { File.WriteAllBytes(Exe, bytes); }
            catch { File.Move(old, Exe); throw; }
            Process.Start(new ProcessStartInfo(Exe, args) { UseShellExecute = false });
        }

        /// <summary>
        /// The file embedded in the program under fileName, or the copy Save left in DataRoot when
        /// that copy reads and its version is newer. A copy that cannot be read is ignored.
        /// </summary>
        internal static T Active<T>(string fileName, Func<string, T> parse, Func<T, string> version)
        {
            T embedded = parse(Program.ReadResource(fileName));
            try
            {
                string saved = Path.Combine(DataRoot, fileName);
                if (File.Exists(saved))
                {
                    T copy = parse(File.ReadAllText(saved, Encoding.UTF8));
                    if (ParseVersion(version(copy)) > ParseVersion(version(embedded))) return copy;
                }
            }
            catch { }
            return embedded;
        }

        public static void CleanupOld()
        {
            string old = Exe + ".old";
            if (File.Exists(old)) File.Delete(old);
        }

        static Json.Obj Part(Json.Obj data, string name) => data[name] as Json.Obj;

        static string Save(UpdateInfo info, string part, string fileName, int timeoutMs)
        {
            byte[] bytes = Download(info, part, timeoutMs);
            Directory.CreateDirectory(DataRoot);
            string path = Path.Combine(DataRoot, fileName);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>The file the feed names for part (address relative to the feed or absolute), refused unless its SHA-256 matches.</summary>
        static byte[] Download(UpdateInfo info, string part, int timeoutMs)
        {
            Json.Obj p = Part(info.Data, part);
            byte[] bytes = Fetch(new Uri(info.Feed, (string)p["adres"]), timeoutMs);
            if (!string.Equals(Installer.HashBytes(bytes), p["sha256"] as string, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("下载的文件 " + p["adres"] + " 校验失败（SHA-256 不符），未保存。");
            return bytes;
        }

        static byte[] Fetch(Uri address, int timeoutMs)
        {
            if (address.IsFile) return File.ReadAllBytes(address.LocalPath);
            var request = (HttpWebRequest)WebRequest.Create(address);
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            using (WebResponse response = request.GetResponse())
            using (Stream s = response.GetResponseStream())
            using (var mem = new MemoryStream())
            {
                s.CopyTo(mem);
                return mem.ToArray();
            }
        }
    }

    /// <summary>What the signed feed offers: the newest versions, and where and how to fetch them.</summary>
    public sealed class UpdateInfo
    {
        public string App, Tr, Wiki;
        public bool AppNewer;
        internal Uri Feed;
        internal Json.Obj Data;

        public bool TrNewer(Translations tr) => Tr != null && Updater.ParseVersion(Tr) > Updater.ParseVersion(tr.Version);

        public bool WikiNewer(Wiki wiki) => Wiki != null && Updater.ParseVersion(Wiki) > Updater.ParseVersion(wiki.Version);
    }
}
