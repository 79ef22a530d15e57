/*
 * Builds a case-insensitive table from names to link targets, drawn from a Wiki's items, devices,
 * nodes, robberies, map points and buildings. It then compiles every name into one regex so that
 * any text can be scanned for linkable terms. Add filters out short names and stop words and
 * settles name clashes by Rank, while AddExt forces extra aliases past those checks. The regex is
 * built only after all names are in, and the reverse index of which object mentions which target
 * needs that regex, so the order of steps in the constructor matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RobRunTurkce;

/// <summary>
/// Metindeki bilinen wiki terimlerini bulup bağlantı hedefine çözen motor.
/// </summary>
public sealed class WikiLinks
{
    /// <summary>
    /// Values are the target objects themselves (items, devices, nodes, robberies, map points,
    /// buildings), not ids.
    /// </summary>
    private readonly Dictionary<string, object> byName;   // ad → hedef
    /// <summary>
    /// Stores the exact spelling each name was last stored with; Find uses it to reject single-word
    /// hits whose casing differs, e.g. stored "Drill" versus text "drill".
    /// </summary>
    private readonly Dictionary<string, string> canonical; // gösterilen ad
    private readonly Regex rx;

    public WikiLinks(Wiki w)
    {
        byName = new(StringComparer.OrdinalIgnoreCase);
        canonical = new(StringComparer.OrdinalIgnoreCase);

        // Bağlanabilecek her şeyin adı
        foreach (var it in w.Items)
        {
            // route/bölge-spesifik kopyalar bağlantı hedefi olmasın; aynı adlı canlı item var
            if (it.Id.StartsWith("defense_block") || it.Id.StartsWith("builder_") || it.Id == "barter_trader")
                continue;
            // NPC'ler bağlantı hedefi olmaz.
            if ((it.Category ?? "").Contains("NPC"))
                continue;
            // Fiyatlı item / çok kelimeli ad güvenli; yalnız tek kelimelik fiyatsızlar rotadaki
            // Cash/Key/Lock gibi geçici düğümlere zıplamasın
            if (it.Price is > 0 || (it.Name ?? "").Contains(" "))
                Add(it.Name, it);
            // The English name follows the same rule as the local one: priced items, or multi-word
            // names only.
            if (it.Price is > 0 || (it.En ?? "").Contains(" "))
                Add(it.En, it);
            // Sondaki "（n 阶）" eki olmadan da geçsin
            var baseName = Regex.Replace(it.Name ?? "", @"\s*（\d+ 阶）$", "");
            // The stripped base name is added even for unpriced single-word items, but only when
            // no target holds that name yet.
            if (baseName != it.Name && !byName.ContainsKey(baseName))
                Add(baseName, it);
        }
        if (w.Guides != null)
            foreach (var d in w.Guides.Devices)
            {
                // A device whose id matches a real item is skipped, so the name resolves to the
                // item.
                if (w.ItemById.ContainsKey(d.Id ?? ""))
                    continue; // aynı id'li gerçek item varsa o kullanılır
                Add(d.Name, d);
            }
        foreach (var n in w.NodeById.Values)
        {
            // Item'a bağlı düğümler atlanır.
            if (n.ItemId != null) continue;
            Add(n.Name, n);
            Add(n.En, n);
        }

        foreach (var r in w.Robberies)
            Add(r.Name, r);
        if (w.Map != null)
            foreach (var p in w.Map.Pois)
            {
                Add(p.Name, p);
                Add(p.En, p);
            }
        // A building is skipped only when a map point has exactly the same Name (ordinal
        // equality); otherwise both names are added.
        foreach (var b in w.Buildings)
            if (w.Map == null || !w.Map.Pois.Any(p => p.Name == b.Name))
            {
                Add(b.Name, b);
                Add(b.En, b);
            }

        // Ek takma adlar
        AddExt("action_camera_1_cumulative", "Kamera", "Dolu Kamera", "绿色摄像头", "Action Camera");
        AddExt("action_camera_2_cumulative", "Mor Kamera");
        AddExt("action_camera_3_cumulative", "金色摄像头");
        AddExt("usb_1_cumulative", "USB", "Dolu USB", "USB 入侵设备", "USB Hacking Tool");
        AddExt("tablet_1_cumulative", "Tablet", "Dolu Tablet", "Code Tablet");
        AddExt("drill_1", "保险箱钻头", "银行金库钻头", "Drill");
        AddExt("idcard_key_1", "银行卡", "ID Card", "身份证");
        AddExt("glass_cutter_1", "Elmas Cam Kesici", "Glass Cutter");
        AddExt("auto_flipper_1", "Sinyal Kesici", "Jammer");
        AddExt("lockpick_1", "Lockpick");
        AddExt("gold_bar_1", "Gold Bar", "金条");
        AddExt("cargo_workbench_lab_table_1", "实验室工作台", "实验室工作台");
        AddExt("fuse_box", "Sigorta Kutusu", "Elektrik Sigorta Kutusu", "Fuse Box");
        AddExt("smuggler", "走私货车", "走私面包车", "走私贩");
        AddExt("cargo_alcohol_grade_1", "走私货物");
        AddExt("cargo_exchange_workbench_1", "走私货架", "走私货架");

        // En uzun ad önce denensin; ad yalnız harf/rakam sınırında eşleşir.
        var keys = byName.Keys
            .OrderByDescending(k => k.Length)
            .Select(Regex.Escape);
        // Names are sorted longest first, so at the same position "Dolu Kamera" wins over
        // "Kamera". The lookarounds stop matches inside longer words, e.g. "Drill" in "Drills".
        rx = new Regex(
            @"(?<![\p{L}\p{N}])(" + string.Join("|", keys) + @")(?![\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // Ters dizin: hangi nesnenin metninde hangi hedef geçiyor.
        foreach (var r in w.Robberies)
            FindRef(r, new[] { r.Summary }.Concat(r.Tools).Concat(r.Steps));
        // Barter inputs are linked by item id directly, and the usage text is then scanned for
        // names.
        foreach (var b in w.Barters)
        {
            foreach (var inp in b.Inputs)
                if (inp.ItemId != null && w.ItemById.TryGetValue(inp.ItemId, out var win))
                    Mention(win, b);
            FindRef(b, new[] { b.Usage });
        }
        if (w.Guides != null)
        {
            foreach (var s in w.Guides.Steps)
                FindRef(s, new[] { s.Title, s.Text }.Concat(s.Points).Concat(s.Tips));
            foreach (var m in w.Guides.Money)
                FindRef(m, [m.Title, m.Needs, m.How]);
            foreach (var d in w.Guides.Devices)
                FindRef(d, [d.HowToFill, d.WhenFull, string.Join(" ", d.Barters)]);
        }
        if (w.Map != null)
            foreach (var p in w.Map.Pois)
            {
                // Either key requirement may be null, hence the null-conditional check before the
                // id lookup.
                foreach (var k in p.Keys)
                    foreach (var r in new[] { k.Drill, k.Usb })
                        if (r?.ItemId != null && w.ItemById.TryGetValue(r.ItemId, out var it))
                            Mention(it, p);
                foreach (var j in p.Jobs)
                    foreach (var r in j.Need)
                        if (r.ItemId != null && w.ItemById.TryGetValue(r.ItemId, out var it))
                            Mention(it, p);
                FindRef(p, [p.Desc]);
            }

        // id → item, düğüm veya türü eşleşen bölge; adlar doğrudan bu hedefe bağlanır.
        void AddExt(string target, params string[] names)
        {
            // The target is looked up as an item first, then as a node, then as the first map
            // point whose Kind equals the id. If none is found, all the given aliases are silently
            // dropped.
            var o = w.ItemById.TryGetValue(target, out var it) ? (object?)it : w.NodeById.TryGetValue(target, out var n) ? (object?)n : w.Map?.Pois.FirstOrDefault(p => p.Kind == target);
            if (o == null) return;
            foreach (var name in names)
            {
                byName[name] = o;
                canonical[name] = name;
            }
        }
    }

    // Hedefin adının geçtiği kaynaklar: target → owner kümesi.
    private readonly Dictionary<object, HashSet<object>> mentionedBy = new();

    /// <summary>
    /// Records owner under target; the HashSet keeps each owner only once per target.
    /// </summary>
    private void Mention(object target, object owner)
    {
        // Reference comparison, so an object whose own text names itself is not listed as
        // mentioning itself.
        if (target == owner) return;
        if (!mentionedBy.TryGetValue(target, out var set))
            mentionedBy[target] = set = new HashSet<object>();
        set.Add(owner);
    }

    /// <summary>Bir nesnenin adıyla geçtiği başka nesneler — reverse lookup.</summary>
    public IEnumerable<object> MentionedBy(object target)
        => mentionedBy.TryGetValue(target, out var set) ? set : Enumerable.Empty<object>();

    /// <summary>Metinlerde geçen hedefleri owner'a bağla.</summary>
    private void FindRef(object owner, IEnumerable<string> texts)
    {
        foreach (var t in texts)
            foreach (var hit in Find(t).Select(m => m.Target))
                Mention(hit, owner);
    }

    /// <summary>Metindeki bilinen tüm adların (başlangıç, uzunluk, hedef) listesi.</summary>
    public List<(int Start, int Length, object Target)> Find(string? text)
    {
        var list = new List<(int, int, object)>();
        // Also guards the empty-table case, where the regex alternation would be empty.
        if (string.IsNullOrEmpty(text) || byName.Count == 0) return list;
        // A multi-word hit is always kept, and so is one with no canonical entry. A single-word
        // hit is kept only if its casing matches the stored spelling ordinally, e.g. "Lockpick" is
        // linked but "lockpick" is not.
        foreach (Match m in rx.Matches(text))
            if (byName.TryGetValue(m.Value, out var t)
                && (m.Value.Contains(" ") || !canonical.TryGetValue(m.Value, out var c) || string.Equals(c, m.Value, StringComparison.Ordinal)))
                list.Add((m.Index, m.Length, t));
        return list;
    }

    /// <summary>
    /// Unlike Find, this applies no casing check: any casing of a trimmed name resolves.
    /// </summary>
    public object? Resolve(string? name)
        => name != null && byName.TryGetValue(name.Trim(), out var t) ? t : null;

    // Bağlantı hedefi OLAMAYACAK genel kelimeler — tam eşleşmeyle yazıyor olsalar da bağlanmazlar.
    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {
        "kasa", "kargo", "para", "anahtar", "kart", "背包", "kutu", "dolap", "bina",
        "araba", "otel", "market", "nakit para", "cash", "safe", "cargo", "key",
        "bag", "box", "car", "hotel", "door", "门", "plan", "laptop", "笔记本电脑",
        "tablet", "kamera", "camera", "lenny", "larry", "elektronik", "electronics"
    };

    /// <summary>
    /// Adds a name after trimming it; this is the only path that applies the length, stop-word and
    /// priority rules.
    /// </summary>
    private void Add(string name, object target)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        // Names shorter than four characters and general stop words are never linked through this
        // path.
        if (name.Length < 4 || Stop.Contains(name)) return;
        // Aynı ad birden fazla kaynakta varsa öncelik: Item > Cihaz > Düğüm > Soygun > Bölge > diğer.
        if (byName.TryGetValue(name, out var old) && old != target && Rank(old) <= Rank(target))
            return;
        // Reached when the name is new, when it points to the same target (the stored spelling is
        // then replaced), or when the new target ranks strictly better. For example, an item
        // already holding a name keeps it against a node, since 0 <= 2.
        byName[name] = target;
        canonical[name] = name;
    }

    /// <summary>
    /// A lower number wins; buildings and any other type fall to 5.
    /// </summary>
    internal static int Rank(object? o) => o switch { WItem => 0, WDevice => 1, WNode => 2, WRobbery => 3, WPoi => 4, _ => 5 };
}
