/*
 * Turns the guide JSON into typed objects: lists of items, weapons, research branches, barters,
 * buildings and robberies, plus an optional map and an optional guides section. Items are read
 * first and indexed in ItemById, because barter inputs and every Ref take an item's display name
 * from there, falling back to the raw id. Branch nodes are indexed in NodeById, and each node's
 * Unlocks is built afterwards from the other nodes' Requires. Small reader helpers turn values of
 * the wrong type into null, zero or an empty list, but a list element of the wrong type makes the
 * whole parse throw. Icon and Money are display helpers for the views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RobRunTurkce
{
    /// <summary>中文攻略的数据：内嵌的 wiki.json，或更新程序保存的较新版本。</summary>
    public sealed class Wiki
    {
        /// <summary>
        /// LoadActive compares Version between the embedded guide and the saved copy.
        /// </summary>
        public string Version, GameVersion;
        /// <summary>
        /// These lists start empty and are replaced in Parse. A list absent from the JSON ends up
        /// empty, while Map and Guides stay null when their section is missing.
        /// </summary>
        public List<WItem> Items = new List<WItem>();
        public List<WWeapon> Weapons = new List<WWeapon>();
        public List<WBranch> Branches = new List<WBranch>();
        public List<WBarter> Barters = new List<WBarter>();
        public List<WBuilding> Buildings = new List<WBuilding>();
        public List<WRobbery> Robberies = new List<WRobbery>();
        public WMap Map;
        public WGuides Guides;
        /// <summary>
        /// Filled right after items are read so later sections can resolve names. With duplicate
        /// ids, the last item wins.
        /// </summary>
        public Dictionary<string, WItem> ItemById = new Dictionary<string, WItem>();
        /// <summary>
        /// Spans all branches. A node id used twice keeps only the later node.
        /// </summary>
        public Dictionary<string, WNode> NodeById = new Dictionary<string, WNode>();

        /// <summary>
        /// The embedded guide, or the updater's saved copy when that copy loads and its version is
        /// newer than the embedded one.
        /// </summary>
        public static Wiki LoadActive() => Updater.Active("wiki.json", Parse, w => w.Version);

        /// <summary>An embedded picture of that name, or null; the views draw a letter instead.</summary>
        public static ImageSource Icon(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            try
            {
                // OnLoad decodes the whole image at creation, so the bitmap stays usable after the
                // using block closes the stream. When no resource has that name, the stream is
                // null and so is the result.
                using (var s = typeof(Wiki).Assembly.GetManifestResourceStream(name))
                    return s == null ? null : BitmapFrame.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch (Exception)
            {
                // A resource that cannot be decoded is treated like a missing one.
                return null;
            }
        }

        /// <summary>Dollars with thousands separators ("$12,500"); null stays null.</summary>
        public static string Money(long? v) =>
            v == null ? null : "$" + v.Value.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>
        /// The root must be a JSON object or the cast throws. For the saved copy, that failure
        /// sends LoadActive back to the embedded guide.
        /// </summary>
        static Wiki Parse(string json)
        {
            var o = (Json.Obj)Json.Parse(json);
            var w = new Wiki { Version = S(o, "surum"), GameVersion = S(o, "oyunSurumu") };
            // Example: yatakci [800, null, 2500] gives ("1",800), ("2",null), ("3",2500). A
            // non-number keeps its tier slot with no price, and 1999.9 is truncated to 1999.
            w.Items = Objs(o, "esyalar", e => new WItem
            {
                Id = S(e, "id"), Name = S(e, "ad"), En = S(e, "en"), Category = S(e, "kategori"),
                Rarity = S(e, "nadirlik"), Color = S(e, "renk"), Icon = S(e, "ikon"), Desc = S(e, "aciklama"),
                Price = L(e, "fiyat"),
                // 当铺价格按品级排列：第 1 个是 1 阶。
                Fence = Arr(e, "yatakci").Select((p, k) => ((k + 1).ToString(), p is double d ? (long)d : (long?)null)).ToList(),
                Where = Strs(e, "nerede"), Obtain = Strs(e, "edinme")
            });
            // Must run before barters and the map, whose item references look up names here.
            foreach (var i in w.Items) w.ItemById[i.Id] = i;

            // D keeps fractions, and a missing stat stays null, so it can be told apart from a
            // real zero.
            w.Weapons = Objs(o, "silahlar", e => new WWeapon
            {
                Id = S(e, "id"), Name = S(e, "ad"), Family = S(e, "aile"), Class = S(e, "sinif"),
                Rarity = S(e, "nadirlik"), Color = S(e, "renk"), Icon = S(e, "ikon"), FireMode = S(e, "atisModu"),
                Dps = D(e, "dps"), Damage = D(e, "hasar"), Head = D(e, "kafa"), Rpm = D(e, "rpm"), Mag = D(e, "sarjor"),
                Range = D(e, "menzil"), Reload = D(e, "dolum"), FastReload = D(e, "hizliDolum"), Aim = D(e, "nisan"),
                Draw = D(e, "cekme"), Price = L(e, "fiyat"), Where = Strs(e, "nerede")
            });

            // The branch is created before its nodes so each node's Branch can point back to it.
            // Unlocks starts empty and is filled once every node is indexed.
            w.Branches = Objs(o, "dallar", b =>
            {
                var branch = new WBranch { Id = S(b, "id"), Name = S(b, "ad") };
                branch.Nodes = Objs(b, "dugumler", n => new WNode
                {
                    Id = S(n, "id"), Name = S(n, "ad"), En = S(n, "en"), Icon = S(n, "ikon"), Color = S(n, "renk"),
                    Rarity = S(n, "nadirlik"), Desc = S(n, "aciklama"), ItemId = S(n, "esya"), Stage = I(n, "asama"),
                    Research = L(n, "arastirma"), Price = L(n, "fiyat"), Years = I(n, "yil"), Branch = branch,
                    Requires = Strs(n, "gerekir"), Unlocks = new List<string>()
                });
                return branch;
            });
            // Example: if node B lists A in Requires, A.Unlocks gets "B". A required id that names
            // no node is skipped, and an id listed twice in one Requires is added twice.
            foreach (var n in w.Branches.SelectMany(b => b.Nodes)) w.NodeById[n.Id] = n;
            // 解锁列表由前置条件反推。
            foreach (var n in w.NodeById.Values)
                foreach (var r in n.Requires)
                    if (w.NodeById.TryGetValue(r, out var req)) req.Unlocks.Add(n.Id);

            w.Barters = Objs(o, "takaslar", b => new WBarter
            {
                Name = S(b, "ad"), Npc = S(b, "npc"), Icon = S(b, "ikon"), ItemId = S(b, "esya"), Usage = S(b, "kullanim"),
                Inputs = Objs(b, "girdiler", x =>
                {
                    var id = S(x, "esya");
                    // id ?? "" keeps TryGetValue from throwing on a missing id. An unknown item
                    // leaves Name as the id and Icon null, and a missing amount becomes 0.
                    w.ItemById.TryGetValue(id ?? "", out var it);
                    return new WInput { ItemId = id, Name = it?.Name ?? id, Icon = it?.Icon, Qty = L(x, "adet") ?? 0 };
                })
            });
            w.Buildings = Objs(o, "binalar", b => new WBuilding
            {
                Name = S(b, "ad"), En = S(b, "en"), Type = S(b, "tur"), Desc = S(b, "aciklama"), ItemIds = Strs(b, "esyalar")
            });
            w.Robberies = Objs(o, "soygunlar", r => new WRobbery
            {
                Name = S(r, "ad"), Group = S(r, "grup"), Status = S(r, "durum"), StatusType = S(r, "durumTuru"),
                Icon = S(r, "ikon"), Place = S(r, "yer"), Summary = S(r, "ozet"), Tools = Strs(r, "araclar"), Steps = Strs(r, "adimlar")
            });

            // Sizes and coordinates default to 0 when missing. Object loot keeps raw item ids with
            // min and max. Point loot, refills, key contents and job needs go through Ref to get
            // item names.
            if (o["harita"] is Json.Obj m)
                w.Map = new WMap
                {
                    Width = D(m, "genislik") ?? 0, Height = D(m, "yukseklik") ?? 0, Image = S(m, "resim"),
                    Districts = Objs(m, "bolgeler", d => (S(d, "ad"), D(d, "x") ?? 0, D(d, "y") ?? 0)),
                    Layers = Objs(m, "katmanlar", l => new WLayer { Id = S(l, "id"), Name = S(l, "ad"), Color = S(l, "renk") }),
                    Groups = Objs(m, "gruplar", g => new WGroup { Id = S(g, "id"), Name = S(g, "ad") }),
                    Objects = Objs(m, "nesneler", x => new WObj
                    {
                        Name = S(x, "ad"), Building = S(x, "bina"), Layer = S(x, "katman"), Region = S(x, "bolge"),
                        X = D(x, "x") ?? 0, Y = D(x, "y") ?? 0,
                        Loot = Objs(x, "ganimet", l => (S(l, "esya"), I(l, "min"), I(l, "max")))
                    }),
                    Pois = Objs(m, "noktalar", p => new WPoi
                    {
                        Name = S(p, "ad"), En = S(p, "en"), Kind = S(p, "tur"), KindName = S(p, "turAdi"), Group = S(p, "grup"),
                        Desc = S(p, "aciklama"), Special = S(p, "ozel"), X = D(p, "x") ?? 0, Y = D(p, "y") ?? 0,
                        Loot = Objs(p, "ganimet", w.Ref), Refills = Objs(p, "dolum", w.Ref),
                        Keys = Objs(p, "anahtarlar", k => new WKey
                        {
                            Name = S(k, "ad"), Opens = S(k, "acar"), Safes = I(k, "kasa"), Cabinets = I(k, "dolap"),
                            Boxes = I(k, "kutu"), Computers = I(k, "bilgisayar"),
                            Drill = w.Ref(k["matkap"] as Json.Obj), Usb = w.Ref(k["usb"] as Json.Obj), Inside = Objs(k, "icerik", w.Ref)
                        }),
                        Jobs = Objs(p, "isler", j => new WJob
                        {
                            Name = S(j, "ad"), Note = S(j, "not"), Need = Objs(j, "gerekir", w.Ref),
                            Result = w.Ref(j["sonuc"] as Json.Obj), Steps = Strs(j, "adimlar")
                        })
                    })
                };

            if (o["rehber"] is Json.Obj g)
                w.Guides = new WGuides
                {
                    Steps = Objs(g, "adimlar", s => new WStep
                    {
                        No = S(s, "no"), Title = S(s, "baslik"), Badge = S(s, "rozet"), Text = S(s, "metin"),
                        ActionType = S(s, "eylemTuru"), ActionLabel = S(s, "eylemEtiketi"), ActionTarget = S(s, "eylemHedefi"),
                        Points = Strs(s, "maddeler"), Tips = Strs(s, "ipuclari")
                    }),
                    Money = Objs(g, "para", x => new WMoney
                    {
                        Title = S(x, "baslik"), Rank = S(x, "seviye"), Payout = S(x, "kazanc"), Icon = S(x, "ikon"),
                        Difficulty = S(x, "zorluk"), Time = S(x, "sure"), Needs = S(x, "gerekenler"), How = S(x, "nasil")
                    }),
                    Mistakes = Objs(g, "hatalar", x => (S(x, "no"), S(x, "baslik"), S(x, "metin"))),
                    Devices = Objs(g, "cihazlar", d => new WDevice
                    {
                        Id = S(d, "id"), Name = S(d, "ad"), Icon = S(d, "ikon"), Color = S(d, "renk"), Badge = S(d, "rozet"),
                        ItemId = S(d, "esya"), Prereq = S(d, "onkosul"), HowToFill = S(d, "nasilDolar"), WhenFull = S(d, "dolunca"),
                        Points = I(d, "puan"), Research = L(d, "arastirma"), Price = L(d, "fiyat"), Barters = Strs(d, "takaslar")
                    }),
                    Base = Objs(g, "us", a => new WArticle
                    {
                        Title = S(a, "baslik"), Badge = S(a, "rozet"), Branch = S(a, "dal"), Paras = Strs(a, "paragraflar"),
                        Points = Strs(a, "maddeler"), Related = Strs(a, "ilgili"),
                        Costs = Objs(a, "maliyetler", c => (S(c, "dugum"), S(c, "ad"), L(c, "arastirma") ?? 0, L(c, "fiyat") ?? 0))
                    }),
                    StarterPack = Strs(g, "baslangicPaketi")
                };
            return w;
        }

        /// <summary>An item reference { "esya", "adet" }; its name comes from the item.</summary>
        WRef Ref(Json.Obj r)
        {
            // A missing object gives null, so a key without a drill or a job without a result
            // keeps that field null.
            if (r == null) return null;
            var id = S(r, "esya");
            // Id and ItemId both take the item id, and Icon is not set here. Count truncates, so
            // 2.7 becomes 2, and a missing amount becomes 0.
            return new WRef { Id = id, ItemId = id, Name = ItemById.TryGetValue(id ?? "", out var it) ? it.Name : id, Count = I(r, "adet") };
        }

        /// <summary>
        /// Anything but a string gives null.
        /// </summary>
        static string S(Json.Obj o, string key) => o[key] as string;
        /// <summary>
        /// Only a boxed double passes; any other value gives null.
        /// </summary>
        static double? D(Json.Obj o, string key) => o[key] as double?;
        /// <summary>
        /// Truncates toward zero: 12.9 gives 12 and -3.5 gives -3.
        /// </summary>
        static long? L(Json.Obj o, string key) => o[key] is double d ? (long)d : (long?)null;
        /// <summary>
        /// A missing or non-numeric value becomes 0.
        /// </summary>
        static int I(Json.Obj o, string key) => (int)(D(o, key) ?? 0);
        /// <summary>
        /// Anything that is not a list becomes a fresh empty list, so callers can enumerate without
        /// a null check.
        /// </summary>
        static List<object> Arr(Json.Obj o, string key) => o[key] as List<object> ?? new List<object>();
        /// <summary>
        /// Cast throws on a non-string element such as a number, which fails the whole parse.
        /// </summary>
        static List<string> Strs(Json.Obj o, string key) => Arr(o, key).Cast<string>().ToList();
        /// <summary>
        /// Each element must be a Json.Obj, and make runs once per element, in order.
        /// </summary>
        static List<T> Objs<T>(Json.Obj o, string key, Func<Json.Obj, T> make) => Arr(o, key).Cast<Json.Obj>().Select(make).ToList();
    }

    /// <summary>
    /// Built by Ref, which leaves Icon unset.
    /// </summary>
    public class WRef { public string Id, ItemId, Name, Icon; public int Count; }
    /// <summary>
    /// Fence pairs a tier label, starting at "1", with that tier's price or null.
    /// </summary>
    public class WItem { public string Id, Name, En, Category, Rarity, Color, Icon, Desc; public long? Price; public List<(string, long?)> Fence; public List<string> Where, Obtain; }
    public class WWeapon { public string Id, Name, Family, Class, Rarity, Color, Icon, FireMode; public double? Dps, Damage, Head, Rpm, Mag, Range, Reload, FastReload, Aim, Draw; public long? Price; public List<string> Where; }
    public class WBranch { public string Id, Name; public List<WNode> Nodes; }
    /// <summary>
    /// Requires comes from the JSON. Unlocks is derived in Parse, and Branch points at the owning
    /// branch.
    /// </summary>
    public class WNode { public string Id, Name, En, Icon, Color, Rarity, Desc, ItemId; public int Stage; public long? Research, Price; public int Years; public WBranch Branch; public List<string> Requires, Unlocks; }
    /// <summary>
    /// Qty is 0 when the JSON gives no amount. Name falls back to the item id.
    /// </summary>
    public class WInput { public string ItemId, Name, Icon; public long Qty; }
    public class WBarter { public string Name, Npc, Icon, ItemId, Usage; public List<WInput> Inputs; }
    public class WBuilding { public string Name, En, Type, Desc; public List<string> ItemIds; }
    public class WRobbery { public string Name, Group, Status, StatusType, Icon, Place, Summary; public List<string> Tools, Steps; }
    public class WKey { public string Name, Opens; public int Safes, Cabinets, Boxes, Computers; public WRef Drill, Usb; public List<WRef> Inside; }
    public class WJob { public string Name, Note; public List<WRef> Need; public WRef Result; public List<string> Steps; }
    public class WPoi { public string Name, En, Kind, KindName, Group, Desc, Special; public double X, Y; public List<WRef> Loot, Refills; public List<WKey> Keys; public List<WJob> Jobs; }
    /// <summary>
    /// Loot ids are not resolved to item names.
    /// </summary>
    public class WObj { public string Name, Building, Layer, Region; public double X, Y; public List<(string Id, int Min, int Max)> Loot; }
    public class WLayer { public string Id, Name, Color; }
    public class WGroup { public string Id, Name; }
    /// <summary>
    /// Districts hold name, x and y.
    /// </summary>
    public class WMap { public double Width, Height; public string Image; public List<(string, double, double)> Districts; public List<WLayer> Layers; public List<WGroup> Groups; public List<WObj> Objects; public List<WPoi> Pois; }
    public class WDevice { public string Id, Name, Icon, Color, Badge, ItemId, Prereq, HowToFill, WhenFull; public int Points; public long? Research, Price; public List<string> Barters; }
    /// <summary>
    /// Costs hold node id, name, research and price, with 0 for a missing number.
    /// </summary>
    public class WArticle { public string Title, Badge, Branch; public List<string> Paras, Points, Related; public List<(string, string, long, long)> Costs; }
    public class WStep { public string No, Title, Badge, Text, ActionType, ActionLabel, ActionTarget; public List<string> Points, Tips; }
    public class WMoney { public string Title, Rank, Payout, Icon, Difficulty, Time, Needs, How; }
    /// <summary>
    /// Mistakes hold number, title and text.
    /// </summary>
    public class WGuides { public List<WStep> Steps; public List<WMoney> Money; public List<(string, string, string)> Mistakes; public List<WDevice> Devices; public List<WArticle> Base; public List<string> StarterPack; }
}
