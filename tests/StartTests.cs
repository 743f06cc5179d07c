/*
 * Checks what loading the mod leaves behind, using the log lines GameFixture captured right after
 * Game.Load so that output from later tests cannot interfere. Startup must report the six fixture
 * voice clips and player sync and log no failure, and it must create names.txt, ten voice folders,
 * a tuning file with the listed keys, a tuning menu and Harmony patches on Bot.Fit and
 * MessageSender.SendFromServer. After that, quitting must save the changed menu setting, and the
 * game must keep running without throwing.
 */
using System.IO;
using System.Linq;
using DoppelExtras;
using HarmonyLib;
using Host;
using LabFusion.Network;
using ThirdEyeBonelabMod.Bots;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class StartTests
    {
        [Fact]
        public void LoadingTheModMakesItsFilesMenuAndPatches()
        {
            Assert.Contains(GameFixture.StartLog, l => l.StartsWith("[DoppelExtras] Loaded 6 voice clip(s) in 6 categories"));
            Assert.Contains("[DoppelFusion] player sync ready.", GameFixture.StartLog);
            Assert.DoesNotContain(GameFixture.StartLog, l => l.Contains("not found") || l.Contains("failed") || l.Contains("skipped"));
            Assert.Contains("Michael", File.ReadAllLines("UserData/DoppelExtras/names.txt"));
            Assert.Equal(10, Directory.GetDirectories("UserData/DoppelExtras/Voices").Length);
            string tuning = File.ReadAllText("UserData/Bot Player/tuning.txt");
            foreach (var key in new[] { "drive.want", "drive.want.map", "drive.every", "life.squat", "flinch.squat", "people.alarm.squat", "fight.crouch.like", "squat.on", "fight.crouch.on" })
                Assert.Contains(key + " = ", tuning);
            Assert.NotNull(BoneLib.BoneMenu.Page.Root.Find("Doppel Extras/Doppel Tuning (all values)/drive/drive.want"));
            Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Bot), "Fit")).Postfixes);
            Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(MessageSender), "SendFromServer", new[] { typeof(ulong), typeof(NetworkChannel), typeof(NetMessage) })).Prefixes);

            // Fresh comes first so the only setting changed before Quit is the name-tag switch,
            // which Quit writes to MelonPreferences.cfg.
            T.Fresh();
            T.Menu("Names & Tags/Show Name Tags", false);
            Game.Quit();
            Assert.Contains("NameTags = False", File.ReadAllText("UserData/MelonPreferences.cfg"));
            Assert.Null(Record.Exception(() => Game.Wait(0.5f)));
        }
    }
}
