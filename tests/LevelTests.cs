/*
 * Exercises level-time behaviour through the mod's own menu buttons, with each test starting from
 * T.Fresh so settings, lobby and level are reset. Bots are found by diffing BotManager.All around
 * a spawn, and their name tags by matching RigHeadUI.Spawned against the bot's rig. The checks
 * cover which spawn points are used and how fast, enemy share and auto-population, avatar choice
 * and scaling, names from names.txt or from a network key, tag text, colour, fade and size,
 * automatic Brain mode, and clean-up on despawn or level change, including spawns still queued at
 * that moment.
 */
using System.IO;
using System.Linq;
using DoppelExtras;
using Host;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Network;
using ThirdEyeBonelabMod.Bots;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the shared "game" fixture, so these tests run in the same process and game as every
    /// other test class.
    /// </summary>
    [Collection("game")]
    public class LevelTests
    {
        /// <summary>
        /// Returns null, with ui null too, when the bot has no head UI yet; Single throws if the UI
        /// holds more than one name tag.
        /// </summary>
        private static RigNameTag Tag(Bot b, out RigHeadUI ui)
        {
            ui = RigHeadUI.Spawned.FirstOrDefault(u => u.Rig == b.rig);
            return ui?.Elements.OfType<RigNameTag>().Single();
        }

        [Fact]
        public void SpawningAtEverySpawnUsesOnlyPlayerSpawnsOneASecond()
        {
            // Two player spawns, one enemy spawn and one crate spawner: only the two player spawns
            // may get a bot, and at one a second only the first has appeared after 0.5 s.
            T.Fresh();
            Game.Point("PlayerSpawn_A", new Vector3(10f, 0.5f, 0f));
            Game.Point("PlayerSpawn_B", new Vector3(-10f, 0f, 0f));
            Game.Point("EnemySpawn_1", new Vector3(0f, 0f, 10f));
            Game.Point("Crate_Spawner", new Vector3(0f, 0f, -10f));
            T.Menu("Map Spawning/Spawn 1 At EVERY Spawn");
            Game.Wait(0.5f);
            Assert.Single(BotManager.All);
            Game.Wait(1.5f);
            // Sorting by x puts PlayerSpawn_B (-10) first and PlayerSpawn_A (10) second; both land
            // at y 0 even though A's point sits 0.5 m up.
            var feet = BotManager.All.Select(b => b.rig.transform.position).OrderBy(p => p.x).ToList();
            Assert.Equal(2, feet.Count);
            Assert.Equal(-10f, feet[0].x, 2);
            Assert.Equal(10f, feet[1].x, 2);
            Assert.All(feet, p => Assert.Equal(0f, p.y, 3));
        }

        [Fact]
        public void WithoutSpawnPointsBotsComeTwoMetresInFrontOfThePlayer()
        {
            T.Fresh();
            T.Menu("Map Spawning/Spawn 1 At Random Spawn");
            Game.Wait(0.5f);
            var p = BotManager.All.Single().rig.transform.position;
            // With no spawn points the bot comes within 1.26 m of the point two metres ahead of
            // the player at z -30, that is around z -28.
            Assert.InRange(p.x, -1.26f, 1.26f);
            Assert.InRange(p.z, -28f - 1.26f, -28f + 1.26f);
        }

        [Fact]
        public void EnemiesAutoPopulateAndTheOffSwitch()
        {
            T.Fresh();
            T.Menu("Map Spawning/Some Are Enemies", true);
            T.Menu("Map Spawning/Enemy Percent", 100);
            T.Menu("Map Spawning/Auto-Populate On Level Load", true);
            T.Menu("Map Spawning/Auto-Populate Count", 2);
            // Loading a level with auto-populate on gives nothing at 9.5 s and two bots by 12 s,
            // all enemies at 100 percent.
            Game.Level("Auto");
            Game.Wait(9.5f);
            Assert.Empty(BotManager.All);
            Game.Wait(2.5f);
            Assert.Equal(2, BotManager.All.Count());
            Assert.All(BotManager.All, b => Assert.True(b.enemy));
            T.Menu("Map Spawning/Enabled", false);
            // With map spawning off the button only prints a notice, which Capture picks up from
            // Console.Out.
            Assert.Contains("Map spawning is off.", T.Capture(() => T.Menu("Map Spawning/Spawn 5 At Random Spawns")));
        }

        [Fact]
        public void SlzAvatarsAreUsedAtTheirSizeAndThePlayersAvatarWithoutThem()
        {
            T.Fresh();
            T.Menu("Map Spawning/Random Avatar From SLZ Pallets Only", true);
            T.Menu("Bot Sizes/Random Size On Map Spawn", true);
            T.Menu("Bot Sizes/Min Scale", 1.2f);
            T.Menu("Bot Sizes/Max Scale", 1.2f);
            // The first crate sits in a non-SLZ pallet, so the SLZ-only spawn falls back to the
            // player's own avatar and logs that none were found.
            AssetWarehouse.Instance.AddCrate(new AvatarCrate { Barcode = new Barcode { ID = "Mod.Tall" }, Pallet = new Pallet { Barcode = new Barcode { ID = "Someone.Mods" } }, Height = 2.5f });
            var first = T.Spawn(0f, 0f);
            Assert.Equal("You.Avatar", BotRig.AvatarOf(first.rig));
            Assert.Contains(MelonLoader.MelonLogger.Lines, l => l.Contains("No SLZ avatars found"));
            AssetWarehouse.Instance.AddCrate(new AvatarCrate { Barcode = new Barcode { ID = "SLZ.BONELAB.Ford" }, Pallet = new Pallet { Barcode = new Barcode { ID = "SLZ.BONELAB.Content" } }, Height = 1.8f });
            var second = T.Spawn(3f, 0f);
            Assert.Equal("SLZ.BONELAB.Ford", BotRig.AvatarOf(second.rig));
            // The SLZ crate's 1.8 m height times the fixed 1.2 scale gives 2.16, and the bot's
            // private standingHeight follows it half a second later.
            Assert.Equal(2.16f, second.rig.avatar.height, 3);
            Game.Wait(0.5f);
            Assert.Equal(2.16f, (float)typeof(Bot).GetProperty("standingHeight", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(second), 3);
        }

        [Fact]
        public void RandomSizesComeLaterAndReRollResizesAll()
        {
            T.Fresh();
            T.Menu("Bot Sizes/Random Size On Map Spawn", true);
            T.Menu("Bot Sizes/Min Scale", 1.2f);
            T.Menu("Bot Sizes/Max Scale", 1.2f);
            var bot = T.Spawn(0f, 0f);
            // The size is not applied at spawn but within 2.5 s; 2.04 and the later 0.85 keep the
            // 1.2 to 0.5 ratio of the two scales.
            Assert.Equal(1.8f, bot.rig.avatar.height, 3);
            Game.Wait(2.5f);
            Assert.Equal(2.04f, bot.rig.avatar.height, 3);
            T.Menu("Bot Sizes/Min Scale", 0.5f);
            T.Menu("Bot Sizes/Max Scale", 0.5f);
            T.Menu("Bot Sizes/Re-roll Size Of All Bots");
            // Re-roll takes effect at once, with no wait, on a bot that already had its size.
            Assert.Equal(0.85f, bot.rig.avatar.height, 3);
        }

        [Fact]
        public void NamesComeFromNamesTxtWithoutRepeatsAndReloadReRoll()
        {
            T.Fresh();
            // The comment line and the blank line are not counted, so three names load; three bots
            // then take all three without a repeat.
            File.WriteAllLines("UserData/DoppelExtras/names.txt", new[] { "# friends", "", "Ann", "Bea", "Cid" });
            Assert.Contains("Loaded 3 names", T.Capture(() => T.Menu("Names & Tags/Reload names.txt")));
            var bots = new[] { T.Spawn(0f, 0f), T.Spawn(5f, 0f), T.Spawn(10f, 0f) };
            Game.Wait(0.3f);
            Assert.Equal(new[] { "Ann", "Bea", "Cid" }, bots.Select(b => b.Name).OrderBy(n => n));
            T.Menu("Names & Tags/Re-roll All Names");
            // Re-rolling reshuffles among the same three names, so the sorted set stays unchanged.
            Assert.Equal(new[] { "Ann", "Bea", "Cid" }, bots.Select(b => b.Name).OrderBy(n => n));
            T.Menu("Names & Tags/Custom Names (names.txt)", false);
            var plain = T.Spawn(15f, 0f);
            Game.Wait(0.3f);
            Assert.StartsWith("Bot ", plain.Name);
            // Deleting the three-name file and running the private EnsureNames before reloading
            // keeps that short list from reaching later tests.
            File.Delete("UserData/DoppelExtras/names.txt");
            T.Call(typeof(Extras), "EnsureNames");
            T.Menu("Names & Tags/Reload names.txt");
        }

        [Fact]
        public void ANetworkedBotTakesTheNameItsKeyPicks()
        {
            T.Fresh();
            // Hosting a lobby gives the bot a positive netId, which alone decides its name.
            Lobby.Host();
            var bot = T.Spawn(0f, 0f);
            Game.Wait(0.3f);
            int key = (int)typeof(Bot).GetField("netId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(bot);
            Assert.True(key > 0);
            var names = File.ReadAllLines("UserData/DoppelExtras/names.txt").Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).ToList();
            // The index is the key times 2654435761 in wrapping 32-bit arithmetic, shifted right
            // by 8, modulo the name count: key 1 gives 2654435761 >> 8 = 10368889, then the
            // modulo.
            Assert.Equal(names[(int)(((uint)key * 2654435761u >> 8) % (uint)names.Count)], bot.Name);
        }

        [Fact]
        public void NameTagsShowColoursLinesFadeAndSize()
        {
            T.Fresh();
            var friend = T.Spawn(0f, 0f);
            var enemy = T.Spawn(3f, 0f, true);
            T.Menu("Names & Tags/Tag: Show Height", true);
            T.Menu("Names & Tags/Tag: Show Mode / Goal", true);
            Game.Wait(0.5f);
            var tag = Tag(friend, out var ui);
            // A friend's tag carries colour markup and, with both options on, a height line and a
            // mode/goal line; its base colour stays white.
            Assert.StartsWith("<color=#", tag.Username);
            Assert.EndsWith("\n1.80 m\nBrain / Roam", tag.Username);
            Assert.Equal(Color.white, tag.Color);
            var red = Tag(enemy, out _);
            Assert.StartsWith(enemy.Name + "\n", red.Username);
            // An enemy's tag is the plain name in a fixed red.
            Assert.Equal(new Color(1f, 0.35f, 0.3f, 1f), red.Color);
            // The scale is read before Tag Size changes, so the doubled value can be compared
            // after one frame.
            float fusionScale = ui.Scale.y;
            T.Menu("Names & Tags/Tag Size", 2f);
            Game.Frame();
            Assert.Equal(fusionScale * 2f, ui.Scale.y, 3);

            T.Menu("Names & Tags/Tags Never Fade", false);
            // With fading on, a bot 18.5 m away along z shows at half alpha, and at 26 m its UI is
            // hidden.
            Game.MovePlayer(new Vector3(0f, 1.8f, -18.5f), 0f);
            Game.Frame();
            Assert.Equal(0.5f, tag.Color.a, 3);
            Game.MovePlayer(new Vector3(0f, 1.8f, -26f), 0f);
            Game.Frame();
            Assert.False(ui.Visible);
            T.Menu("Names & Tags/Tags Never Fade", true);
            // Turning tags off hides them even when Never Fade is back on.
            T.Menu("Names & Tags/Show Name Tags", false);
            Game.Frame();
            Assert.False(ui.Visible);
        }

        [Fact]
        public void ColouredNamesAreOneColourOrAGradientCachedPerName()
        {
            // ColoredName is private and takes an instance of the private nested State type, built
            // here by reflection.
            var type = typeof(Extras).GetNestedType("State", System.Reflection.BindingFlags.NonPublic);
            var state = System.Activator.CreateInstance(type);
            string text = (string)T.Call(typeof(Extras), "ColoredName", state, "A<b>");
            // Markup in the name is stripped, "A<b>" becoming "Ab", which is coloured as one span
            // or per letter.
            Assert.Matches("^(<color=#[0-9A-F]{6}>Ab</color>|<color=#[0-9A-F]{6}>A</color><color=#[0-9A-F]{6}>b</color>)$", text);
            // A second call with the same State and name returns the very same string, so it is
            // cached per name.
            Assert.Same(text, T.Call(typeof(Extras), "ColoredName", state, "A<b>"));
            Assert.Matches("^<color=#[0-9A-F]{6}>x</color>$", (string)T.Call(typeof(Extras), "ColoredName", System.Activator.CreateInstance(type), "x"));
            // Channels are clamped before conversion: 2 becomes FF, -1 becomes 00, and 0.5 times
            // 255 rounds to 128, hex 80.
            Assert.Equal("FF0080", T.Call(typeof(Extras), "Hex", new Color(2f, -1f, 0.5f, 1f)));
        }

        [Fact]
        public void BotsSwitchToBrainUnlessTurnedOff()
        {
            T.Fresh();
            var on = T.Spawn(0f, 0f);
            Game.Wait(1f);
            Assert.Equal(Bot.Mode.Brain, on.mode);
            // Turning the option off affects only later spawns; the bot already in Brain mode
            // keeps it.
            T.Menu("Fixes/Bots Use Brain Automatically", false);
            var off = T.Spawn(5f, 0f);
            Game.Wait(2f);
            Assert.Equal(Bot.Mode.Brain, on.mode);
            Assert.Equal(Bot.Mode.Normal, off.mode);
        }

        [Fact]
        public void DespawningRemovesEveryBotTagAndName()
        {
            T.Fresh();
            T.Spawn(0f, 0f);
            T.Spawn(5f, 0f);
            Game.Wait(0.5f);
            // Five spawns are queued just before removal, yet only the two real bots are
            // registered, and three seconds later none of the queued ones has appeared.
            T.Menu("Map Spawning/Spawn 5 At Random Spawns");
            string log = T.Capture(() => { T.Menu("Map Spawning/Remove All Bots"); Game.Wait(2f); });
            Assert.Contains("Despawn: 2 bot(s) registered.", log);
            Assert.Contains("Despawn: all bots removed.", log);
            Assert.Empty(BotManager.All);
            Assert.Empty(RigHeadUI.Spawned);
            Game.Wait(3f);
            Assert.Empty(BotManager.All);
        }

        [Fact]
        public void LoadingALevelDropsBotsTagsAndQueuedSpawns()
        {
            T.Fresh();
            T.Spawn(0f, 0f);
            Game.Wait(0.5f);
            Assert.NotEmpty(RigHeadUI.Spawned);
            // The queued spawns are dropped by the level load too, so none appears within six
            // seconds.
            T.Menu("Map Spawning/Spawn 5 At Random Spawns");
            Game.Level("Another");
            Game.Wait(6f);
            Assert.Empty(BotManager.All);
            Assert.Empty(RigHeadUI.Spawned);
        }
    }
}
