/*
 * Covers the mod's WAV loader and the bots' voices. Loader checks hand raw bytes from Wav.Make to
 * the private LoadWav through a probe file. The behaviour tests use the fixture's clips, one per
 * category, and identify who speaks by clip name through T.Playing. They set voice options through
 * the menu, or set SitOn directly, and they wait on sound or waves with T.Until. Chance is usually
 * set to 100 percent so outcomes are certain.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DoppelExtras;
using Host;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ThirdEyeBonelabMod.Bots;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class VoiceTests
    {
        /// <summary>
        /// Every call overwrites the same probe.wav in the fixture folder; LoadWav returns null for
        /// a file it rejects.
        /// </summary>
        private static AudioClip Load(byte[] bytes)
        {
            string path = Path.Combine(GameFixture.Folder, "probe.wav");
            File.WriteAllBytes(path, bytes);
            return (AudioClip)T.Call(typeof(Extras), "LoadWav", path);
        }

        [Fact]
        public void WavFilesAreReadAsMonoClipsAndOthersSkipped()
        {
            // A padded, extensible stereo file at 16000 Hz for 0.5 s gives 8000 mono samples at
            // the same rate.
            var stereo = Load(Wav.Make(16000, 2, 0.5f, extensible: true, pad: true));
            Assert.Equal(8000, stereo.samples);
            Assert.Equal(1, stereo.channels);
            Assert.Equal(16000, stereo.frequency);
            Assert.Equal(0.5f, stereo.length, 3);
            var data = new Il2CppStructArray<float>(8000);
            stereo.GetData(data, 0);
            // the two channels (the second twice the first) are averaged
            Assert.Equal(1.5f * (short)(8000 * System.Math.Sin(2 * System.Math.PI * 440 * 10 / 16000)) / 32768f, data[10], 4);
            var whole = Wav.Make(8000, 1, 1f);
            // The 44-byte header (RIFF 12, fmt 24, data header 8) plus 6000 data bytes is 3000
            // 16-bit samples; a data chunk cut short is read as far as it goes.
            Assert.Equal(3000, Load(whole.Take(44 + 6000).ToArray()).samples);
            // An 8-bit file and 100 bytes with no RIFF header are both rejected.
            Assert.Null(Load(Wav.Make(8000, 1, 0.1f, bits: 8)));
            Assert.Null(Load(new byte[100]));

            Wav.Write(Path.Combine("UserData", "DoppelExtras", "Voices", "loose.wav"), 8000, 1, 0.2f);
            File.WriteAllText(Path.Combine("UserData", "DoppelExtras", "Voices", "idle", "text.wav"), "not a wave file at all, just some words in it");
            // Six fixture clips plus loose.wav in the folder root give seven; the text file named
            // .wav is not counted. The two files are removed and the folder reloaded so later
            // tests see six again.
            Assert.Contains("7 voice clip(s)", T.Capture(() => T.Menu("Voice Chat/Reload Voices Folder")));
            File.Delete(Path.Combine("UserData", "DoppelExtras", "Voices", "loose.wav"));
            File.Delete(Path.Combine("UserData", "DoppelExtras", "Voices", "idle", "text.wav"));
            T.Menu("Voice Chat/Reload Voices Folder");
        }

        [Fact]
        public void BotsChatterWithWavsOrTheirAvatarVocals()
        {
            T.Fresh();
            T.Menu("Voice Chat/Min Seconds Between Rolls", 1f);
            T.Menu("Voice Chat/Max Seconds Between Rolls", 1f);
            var bot = T.Spawn(0f, 0f);
            // The chance is raised only after spawning, and rolls every second then make the idle
            // clip play within two seconds.
            T.Menu("Voice Chat/Chance Per Roll (%)", 100f);
            Assert.True(T.Until(() => T.Playing(bot) == "hello", 2f));
            var source = bot.Head.GetComponentsInChildren<AudioSource>().Single(s => s.isPlaying && s.clip.name == "hello");
            Assert.Same(bot.Head, source.transform.parent);
            // The clip plays from a source parented to the bot's head, at a pitch between 0.943
            // and 1.06.
            Assert.InRange(source.pitch, 0.943f, 1.06f);

            T.Menu("Voice Chat/Use Custom WAVs", false);
            // Chance zero and a 1.2 s wait stop any roll from playing, so the vocal that follows
            // comes only from the button, and with custom WAVs off it is the avatar's own, played
            // on the mouth source.
            T.Menu("Voice Chat/Chance Per Roll (%)", 0f);
            Game.Wait(1.2f);
            T.Menu("Voice Chat/Make Every Bot Talk Now");
            Assert.Equal("clear", bot.LastVocal);
            Assert.Equal("clear", bot.rig.physicsRig.headSfx.mouthSrc.clip.name);
        }

        [Fact]
        public void AFallingBotCriesOutAndAFriendLaughs()
        {
            T.Fresh();
            var faller = T.Spawn(0f, 0f);
            var friend = T.Spawn(3f, 0f);
            // SitOn is set on the preference entry directly, not through the menu.
            Extras.SitOn.Value = true;
            T.Menu("Situational Voice/Reaction Chance (%)", 100f);
            // the detector samples at 4 Hz, so the drops start at a known phase of it
            Game.Wait(0.5f);
            T.AlignThink();
            // A 10.2 m drop makes the faller cry the fall clip, and the nearby friend laughs after
            // it.
            faller.rig.transform.position = new Vector3(0f, 10.2f, 0f);
            Assert.True(T.Until(() => T.Playing(faller) == "ouch", 2.5f));
            Assert.True(T.Until(() => T.Playing(friend) == "haha", 1.5f));

            Game.Wait(5f);
            T.AlignThink();
            // Raising the player 12 m also counts as a fall, and either bot may laugh at it.
            Game.MovePlayer(new Vector3(0f, 12f, -2f), 0f);
            Assert.True(T.Until(() => T.Playing(faller) == "haha" || T.Playing(friend) == "haha", 3.5f));
        }

        [Fact]
        public void ADeathIsCriedWhereItFellAndTheNearestFighterOfTheOtherSideClaimsIt()
        {
            T.Fresh();
            var victim = T.Spawn(0f, 0f);
            var fighter = T.Spawn(5f, 0f, true);
            var idler = T.Spawn(2f, 0f, true);
            Extras.SitOn.Value = true;
            T.Menu("Situational Voice/Reaction Chance (%)", 100f);
            Game.Wait(0.5f);
            fighter.SetMode(Bot.Mode.Fight);
            idler.SetMode(Bot.Mode.Normal);
            Game.Wait(0.5f);
            // The idler is nearer (2 m) but in Normal mode, so only the fighting enemy at 5 m
            // claims the kill.
            victim.Kill();
            Game.Wait(0.3f);
            // The death cry plays from a separate source left at the victim's head height, 1.8 m
            // above its feet.
            var cry = Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "DoppelExtras_VoiceAt");
            Assert.Equal("argh", cry.clip.name);
            Assert.True(Vector3.Distance(cry.transform.position, new Vector3(0f, 1.8f, 0f)) < 0.01f);
            Assert.True(T.Until(() => T.Playing(fighter) == "gotcha", 1f));
            Assert.NotEqual("gotcha", T.Playing(idler));
        }

        // Two calm bots the given distance apart, with conversations then turned on.
        private static (Bot, Bot) Pair(float apart)
        {
            // Conversation chance is set to 100 percent before conversations are turned on.
            T.Fresh();
            var a = T.Spawn(0f, 0f);
            var b = T.Spawn(apart, 0f);
            T.Menu("Situational Voice/Conversation Chance (%)", 100f);
            T.Menu("Situational Voice/Bots Have Conversations", true);
            return (a, b);
        }

        [Fact]
        public void TwoCalmBotsTakeTurnsAndWaveWhenDone()
        {
            var (a, b) = Pair(2f);
            var said = new HashSet<Bot>();
            // Until's result is not checked here; the assertions after it report which condition
            // never held within 30 s.
            T.Until(() =>
            {
                foreach (var bot in new[] { a, b }) if (T.Playing(bot) == "chat") said.Add(bot);
                return a.Waves > 0 && said.Count == 2 && !T.Playing(a).Any() && !T.Playing(b).Any();
            }, 30f);
            Assert.Equal(2, said.Count);
            Assert.Equal(1, a.Waves);
        }

        [Fact]
        public void AFarBotWalksUpBeforeTalking()
        {
            var (a, b) = Pair(8f);
            Game.Wait(0.3f);
            // Eight metres apart, a first sets its nav goal to b's feet and has not waved yet.
            Assert.True(Vector3.Distance(a.Nav.Goal.Value, new Vector3(8f, 0f, 0f)) < 0.01f);
            Assert.Equal(0, a.Waves);
            Assert.True(T.Until(() => a.Waves == 1, 4f));
            // a waves once it is 4.4 to 5.1 m from b, that is at x between 2.9 and 3.6, then b
            // waves back and a starts talking.
            Assert.InRange(a.rig.transform.position.x, 2.9f, 3.6f);
            Assert.True(T.Until(() => b.Waves == 1, 1.5f));
            Assert.True(T.Until(() => T.Playing(a) == "chat", 2f));
        }
    }
}
