// Stand-in for Doppel, the bot mod this mod extends, which cannot be had here. Its bots are plain:
// a bot stands on a rig, falls to the floor, walks toward its navigator's goal, picks its goal each
// think by the highest Fit score for its mode, grabs, waves, plays its avatar's vocals as blank
// placeholder clips, takes network hits, and its body is removed a while after it dies. Its tuning
// table is read from and written to tuning.txt, and while a lobby runs it sends its own packets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader.Utils;
using UnityEngine;

namespace ThirdEyeBonelabMod
{
    public static class Spawnables
    {
        public static void Notify(string text) { Console.WriteLine("[Doppel] " + text); }
    }
}

namespace ThirdEyeBonelabMod.Bots
{
    public enum Goal { Idle, Roam, Play, Practice, Fight, Brawl, ArmUp, Guard, TakeCover, Retreat }

    public class Personality
    {
        private static readonly string[] _traits = { "brave", "curious", "shy", "loud", "calm", "clumsy", "friendly", "grumpy" };
        private readonly string _text;

        internal Personality(int seed) { _text = _traits[seed % 8] + ", " + _traits[(seed * 3 + 1) % 8]; }

        public string Describe() { return _text; }
    }

    public class Navigator
    {
        private static readonly System.Random _rng = new System.Random();
        public Vector3? Goal { get; private set; }

        public void SetGoal(Vector3 goal) { Goal = goal; }
        public void Clear() { Goal = null; }

        // A point on the floor in the ring between min and max around center.
        public static bool RandomPlace(Vector3 center, float min, float max, ref Vector3 result)
        {
            double a = _rng.NextDouble() * Math.PI * 2, r = min + _rng.NextDouble() * (max - min);
            result = new Vector3(center.x + (float)(Math.Cos(a) * r), 0f, center.z + (float)(Math.Sin(a) * r));
            return true;
        }
    }

    public class Bot
    {
        public enum Mode { Normal, Brain, Fight, Brawl, Spar, ArmUp, Guard, Punch }

        private static int _made, _netMade;
        private string nameIs;
        private Navigator nav = new Navigator();
        private int netId, netOwner;
        private bool down;
        private float hp = 100f;
        private bool running;
        private float _fall, _nextThink, _diedAt = -1f;

        public Bot(RigManager rig, float yaw)
        {
            this.rig = rig;
            rig.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            enemy = rig.transform.Find("BotEnemyMark") != null;
            nameIs = "Bot " + ++_made;
            personality = new Personality(_made);
            netId = NetworkInfo.HasServer ? ++_netMade : 0;
        }

        public RigManager rig { get; }
        public bool enemy { get; }
        public bool Puppet { get { return false; } }
        public bool Alive { get { return hp > 0f && rig != null; } }
        public Transform Head { get { return rig != null ? rig.physicsRig.m_head : null; } }
        public string Name { get { return nameIs; } }
        public Mode mode { get; private set; }
        public Goal goal { get; private set; }
        public Personality personality { get; }
        public float MaxHp { get { return 100f; } }
        private float standingHeight { get { return rig._avatar != null ? rig._avatar.height : 1.7f; } }

        // What the example shows and sets.
        public Navigator Nav { get { return nav; } }
        public float Health { get { return hp; } }
        public bool Down { get { return down; } set { down = value; } }
        public string LastVocal { get; private set; }
        public string LastHit { get; private set; }
        public int Waves { get; private set; }
        public Vector3? Climb { get; private set; }

        public void SetMode(Mode m) { mode = m; }
        public void Kill() { hp = 0f; }

        public void LabVoice(string vocal)
        {
            LastVocal = vocal;
            rig.physicsRig.headSfx.mouthSrc.PlayOneShot(AudioClip.Create(vocal, 24000, 1, 48000, false), 1f);
        }

        public void LabWave(int times) { Waves += times; }

        public void NetHit(float damage, int part, bool pierce, byte sender)
        {
            hp -= damage;
            LastHit = damage + " to part " + part + (pierce ? " (pierce)" : "") + " from " + sender;
        }

        private bool TryStartClimb(Vector3 direction)
        {
            Climb = direction;
            return true;
        }

        // How much the bot wants a goal now; its mode decides.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float Fit(Goal g)
        {
            switch (mode)
            {
                case Mode.Fight: case Mode.Punch: return g == Goal.Fight ? 2f : g == Goal.Retreat ? 0.4f : 0f;
                case Mode.Brawl: case Mode.Spar: return g == Goal.Brawl ? 2f : g == Goal.Retreat ? 0.3f : 0f;
                case Mode.ArmUp: return g == Goal.ArmUp ? 2f : g == Goal.Retreat ? 0.3f : 0f;
                case Mode.Guard: return g == Goal.Guard ? 2f : g == Goal.Retreat ? 0.3f : 0f;
                case Mode.Brain: return g == Goal.Roam ? 1f : g == Goal.Play ? 0.8f : g == Goal.Retreat ? 0.4f : g == Goal.Idle ? 0.3f : 0f;
                default: return g == Goal.Idle ? 1f : g == Goal.Roam ? 0.6f : g == Goal.Retreat ? 0.2f : 0f;
            }
        }

        // The grip of a body nearest this bot's right hand.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Grip HandleOf(Rigidbody body)
        {
            Vector3 hand = rig.physicsRig.rightHand.transform.position;
            return body.GetComponentsInChildren<Grip>().OrderBy(g => (g.transform.position - hand).sqrMagnitude).FirstOrDefault();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Grab(Hand hand, Grip grip, Quaternion? rotation)
        {
            if (grip != null) hand.AttachObject(grip);
        }

        public void Drop()
        {
            rig.physicsRig.leftHand.DetachObject();
            rig.physicsRig.rightHand.DetachObject();
        }

        // Long bodies are swung.
        public static bool IsMelee(Rigidbody body)
        {
            return body.GetComponentsInChildren<Collider>().Sum(c => Math.Max(c.Size.x, Math.Max(c.Size.y, c.Size.z))) >= 0.6f;
        }

        internal void Remove()
        {
            BotManager.Unregister(this);
            if (rig != null) UnityEngine.Object.Destroy(rig.gameObject);
        }

        internal void Tick(float dt)
        {
            if (rig == null) return;
            Vector3 feet = rig.transform.position;
            if (feet.y > 0f || _fall != 0f)
            {
                _fall -= 9.81f * dt;
                feet.y = Math.Max(0f, feet.y + _fall * dt);
                if (feet.y <= 0f) _fall = 0f;
            }
            if (!Alive)
            {
                if (_diedAt < 0f) _diedAt = Time.time;
                else if (Time.time - _diedAt > 5f) Remove();
                rig.transform.position = feet;
                return;
            }
            if (nav.Goal.HasValue && !down)
            {
                Vector3 flat = nav.Goal.Value - feet;
                flat.y = 0f;
                float step = (running ? 3f : 1.4f) * dt;
                feet += flat.magnitude <= step ? flat : flat.normalized * step;
            }
            rig.transform.position = feet;
            if (Time.time < _nextThink) return;
            _nextThink = Time.time + 0.25f;
            Goal best = goal;
            float top = float.MinValue;
            foreach (Goal g in Enum.GetValues(typeof(Goal)))
            {
                float f = Fit(g);
                if (f > top) { top = f; best = g; }
            }
            goal = best;
        }
    }

    public static class BotManager
    {
        private static Dictionary<IntPtr, Bot> bots = new Dictionary<IntPtr, Bot>();
        private static readonly List<KeyValuePair<float, Action>> toMake = new List<KeyValuePair<float, Action>>();
        private static bool spawning;
        private static float _nextList, _nextPoses, _nextRead;

        public static IEnumerable<Bot> All { get { return bots.Values.ToList(); } }

        public static Bot Of(RigManager rig) { return rig != null && bots.TryGetValue(rig.Pointer, out var b) ? b : null; }

        public static void RemoveAllBots()
        {
            toMake.Clear();
            spawning = false;
            foreach (var b in All) b.Remove();
        }

        internal static void Unregister(Bot bot)
        {
            foreach (var kv in bots.Where(kv => kv.Value == bot).ToList()) bots.Remove(kv.Key);
        }

        // Builds the bot where a ray down from the point meets the floor, and reports back a moment later.
        private static void SpawnAt(bool enemy, Vector3 ground, Vector3 facing, Action<Bot> done)
        {
            spawning = true;
            if (Physics.Raycast(ground + Vector3.up, Vector3.down, out var hit, 50f, ~0, QueryTriggerInteraction.Ignore)) ground = hit.point;
            BotRig.Create(ground, facing, rig =>
            {
                if (enemy) new GameObject("BotEnemyMark").transform.SetParent(rig.transform, false);
                var bot = new Bot(rig, Recorder.Yaw(facing));
                bots[rig.Pointer] = bot;
                toMake.Add(new KeyValuePair<float, Action>(Time.time + 0.2f, () => { spawning = false; done?.Invoke(bot); }));
            });
        }

        // A level load takes every bot with it.
        public static void Clear()
        {
            bots.Clear();
            toMake.Clear();
            spawning = false;
        }

        // The game loop's part: spawns report back, bots think and walk, and Doppel's own packets go out.
        public static void Tick(float dt)
        {
            foreach (var due in toMake.Where(t => Time.time >= t.Key).ToList())
            {
                toMake.Remove(due);
                due.Value();
            }
            foreach (var b in All) b.Tick(dt);
            // tuning.txt edited by hand or by another mod is read again within a second.
            if (Time.time >= _nextRead)
            {
                _nextRead = Time.time + 1f;
                Tuning.Read();
            }
            if (!NetworkInfo.HasServer || NetBots.Send == null) return;
            var list = All.ToList();
            if (Time.time >= _nextList)
            {
                _nextList = Time.time + 1f;
                NetBots.Send(new byte[] { 1, (byte)list.Count }, true);
            }
            if (list.Count > 0 && Time.time >= _nextPoses)
            {
                _nextPoses = Time.time + 0.2f;
                var bytes = new List<byte> { 2, (byte)list.Count };
                foreach (var b in list) bytes.AddRange(BitConverter.GetBytes(b.rig.transform.position.x));
                NetBots.Send(bytes.ToArray(), false);
            }
        }
    }

    public static class BotRig
    {
        public static string AvatarOf(RigManager rig) { return rig != null && rig._avatar != null ? rig._avatar.Barcode : null; }

        public static void Create(Vector3 position, Vector3 facing, Action<RigManager> done)
        {
            var me = BoneLib.Player.RigManager._avatar;
            done?.Invoke(RigManager.Build("Doppel Bot", position, Recorder.Yaw(facing), me.Barcode, me.BaseHeight, 1f));
        }

        public static void CopyPlayerAvatar(RigManager rig, Action done)
        {
            var me = BoneLib.Player.RigManager._avatar;
            rig.SetAvatar(me.Barcode, me.BaseHeight, me.transform.localScale.y);
            done?.Invoke();
        }

        // A crate's avatar, or the player's own, at a scale.
        public static void UseAvatar(RigManager rig, string barcode, Vector3 scale, Action done)
        {
            var me = BoneLib.Player.RigManager._avatar;
            var crate = AssetWarehouse.Instance.GetCrates<AvatarCrate>(null).FirstOrDefault(c => c.Barcode.ID == barcode);
            float height = crate != null ? crate.Height : barcode == me.Barcode ? me.BaseHeight : 1.8f;
            rig.SetAvatar(barcode, height, scale.y);
            done?.Invoke();
        }
    }

    public static class NetBots
    {
        public static Action<byte[], bool> Send = Lobby.SendRaw;
        public static Func<int> Me = () => PlayerIDManager.LocalID != null ? PlayerIDManager.LocalID.SmallID : 0;

        public static IEnumerable<RigManager> OtherPlayers() { return Lobby.Remotes.Select(r => r.Rig).ToList(); }
    }

    public static class Recorder
    {
        public static float Yaw(Vector3 facing) { return Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg; }
    }

    internal static class Lab
    {
        internal static string Folder { get { return Path.Combine(MelonEnvironment.UserDataDirectory, "Bot Player"); } }
    }

    // Doppel's knobs: tuning.txt's values win over the defaults its code passes, and the file is
    // read again when it changes.
    public static class Tuning
    {
        private static Dictionary<string, float> values = new Dictionary<string, float>();
        private static SortedDictionary<string, float> known = new SortedDictionary<string, float>();
        private static bool unwritten;
        private static DateTime _readAt;
        private static string FilePath { get { return Path.Combine(Lab.Folder, "tuning.txt"); } }

        // What Doppel reads for a key now, if it has a value for it.
        public static float? Peek(string key)
        {
            Read();
            return values.TryGetValue(key, out float v) ? v : known.TryGetValue(key, out v) ? v : (float?)null;
        }

        public static float F(string key, float defaultValue)
        {
            Read();
            if (!known.ContainsKey(key)) known[key] = defaultValue;
            return values.TryGetValue(key, out float v) ? v : defaultValue;
        }

        internal static void Read()
        {
            if (!File.Exists(FilePath) || File.GetLastWriteTimeUtc(FilePath) == _readAt) return;
            _readAt = File.GetLastWriteTimeUtc(FilePath);
            foreach (var line in File.ReadAllLines(FilePath))
            {
                int eq = line.IndexOf('=');
                if (line.TrimStart().StartsWith("#") || eq <= 0) continue;
                if (float.TryParse(line.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    values[line.Substring(0, eq).Trim()] = known[line.Substring(0, eq).Trim()] = v;
            }
        }

        private static void Write()
        {
            if (!unwritten) return;
            Directory.CreateDirectory(Lab.Folder);
            var lines = new List<string> { "# Bot Player tuning: change a value and save; the game reads it within a second." };
            foreach (var kv in known)
                lines.Add(kv.Key + " = " + (values.TryGetValue(kv.Key, out float v) ? v : kv.Value).ToString("0.####", CultureInfo.InvariantCulture));
            File.WriteAllText(FilePath, string.Join("\n", lines) + "\n");
            unwritten = false;
        }
    }
}
