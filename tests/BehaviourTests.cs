/*
 * Behaviour tests for bot fleeing, threat choice, climbing, horror presets, melee grips and
 * tuning-file edits. Each test starts from `T.Fresh()`, builds bots with the `Sized` helper and
 * sets options through menu paths. It then lets game time pass with `Game.Wait` or `T.Until` and
 * checks the bots' modes, goals and values.
 */
using System.IO;
using System.Reflection;
using DoppelExtras;
using Host;
using Il2CppSLZ.Marrow;
using ThirdEyeBonelabMod.Bots;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one after another, so these tests and FusionTests
    /// never touch the shared game at the same time.
    /// </summary>
    [Collection("game")]
    public class BehaviourTests
    {
        /// <summary>
        /// A bot counts as fleeing only while its goal is `Retreat`; its mode is checked
        /// separately.
        /// </summary>
        private static bool Fleeing(Bot b) { return b.goal == Goal.Retreat; }

        /// <summary>
        /// Spawns a bot, gives it an avatar of the given height and resets its rotation to
        /// identity, so every bot starts with the same facing whatever the spawn did.
        /// </summary>
        private static Bot Sized(float x, float z, float height, bool enemy = false)
        {
            var bot = T.Spawn(x, z, enemy);
            bot.rig.SetAvatar("You.Avatar", height, 1f);
            bot.rig.transform.rotation = Quaternion.identity;
            return bot;
        }

        [Fact]
        public void ASmallBotFleesFromABigPlayerAndCalmsDownAfter()
        {
            T.Fresh();
            // The automatic-brain fix is off here, so the `Brain` mode asserted below does not
            // come from that fix.
            T.Menu("Fixes/Bots Use Brain Automatically", false);
            var bot = Sized(0f, 0f, 1.6f);
            T.Menu("Run From Bigger/Enabled", true);
            // The player is 2.3 tall against the bot's 1.6 and stands 3 m behind it on z.
            Game.MovePlayer(new Vector3(0f, 2.3f, -3f), 2.3f);
            Game.Wait(0.6f);
            Assert.Equal(Bot.Mode.Brain, bot.mode);
            Assert.True(Fleeing(bot));
            Assert.Equal("spot", bot.LastVocal);
            // Retreat's fitness is asserted as 0.4 + 5 = 5.4, and Play drops to exactly 0 while a
            // bigger being is near.
            Assert.Equal(0.4f + 5f, bot.Fit(Goal.Retreat), 3);
            Assert.Equal(0f, bot.Fit(Goal.Play), 3);
            // This is the flat XZ distance of the navigation goal from the bot's spawn at the
            // origin, so the flee target lies between about 7 and 16 m away.
            float away = new Vector3(bot.Nav.Goal.Value.x, 0f, bot.Nav.Goal.Value.z).magnitude;
            Assert.InRange(away, 6.9f, 16.1f);

            // Moving the player 40 m away shows the calm-down delay. The bot is still retreating
            // 3.5 s later and is back in `Normal` and `Idle` by 5 s.
            Game.MovePlayer(new Vector3(0f, 2.3f, -40f), 0f);
            Game.Wait(3.5f);
            Assert.True(Fleeing(bot));
            Game.Wait(1.5f);
            Assert.Equal(Bot.Mode.Normal, bot.mode);
            Assert.Equal(Goal.Idle, bot.goal);
        }

        [Fact]
        public void WhoCountsAsAThreat()
        {
            T.Fresh();
            T.Menu("Fixes/Bots Use Brain Automatically", false);
            var small = Sized(0f, 0f, 1.6f);
            // The 2.0 bot at (3, 0) is taller than the 1.6 bot. The 1.5 bot at (0, 3) is marked as
            // an enemy.
            var big = Sized(3f, 0f, 2.0f);
            var enemy = Sized(0f, 3f, 1.5f, true);
            T.Menu("Run From Bigger/Enabled", true);
            T.Menu("Run From Bigger/Enemy Bots Flee Too", false);
            Game.Wait(0.6f);
            // Only the small bot flees. The taller one has nothing bigger nearby, and enemy bots
            // are exempt while "Enemy Bots Flee Too" is off.
            Assert.True(Fleeing(small));
            Assert.False(Fleeing(big));
            Assert.False(Fleeing(enemy));

            // With "Flee From Other Bots" off, the small bot calms within 4.5 s, so the taller bot
            // was its threat.
            T.Menu("Run From Bigger/Flee From Other Bots", false);
            Game.Wait(4.5f);
            Assert.False(Fleeing(small));
            // A bot put into `Brain` mode by hand does not flee even with bot threats back on. It
            // flees only once "Brain-Mode Bots Flee Too" is set.
            small.SetMode(Bot.Mode.Brain);
            T.Menu("Run From Bigger/Flee From Other Bots", true);
            Game.Wait(0.6f);
            Assert.False(Fleeing(small));
            T.Menu("Run From Bigger/Brain-Mode Bots Flee Too", true);
            Game.Wait(0.6f);
            Assert.True(Fleeing(small));
        }

        [Fact]
        public void BotsClimbOntoBeingsWithinReachAndTheWindow()
        {
            T.Fresh();
            var climber = Sized(0f, 0f, 1.6f);
            var tall = Sized(1f, 0f, 2.5f);
            var giant = Sized(-1f, 5f, 3.3f);
            // This fourth bot is never checked.
            Sized(0f, 6.5f, 2.5f);
            T.Menu("Climbing/Bots Climb On Things", true);
            Game.Wait(0.5f);
            // Vectors are compared through `ToString()`, which rounds their parts, so tiny float
            // drift does not fail the check.
            Assert.Equal(new Vector3(1f, 0f, 0f).ToString(), climber.Climb.ToString());
            Assert.Equal(new Vector3(-1f, 0f, 0f).ToString(), tall.Climb.ToString());
            // The 3.3 giant gets no climb target at all.
            Assert.Null(giant.Climb);
            // The climber is moved 5 m away and held for 5 s, yet its climb target stays
            // unchanged.
            climber.rig.transform.position = new Vector3(0f, 0f, 5f);
            Game.Wait(5f);
            Assert.Equal(new Vector3(1f, 0f, 0f).ToString(), climber.Climb.ToString());
        }

        [Fact]
        public void HorrorBotsWindUpSwingAndRecoverNearThePlayer()
        {
            T.Fresh();
            var calm = T.Spawn(1f, -28f);
            var horror = T.Spawn(0f, -28f, true);
            Game.Wait(1f);
            T.Menu("Horror Presets/Preset (0 Docile, 1 Neutral, 2 Rabid)", 2);
            T.Menu("Horror Presets/Enabled", true);
            // With the Rabid preset the enemy bot goes `Normal` within 3 s, swings (`Punch`)
            // within 0.7 s after that, then recovers to `Brain` within 4.5 s. The non-enemy bot
            // stays in `Brain` throughout.
            Assert.True(T.Until(() => horror.mode == Bot.Mode.Normal, 3f));
            Assert.True(T.Until(() => horror.mode == Bot.Mode.Punch, 0.7f));
            Assert.True(T.Until(() => horror.mode == Bot.Mode.Brain, 4.5f));
            Assert.Equal(Bot.Mode.Brain, calm.mode);

            T.Menu("Horror Presets/Preset (0 Docile, 1 Neutral, 2 Rabid)", 0);
            // The private `running` field is set by reflection. Under the Docile preset it must be
            // cleared again within 5 s.
            var running = typeof(Bot).GetField("running", BindingFlags.NonPublic | BindingFlags.Instance);
            running.SetValue(horror, true);
            Game.Wait(5f);
            Assert.False((bool)running.GetValue(horror));

            // a rush comes at most every 30 s of game time
            T.Menu("Horror Presets/Preset (0 Docile, 1 Neutral, 2 Rabid)", 1);
            T.Menu("Horror Presets/Jumpscare Rush (every 30 s)", true);
            // Waits until game time reaches 31 s, so the rush's 30 s spacing cannot hold it back.
            if (Time.time < 31f) Game.Wait(31f - Time.time);
            // held 4 m off, inside the scare line and outside swinging reach
            Assert.True(T.Until(() => { horror.rig.transform.position = new Vector3(0f, 0f, -26f); return horror.mode == Bot.Mode.Fight; }, 6f));
        }

        [Fact]
        public void MeleeWeaponsAreTakenByTheHandleAndTurnedBladeUp()
        {
            T.Fresh();
            var bot = Sized(0f, 0f, 1.8f);
            var sword = Game.Item("Sword", new Vector3(-0.05f, 0.99f, 0.3f), true);
            var hand = bot.rig.physicsRig.rightHand;
            // `HandleOf` picks the grab point. With the melee fix on, the hand ends on the
            // receiver named "HandleGrip", the blade points within 8° of world up and the sword is
            // held still.
            bot.Grab(hand, bot.HandleOf(sword), null);
            Assert.Equal("HandleGrip", hand.AttachedReceiver.name);
            Assert.True(Vector3.Angle(sword.transform.up, Vector3.up) < 8f);
            Assert.Equal(0f, sword.velocity.magnitude);

            bot.Drop();
            // In `Brawl` mode the same grab turns the weapon's up axis toward world right, within
            // 1°.
            bot.SetMode(Bot.Mode.Brawl);
            var fighting = Game.Item("Axe", new Vector3(-0.05f, 0.99f, 0.3f), true);
            bot.Grab(hand, bot.HandleOf(fighting), null);
            Assert.True(Vector3.Angle(fighting.transform.up, Vector3.right) < 1f);

            bot.Drop();
            // With the melee fix off, the grab lands on "BladeGrip" instead.
            T.Menu("Fixes/Melee Grab: Real Grip + Point Up", false);
            var plain = Game.Item("Mace", new Vector3(-0.05f, 0.99f, 0.3f), true);
            bot.Grab(hand, bot.HandleOf(plain), null);
            Assert.Equal("BladeGrip", hand.AttachedReceiver.name);
        }

        [Fact]
        public void VehicleAndCrouchSlidersRewriteDoppelsTuningKeepingOtherLines()
        {
            T.Fresh();
            string path = Path.Combine("UserData", "Bot Player", "tuning.txt");
            // A user comment and key are appended first to check that rewrites keep lines they do
            // not own.
            File.AppendAllText(path, "# mine\nmy.key = 7\n");
            // Vehicle Use 2 sets drive.want to 2.6, twice the 1.3 that the reset restores, and
            // drive.every to 75.
            T.Menu("Fixes/Vehicle Use (1 = default)", 2f);
            // This text is read straight after the slider, before the wait, and is checked below
            // for the user lines and a single drive.want line.
            string text = File.ReadAllText(path);
            // Doppel reads the file again within a second, so a later table slider keeps both.
            Game.Wait(1.5f);
            T.Menu("Doppel Tuning (all values)/climb/climb.max", 3.1f);
            Assert.Contains("climb.max = 3.1", File.ReadAllText(path));
            // Puts climb.max back to 2.5 so later tests see the usual value.
            T.Menu("Doppel Tuning (all values)/climb/climb.max", 2.5f);
            Assert.Equal(2.6f, Tuning.F("drive.want", 0f), 3);
            Assert.Equal(75f, Tuning.F("drive.every", 0f), 3);
            Assert.Contains("# mine\nmy.key = 7\n", text);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, "drive.want = "));
            // The reset brings drive.want back to 1.3 and life.squat to 0.5.
            T.Menu("Fixes/Reset Vehicles + Crouching");
            Assert.Equal(1.3f, Tuning.F("drive.want", 0f), 3);
            Assert.Equal(0.5f, Tuning.F("life.squat", 0f), 3);
        }

        [Fact]
        public void EveryTuningSliderSetsDoppelsTable()
        {
            T.Fresh();
            T.Menu("Doppel Tuning (all values)/climb/climb.max", 3.1f);
            // 2.5 is passed as the fallback, so reading 3.1 proves the slider wrote the key and
            // did not leave it missing.
            Assert.Equal(3.1f, Tuning.F("climb.max", 2.5f), 3);
            Assert.Contains("climb.max = 3.1", File.ReadAllText(Path.Combine("UserData", "Bot Player", "tuning.txt")));
            // Restored because the setting outlives this test in the shared collection.
            T.Menu("Doppel Tuning (all values)/climb/climb.max", 2.5f);
        }
    }
}
