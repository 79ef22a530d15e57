using System;
using System.IO;
using System.Linq;
using System.Text;
using RobRunTurkce;
using Xunit;

namespace RobRunCN.Tests
{
    public class WikiTests
    {
        /// <summary>Wiki.LoadActive with the updater's data folder pointed at dir (an empty or missing folder: the embedded guide).</summary>
        static Wiki Load(string dir = null)
        {
            string old = Updater.DataRoot;
            Updater.DataRoot = dir ?? Path.Combine(Path.GetTempPath(), "robruncn-" + Guid.NewGuid().ToString("N"));
            try { return Wiki.LoadActive(); }
            finally { Updater.DataRoot = old; }
        }

        static readonly Wiki W = Load();
        static readonly WikiLinks Links = new WikiLinks(W);

        [Fact]
        public void LoadActiveGivesEmbeddedGuideUnlessSavedCopyIsNewer()
        {
            Assert.Equal("1.0", W.Version);
            Assert.All(new[] { W.Items.Count, W.Weapons.Count, W.Barters.Count, W.Buildings.Count, W.Robberies.Count,
                W.Map.Pois.Count, W.Map.Objects.Count, W.Guides.Steps.Count, W.Guides.Money.Count, W.Guides.Mistakes.Count,
                W.Guides.Devices.Count, W.Guides.Base.Count, W.Guides.StarterPack.Count }, n => Assert.True(n > 0));
            Assert.Equal(2, W.Branches.Count);
            Assert.All(W.Items, i => Assert.Same(i, W.ItemById[i.Id]));
            foreach (var b in W.Branches)
                Assert.All(b.Nodes, n => { Assert.Same(b, n.Branch); Assert.Same(n, W.NodeById[n.Id]); });
            // Unlocks is the reverse of Requires.
            Assert.Contains("drill_1", W.NodeById["glass_cutter_1"].Unlocks);
            Assert.All(W.NodeById.Values, n => Assert.All(n.Unlocks, u => Assert.Contains(n.Id, W.NodeById[u].Requires)));
            Assert.Equal("钻石项链（2 阶）", W.ItemById["necklace_2"].Name);
            Assert.Equal(new (string, long?)[] { ("1", 4200), ("2", 4700), ("3", 5200) }, W.ItemById["gold_bar_2"].Fence);
            Assert.Equal("电子元件", W.Barters[0].Inputs[0].Name);
            Assert.Equal("$12,500", Wiki.Money(12500));
            Assert.Null(Wiki.Money(null));

            string dir = Path.Combine(Path.GetTempPath(), "robruncn-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string saved = Path.Combine(dir, "wiki.json");
                File.WriteAllText(saved, "{ \"surum\": \"1.1\", \"esyalar\": [] }", Encoding.UTF8);
                var newer = Load(dir);
                Assert.Equal("1.1", newer.Version);
                Assert.Empty(newer.Items);
                File.WriteAllText(saved, "{ \"surum\": \"0.9\" }", Encoding.UTF8);
                Assert.Equal("1.0", Load(dir).Version);
                File.WriteAllText(saved, "{ \"surum\": ", Encoding.UTF8);
                Assert.Equal("1.0", Load(dir).Version);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Theory]
        // Longest name first: "金条（2 阶）" over the alias "金条", "USB 入侵设备" over the alias "USB".
        [InlineData("凑两根换「金条（2 阶）」。", "金条（2 阶）")]
        [InlineData("带上 USB 入侵设备 出发", "USB 入侵设备")]
        // A one-word name links only in its own case; several words link in any case.
        [InlineData("用 Lockpick 开门", "Lockpick")]
        [InlineData("用 lockpick 开门", "")]
        [InlineData("two GOLD BAR and a gold bar", "GOLD BAR|gold bar")]
        // Names match only between non-letters.
        [InlineData("带「保险箱钻头」去", "保险箱钻头")]
        [InlineData("带保险箱钻头去", "")]
        public void FindMatchesLongestNameInItsCase(string text, string expected)
        {
            Assert.Equal(expected, string.Join("|", Links.Find(text).Select(m => text.Substring(m.Start, m.Length))));
        }

        [Fact]
        public void NamesResolveByTheLinkRules()
        {
            // Stop words, names under 4 characters and unpriced one-word names do not link...
            Assert.Null(Links.Resolve("笔记本电脑"));
            Assert.Null(Links.Resolve("Laptop"));
            Assert.Null(Links.Resolve("现金"));
            Assert.Null(Links.Resolve("员工门禁卡"));
            // ...unless an extra alias names them; aliases also reach POIs by kind.
            Assert.Same(W.ItemById["tablet_1_cumulative"], Links.Resolve("Tablet"));
            Assert.Same(W.ItemById["usb_1_cumulative"], Links.Resolve("USB"));
            Assert.Same(W.ItemById["idcard_key_1"], Links.Resolve("ID Card"));
            Assert.Same(W.ItemById["gold_bar_1"], Links.Resolve("金条"));
            Assert.Same(W.ItemById["drill_1"], Links.Resolve("银行金库钻头"));
            Assert.Equal("smuggler", Assert.IsType<WPoi>(Links.Resolve("走私货车")).Kind);
            Assert.Equal("fuse_box", Assert.IsType<WPoi>(Links.Resolve("Fuse Box")).Kind);
            // Same name: item > device > node > robbery > place; a node with an item is the item.
            Assert.IsType<WRobbery>(Links.Resolve("太平洋银行"));
            Assert.IsType<WPoi>(Links.Resolve("电子商城"));
            Assert.IsType<WBuilding>(Links.Resolve("湾区珠宝店"));
            Assert.IsType<WDevice>(Links.Resolve("数据记录仪"));
            Assert.IsType<WNode>(Links.Resolve("仓库扩建"));
            Assert.IsType<WItem>(Links.Resolve("开锁工具"));
            // A ranked name without its rank goes to the first item of that name.
            Assert.Same(W.ItemById["necklace_1"], Links.Resolve("钻石项链"));
            Assert.Same(W.ItemById["necklace_2"], Links.Resolve("钻石项链（2 阶）"));
        }

        [Fact]
        public void MentionedByListsWhatNamesATarget()
        {
            var bank = W.Robberies.Single(r => r.Name == "太平洋银行");
            var drill = Links.MentionedBy(W.ItemById["drill_1"]).ToList();
            Assert.Contains(bank, drill);                                        // tools text
            Assert.Contains(W.Map.Pois.Single(p => p.Name == "太平洋银行"), drill); // key's drill
            Assert.Contains(W.Guides.Money[1], drill);                           // needs
            // Barter inputs count by id even when the name never links.
            Assert.Contains(W.Barters[3], Links.MentionedBy(W.ItemById["laptop_1"]));
            // The bank's own summary names it: no self-mention; a guide step does mention it.
            Assert.DoesNotContain(bank, Links.MentionedBy(bank));
            Assert.Contains(W.Guides.Steps[4], Links.MentionedBy(bank));
        }
    }
}
