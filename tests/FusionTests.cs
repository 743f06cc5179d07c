/*
 * Fusion tests for bots hosted as Fusion players, checked from the messages that fake remote
 * players receive. `HostWithBot` hosts a lobby, lets Ann join and spawns a bot, keeping Ann in the
 * static `_ann` field. `Last` and `Count` then read her inbox. A few tests reach private
 * `NativeBots` members through reflection or `T.Call`. `PacketRules` and the pelvis test call
 * `NativeBots` members directly without hosting.
 */
using System;
using System.Linq;
using System.Reflection;
using DoppelExtras;
using Host;
using Il2CppSLZ.Marrow.Combat;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Preferences;
using ThirdEyeBonelabMod.Bots;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class FusionTests
    {
        /// <summary>
        /// Set by `HostWithBot` or by a test itself. `Last` and `Count` read it, so each test that
        /// uses them must join Ann first.
        /// </summary>
        private static RemotePlayer _ann;

        // Hosting with one remote player, Ann, 3 m from the bots' spot.
        private static Bot HostWithBot()
        {
            T.Fresh();
            // The join greeting is turned off here so it adds no voice or messages to what the
            // tests count.
            Extras.JoinGreet.Value = false;
            Lobby.Host();
            _ann = Lobby.Join("Ann", new Vector3(0f, 0f, 3f));
            var bot = T.Spawn(0f, 0f);
            Game.Wait(0.3f);
            return bot;
        }

        /// <summary>
        /// Each inbox entry pairs a count with the latest text for a tag. `Last` gives the text, or
        /// null if the tag never arrived.
        /// </summary>
        private static string Last(string tag) { return _ann.Inbox.TryGetValue(tag, out var e) ? e.Value : null; }
        /// <summary>
        /// Gives how many messages of a tag arrived, or 0 if none did.
        /// </summary>
        private static int Count(string tag) { return _ann.Inbox.TryGetValue(tag, out var e) ? e.Key : 0; }

        [Fact]
        public void HostedBotsBecomeFusionPlayers()
        {
            int updates = LobbyInfoManager.Updates;
            var bot = HostWithBot();
            var id = Lobby.Named(bot.Name);
            // Bot platform IDs are checked to have all four top bits set.
            Assert.Equal(0xFUL, id.PlatformID >> 60);
            Assert.NotEqual(_ann.ID.SmallID, id.SmallID);
            var meta = id.Metadata.Metadata.LocalDictionary;
            Assert.Equal(bot.Name, meta["Nickname"]);
            Assert.Equal(bot.personality.Describe(), meta["Description"]);
            Assert.Equal("GUEST", meta["PermissionLevel"]);
            Assert.Equal(LabFusion.Scene.FusionSceneManager.Barcode, meta["LevelBarcode"]);
            Assert.True(NativeBots.IsBot(id));
            var player = NetworkPlayer.Players.Single(p => p.PlayerID == id);
            Assert.Same(bot.rig, player.RigRefs.RigManager);
            // The bot's network entity must be owned by the host and owner-locked.
            Assert.True(player.NetworkEntity.IsOwner && player.NetworkEntity.IsOwnerLocked);
            Assert.Contains("Username=" + bot.Name, Last("ConnectionResponse"));
            // The lobby info must have been updated at least once while the bot registered.
            Assert.True(LobbyInfoManager.Updates > updates);

            T.Menu("Names & Tags/Colored Names Also In Fusion Profile (host)", true);
            Game.Wait(0.3f);
            // The same dictionary read earlier now holds the colored nickname, and Ann is sent the
            // change.
            Assert.StartsWith("<color=", meta["Nickname"]);
            Assert.Contains(" Nickname = <color=", Last("PlayerMetadataResponse"));

            T.Menu("Names & Tags/Show Bots To All Fusion Players (host)", false);
            Game.Wait(0.3f);
            // Hiding bots unregisters the bot, and Ann gets a leave notice naming its platform ID
            // as 16 hex digits.
            Assert.Null(Lobby.Named(bot.Name));
            Assert.Contains("player " + id.PlatformID.ToString("X16") + " left", Last("Disconnect"));
        }

        [Fact]
        public void ABotSaysSomethingWhenItJoinsAndItsVoiceReachesThePlayers()
        {
            T.Fresh();
            // Pitch variation is turned off here, before the bot speaks.
            Extras.PitchVary.Value = false;
            Lobby.Host();
            _ann = Lobby.Join("Ann", new Vector3(0f, 0f, 3f));
            var bot = T.Spawn(0f, 0f);
            Assert.True(T.Until(() => T.Playing(bot) == "hello", 2.5f));
            var jaw = NetworkPlayer.Players.Single(p => p.PlayerID == Lobby.Named(bot.Name)).JawFlapper;
            Game.Wait(0.1f);
            // The jaw moves while the greeting plays and is back to 0 once it ends. By then Ann
            // has received 48000 voice samples.
            Assert.True(jaw.Amplitude > 0f);
            Game.Wait(1.5f);
            Assert.Equal(48000, _ann.VoiceSamples);
            Assert.Equal(0f, jaw.Amplitude);

            _ann.VoiceSamples = 0;
            T.Menu("Voice Chat/Make Every Bot Talk Now");
            Game.Wait(0.3f);
            T.Menu("Voice Chat/Send Bot Voice To Fusion Players (host)", false);
            // The test waits 0.3 s, then turns sending off. Ann must have between 1 and 16000
            // samples (48000 / 3), and the count must not grow during the next second.
            int sent = _ann.VoiceSamples;
            Game.Wait(1f);
            Assert.InRange(sent, 1, 48000 / 3);
            Assert.Equal(sent, _ann.VoiceSamples);
        }

        [Fact]
        public void BotPlayersFollowTheirBotsPoseAvatarRagdollAndGrips()
        {
            var bot = HostWithBot();
            _ann.Inbox.Clear();
            Game.Wait(1f);
            // Pose updates reach Ann at a rate of 15 to 21 per second.
            Assert.InRange(Count("PlayerPoseUpdate"), 15, 21);
            Assert.EndsWith("health 100/100", Last("PlayerPoseUpdate"));

            // Height 1.8 with scale 1.5 is reported as height 2.70, their product.
            bot.rig.SetAvatar("You.Avatar", 1.8f, 1.5f);
            Game.Wait(0.1f);
            Assert.EndsWith("You.Avatar height 2.70", Last("PlayerRepAvatar"));
            bot.Down = true;
            Game.Wait(0.1f);
            Assert.EndsWith("RAGDOLL on", Last("PhysicsRigState"));
            bot.Down = false;
            Game.Wait(0.1f);
            Assert.EndsWith("RAGDOLL off", Last("PhysicsRigState"));

            var box = Game.Item("Box", new Vector3(0f, 1f, 0f), false);
            bot.Grab(bot.rig.physicsRig.rightHand, bot.HandleOf(box), null);
            Game.Wait(0.1f);
            // A grab is reported as an entity grip on the right hand, and the release follows on
            // `Drop`.
            Assert.Matches("grab RIGHT ENTITY entity \\d+ grip 0$", Last("PlayerRepGrab"));
            bot.Drop();
            Game.Wait(0.1f);
            Assert.EndsWith("release RIGHT", Last("PlayerRepRelease"));
            _ann.Inbox.Clear();
            Game.Wait(3.1f);
            // With nothing held, exactly two release messages arrive over the next 3.1 s.
            Assert.Equal(2, Count("PlayerRepRelease"));
        }

        [Fact]
        public void MessagesToABotAreHandledForIt()
        {
            var bot = HostWithBot();
            var id = Lobby.Named(bot.Name);
            // A 30 blunt hit to the chest from Ann takes the bot from 100 to 70 health and records
            // part 1 with Ann's small ID.
            Lobby.Hit(_ann, id, 30f, AttackType.Blunt, BodyPart.CHEST);
            Assert.Equal(70f, bot.Health);
            Assert.Equal("30 to part 1 from " + _ann.ID.SmallID, bot.LastHit);
            Lobby.Hit(_ann, id, 10f, AttackType.Piercing, BodyPart.HEAD);
            Assert.EndsWith("(pierce) from " + _ann.ID.SmallID, bot.LastHit);

            // A teleport relayed from Ann is ignored, while the same message from small ID 0 moves
            // the bot.
            Lobby.Relay(_ann.ID.SmallID, id, NativeMessageTag.PlayerRepTeleport, new PlayerRepTeleportData { Position = new Vector3(9f, 0f, 9f) });
            Assert.Equal(0f, bot.rig.transform.position.x);
            Lobby.Relay(0, id, NativeMessageTag.PlayerRepTeleport, new PlayerRepTeleportData { Position = new Vector3(9f, 0f, 9f) });
            Assert.Equal(9f, bot.rig.transform.position.x);

            int handled = NativeMessageHandler.Handlers[NativeMessageTag.EntityDataRequest].Handled;
            _ann.Inbox.Clear();
            // An entity-data request is handled once, and a frame later Ann gets two release
            // messages.
            Lobby.Relay(_ann.ID.SmallID, id, NativeMessageTag.EntityDataRequest, new PlayerRepTeleportData());
            Assert.Equal(handled + 1, NativeMessageHandler.Handlers[NativeMessageTag.EntityDataRequest].Handled);
            Game.Frame();
            Assert.Equal(2, Count("PlayerRepRelease"));

            string log = T.Capture(() =>
            {
                // An unknown tag sent twice is logged only once.
                Lobby.Relay(_ann.ID.SmallID, id, 200, new PlayerRepTeleportData());
                Lobby.Relay(_ann.ID.SmallID, id, 200, new PlayerRepTeleportData());
            });
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "Unsupported bot message: 200"));
        }

        [Fact]
        public void DoppelsOwnPacketsAreCutDownWhileBotsArePlayers()
        {
            HostWithBot();
            _ann.Inbox.Clear();
            Game.Wait(1.1f);
            // While bots are players, Doppel's type 1 packet reads "[1, 0]" and no type 2 packet
            // is sent within 1.1 s. Hiding the bots brings back "[1, 1]" and type 2.
            Assert.Equal("[1, 0] reliable", Last("Doppel type 1"));
            Assert.Null(Last("Doppel type 2"));
            T.Menu("Names & Tags/Show Bots To All Fusion Players (host)", false);
            _ann.Inbox.Clear();
            Game.Wait(1.1f);
            Assert.Equal("[1, 1] reliable", Last("Doppel type 1"));
            Assert.StartsWith("[2, 1, ", Last("Doppel type 2"));
        }

        [Fact]
        public void APlayerLeavingQuietensRegistrationAndALoadedPlayerGetsTheState()
        {
            var bot = HostWithBot();
            // The bot is down before Cid joins, so Cid must receive the ragdoll state and a
            // release straight away.
            bot.Down = true;
            Game.Wait(0.1f);
            var cid = Lobby.Join("Cid", new Vector3(5f, 0f, 5f));
            Assert.EndsWith("RAGDOLL on", cid.Inbox["PhysicsRigState"].Value);
            Assert.True(T.Until(() => cid.Inbox.ContainsKey("PlayerRepRelease"), 0.1f));
            // The server told Cid of the host, Ann and the bot, the bot last.
            Assert.Equal(3, cid.Inbox["ConnectionResponse"].Key);
            Assert.Contains("Username=" + bot.Name + ",", cid.Inbox["ConnectionResponse"].Value);
            // The bot's connection entry ends with the bot marker and its current avatar.
            Assert.EndsWith("DoppelFusion.Bot=1 avatar " + BotRig.AvatarOf(bot.rig), cid.Inbox["ConnectionResponse"].Value);

            // A bot spawned right after a player leaves is still unregistered 2 s later and
            // registered by 3.5 s.
            Lobby.Leave(cid);
            var late = T.Spawn(5f, 0f);
            Game.Wait(2f);
            Assert.Null(Lobby.Named(late.Name));
            Game.Wait(1.5f);
            Assert.NotNull(Lobby.Named(late.Name));

            // Passing the bot's own ID to `OnPlayerLeft` leaves `Quiet` false, while a null ID
            // sets it.
            T.Call(typeof(NativeBots), "OnPlayerLeft", Lobby.Named(bot.Name));
            Assert.False((bool)typeof(NativeBots).GetProperty("Quiet", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
            T.Call(typeof(NativeBots), "OnPlayerLeft", new object[] { null });
            Assert.True((bool)typeof(NativeBots).GetProperty("Quiet", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
            Game.Wait(4f);
        }

        [Fact]
        public void BotsAnswerAndWaveAtPlayersAndTagsFollowFusion()
        {
            var bot = HostWithBot();
            T.Menu("Situational Voice/Bots Talk Back To Players (Fusion too)", true);
            // The bot waves once within 1 s of talk-back being enabled.
            Assert.True(T.Until(() => bot.Waves == 1, 1f));
            Game.Wait(4f);
            // After the 4 s wait, 1.5 s of talk from Ann gets a "chat" reply within 4 s.
            Lobby.Talk(_ann, 1.5f);
            Assert.True(T.Until(() => T.Playing(bot) == "chat", 4f));

            CommonPreferences.NameTags = false;
            Game.Frame();
            Assert.False(RigHeadUI.Spawned.Single(u => u.Rig == bot.rig).Visible);
            // The name-tag setting is global, so it is set back for later tests.
            CommonPreferences.NameTags = true;
        }

        [Fact]
        public void AClientNeedsOperatorToSpawnAndRegistersNoBots()
        {
            T.Fresh();
            Lobby.Client("GUEST");
            // A GUEST client's spawn is refused and no bot appears. An OPERATOR client gets one
            // bot plus a note that only a host registers it, and no player ID is a bot.
            Assert.Contains("Spawning in a Fusion lobby needs the Operator or Owner role.", T.Capture(() => T.Menu("Map Spawning/Spawn 1 In Front Of Me")));
            Game.Wait(1.1f);
            Assert.Empty(BotManager.All);
            Lobby.Client("OPERATOR");
            Assert.Contains("Only a host can make them real Fusion players.", T.Capture(() => T.Menu("Map Spawning/Spawn 1 In Front Of Me")));
            Game.Wait(1.1f);
            Assert.Single(BotManager.All);
            Assert.DoesNotContain(PlayerIDManager.PlayerIDs, NativeBots.IsBot);
        }

        [Fact]
        public void PacketRules()
        {
            // Legacy packets are suppressed only with all three flags true and a first byte of 2.
            // First byte 3, a false second flag or an empty payload all keep them.
            Assert.True(NativeBots.SuppressLegacy(true, true, true, new byte[] { 2, 9 }));
            Assert.False(NativeBots.SuppressLegacy(true, true, true, new byte[] { 3 }));
            Assert.False(NativeBots.SuppressLegacy(true, false, true, new byte[] { 1 }));
            Assert.False(NativeBots.SuppressLegacy(true, true, true, new byte[0]));
            // `IsRecipient` is true only when both arguments are false.
            Assert.True(NativeBots.IsRecipient(false, false));
            Assert.False(NativeBots.IsRecipient(true, false) || NativeBots.IsRecipient(false, true));
            int draws = 0;
            // The callback returns true for draws 1 and 2 and false for draw 3, so drawing stops
            // after three tries. The result still has all four top bits set.
            ulong id = NativeBots.NewPlatformID(_ => ++draws < 3);
            Assert.Equal(3, draws);
            Assert.Equal(0xFUL, id >> 60);
        }

        [Fact]
        public void PelvisVelocityIsSmoothedCappedAndResetOnGaps()
        {
            var entry = new NativeBots.Entry();
            var pose = new RigPose();
            Action<float, float> at = (x, time) => { pose.PelvisPose.Position = new Vector3(x, 0f, 0f); T.Call(typeof(NativeBots), "SmoothVelocity", entry, pose, time); };
            // The first sample has no earlier sample, so velocity starts at 0.
            at(0f, 1f);
            Assert.Equal(0f, pose.PelvisPose.Velocity.x);
            // 0.1 m in 0.02 s is 5 m/s. Blended as 0.3 × 0 + 0.7 × 5 this gives 3.5.
            at(0.1f, 1.02f);
            Assert.Equal(3.5f, pose.PelvisPose.Velocity.x, 3);
            // 9.9 m in 0.02 s is 495 m/s, capped to 25, so the result is 3.5 × 0.3 + 25 × 0.7 =
            // 18.55.
            at(10f, 1.04f);
            Assert.Equal(3.5f * 0.3f + 25f * 0.7f, pose.PelvisPose.Velocity.x, 3);
            // A 0.56 s gap since the last sample resets velocity to 0.
            at(11f, 1.6f);
            Assert.Equal(0f, pose.PelvisPose.Velocity.x);
        }

        [Fact]
        public void VoiceIsResampledToTheOutputRateAtItsPitch()
        {
            var bot = HostWithBot();
            // The clip holds 24000 stereo frames at 24000 Hz, one second of audio in 48000 floats.
            // Ann must receive 24000 samples within a second of `StartVoice`.
            var clip = AudioClip.Create("tone", 24000, 2, 24000, false);
            clip.SetData(Enumerable.Repeat(0.5f, 48000).ToArray(), 0);
            _ann.VoiceSamples = 0;
            NativeBots.StartVoice(bot, clip, 0f, 2f);
            Game.Wait(1f);
            Assert.Equal(24000, _ann.VoiceSamples);
        }
    }
}
