// One game per test process (Harmony patches are process-wide): the mod is loaded once in a
// temporary working folder, and each test starts from a fresh level with the saved settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using DoppelExtras;
using Host;
using LabFusion.Network;
using ThirdEyeBonelabMod.Bots;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Every test class in this collection shares one GameFixture, and tests never run in parallel.
    /// </summary>
    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    public class GameFixture : IDisposable
    {
        public static string Folder;
        public static readonly List<string> StartLog = new List<string>();
        internal static readonly Dictionary<FieldInfo, object> Defaults = new Dictionary<FieldInfo, object>();

        public GameFixture()
        {
            // The static guard keeps the game loaded once per process, even if the fixture is
            // built again.
            if (Folder != null) return;
            Folder = Path.Combine(Path.GetTempPath(), "doppelextras-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // Relative UserData paths in the mod and in the tests resolve inside this temporary
            // folder.
            Directory.SetCurrentDirectory(Folder);
            string v = Path.Combine("UserData", "DoppelExtras", "Voices");
            // The voice files have to exist before Game.Load so the mod finds them at load.
            // hello.wav is 1 s of mono audio at 22050 Hz.
            Wav.Write(Path.Combine(v, "idle", "hello.wav"), 22050, 1, 1f);
            Wav.Write(Path.Combine(v, "fall", "ouch.wav"), 22050, 1, 0.6f);
            Wav.Write(Path.Combine(v, "death", "argh.wav"), 22050, 1, 0.8f);
            Wav.Write(Path.Combine(v, "kill", "gotcha.wav"), 22050, 1, 1f);
            Wav.Write(Path.Combine(v, "laugh", "haha.wav"), 22050, 2, 1f);
            Wav.Write(Path.Combine(v, "convo", "chat.wav"), 22050, 1, 1f);
            Game.Load(typeof(Extras).Assembly);
            StartLog.AddRange(MelonLoader.MelonLogger.Lines);
            // The values captured right after load are the defaults that Fresh restores before
            // each test.
            foreach (var f in Entries()) Defaults[f] = Value(f);
        }

        public void Dispose()
        {
            // The folder stops being the working directory before it is deleted.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Folder, true);
        }

        internal static IEnumerable<FieldInfo> Entries()
        {
            // Generic entry types have names like MelonPreferences_Entry`1, which is why a prefix
            // match is used.
            return typeof(Extras).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => f.FieldType.Name.StartsWith("MelonPreferences_Entry"));
        }

        internal static object Value(FieldInfo f) { return f.FieldType.GetProperty("Value").GetValue(f.GetValue(null)); }
    }

    public static class T
    {
        private static int _levels;

        // A fresh level, not in a lobby, the player 30 m back, every setting at its default, and
        // the chatty features off until a test turns them on.
        public static void Fresh()
        {
            // Leaving the lobby first means the restored settings never take effect inside a
            // lobby.
            Lobby.Offline();
            foreach (var kv in GameFixture.Defaults) kv.Key.FieldType.GetProperty("Value").SetValue(kv.Key.GetValue(null), kv.Value);
            Extras.VoiceChance.Value = 0f;
            Extras.SitOn.Value = Extras.ConvoOn.Value = Extras.PlayerTalk.Value = Extras.FleeOn.Value = Extras.ClimbOn.Value = false;
            // A counter gives every test its own level name.
            Game.Level("Level" + ++_levels);
            Game.MovePlayer(new Vector3(0f, 1.8f, -30f), 1.8f);
            Game.Wait(0.3f);
        }

        public static void Menu(string path, object value = null)
        {
            var e = Page.Root.Find("Doppel Extras/" + path);
            Assert.NotNull(e);
            // The invariant culture makes 3.1 reach the menu as "3.1" under any locale. Buttons
            // pass no value.
            e.Set(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }

        // A bot made through the menu in front of the player, then put where the test wants it.
        public static Bot Spawn(float x, float z, bool enemy = false)
        {
            var before = BotManager.All.ToList();
            Menu(enemy ? "Map Spawning/Spawn 1 Enemy In Front Of Me" : "Map Spawning/Spawn 1 In Front Of Me");
            Game.Wait(1.05f);
            // Exactly one new bot must have appeared, otherwise Single throws. It is then set on
            // the ground at the given spot.
            var bot = BotManager.All.Except(before).Single();
            bot.rig.transform.position = new Vector3(x, 0f, z);
            return bot;
        }

        // Waits for the mod's next 4 Hz think, so what follows starts at a known phase of it.
        public static void AlignThink()
        {
            var field = typeof(Extras).GetField("_nextThink", BindingFlags.Static | BindingFlags.NonPublic);
            object before = field.GetValue(null);
            // This waits at most 0.3 s for _nextThink to change value.
            Until(() => !field.GetValue(null).Equals(before), 0.3f);
        }

        public static string Capture(Action a)
        {
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            // Console output is restored even when the action throws.
            try { a(); } finally { Console.SetOut(old); }
            return sw.ToString();
        }

        public static object Call(Type type, string method, params object[] args)
        {
            // The lookup is by name only, so an overloaded method makes GetMethod throw.
            return type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);
        }

        public static string Playing(Bot b)
        {
            // This gives the comma-joined clip names playing on the bot's head, or an empty string
            // when none are playing.
            return string.Join(",", b.Head.GetComponentsInChildren<AudioSource>().Where(s => s.isPlaying && s.clip != null).Select(s => s.clip.name));
        }

        // Waits until the condition holds, at most the given seconds; true if it did.
        public static bool Until(Func<bool> condition, float seconds)
        {
            for (float t = 0f; t < seconds; t += Game.Step)
            {
                if (condition()) return true;
                Game.Frame();
            }
            // The condition is checked once more after the last frame, so one that comes true on
            // that frame still counts.
            return condition();
        }
    }

    public static class Wav
    {
        // A 16-bit sine tone; extensible writes WAVE_FORMAT_EXTENSIBLE, pad adds an odd chunk first.
        public static byte[] Make(int rate, int channels, float seconds, bool extensible = false, bool pad = false, short bits = 16)
        {
            // The frame count is truncated: 22050 × 0.6 = 13230 frames.
            int frames = (int)(rate * seconds);
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            for (int i = 0; i < frames; i++)
                for (int c = 0; c < channels; c++)
                {
                    // Channel c gets amplitude 8000 × (c + 1), so a stereo second channel peaks at
                    // 16000 and stays within a short.
                    short s = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / rate) * (c + 1));
                    // An 8-bit sample is unsigned around 128, so 16000 maps to 128 + 62.
                    if (bits == 16) w.Write(s); else w.Write((byte)(128 + s / 256));
                }
            var body = new MemoryStream();
            var b = new BinaryWriter(body);
            b.Write("WAVE".ToCharArray());
            // The LIST chunk declares 3 bytes and writes 4, because RIFF pads an odd-sized chunk
            // to an even length.
            if (pad) { b.Write("LIST".ToCharArray()); b.Write(3); b.Write(new byte[4]); }
            b.Write("fmt ".ToCharArray());
            // The extensible fmt is 40 bytes: the 16 base bytes plus a 2-byte size field plus the
            // 22 bytes after it.
            b.Write(extensible ? 40 : 16);
            b.Write((ushort)(extensible ? 0xFFFE : 1));
            // Byte rate is rate × channels × bits / 8; for example, 22050 Hz mono 16-bit gives
            // 44100.
            b.Write((short)channels); b.Write(rate); b.Write(rate * channels * bits / 8); b.Write((short)(channels * bits / 8)); b.Write(bits);
            if (extensible) { b.Write((short)22); b.Write(bits); b.Write(0); b.Write(new byte[16]); }
            b.Write("data".ToCharArray());
            b.Write((int)data.Length);
            b.Write(data.ToArray());
            var file = new MemoryStream();
            var f = new BinaryWriter(file);
            // The RIFF size counts everything after the size field itself: "WAVE" plus all the
            // chunks.
            f.Write("RIFF".ToCharArray()); f.Write((int)body.Length); f.Write(body.ToArray());
            return file.ToArray();
        }

        public static void Write(string path, int rate, int channels, float seconds)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Make(rate, channels, seconds));
        }
    }
}
