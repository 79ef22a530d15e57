/*
 * Runs --yardim with no game copy and checks exit code 0, the usage line, and that the help names
 * --kur --kabul and --guncelleme-kaynagi.
 */
using Xunit;

namespace RobRunCN.Tests
{
    public class HelpTests
    {
        [Fact]
        public void HelpPrintsEveryCommand()
        {
            using (var t = new TestGame(copyGame: false))
            {
                var (code, output) = t.Run("--yardim");
                Assert.Equal(0, code);
                Assert.Contains("用法: RobRunTurkceYama.exe", output);
                Assert.Contains("--kur --kabul", output);
                Assert.Contains("--guncelleme-kaynagi", output);
            }
        }
    }
}
