/*
 * Adds behaviour to Doppel bots from one MelonLoader mod: names and name tags, voice lines from
 * WAV files or avatar vocals, reactions to falls and deaths, bot conversations and replies to
 * players, fleeing from bigger beings, climbing onto others, a horror attack routine, map spawning
 * and despawning, and edits to Doppel's tuning. OnUpdate calls Think every 0.25 s, which keeps a
 * State per bot in _state, rebuilds the shared _entities list and runs each living bot's ticks
 * before the room-wide fall, conversation and player-talk ticks, while SpawnTick feeds queued
 * spawns one at a time. Delayed lines and waves go through _later and deferred resizes through
 * _resize, both drained near the start of Think. OnLateUpdate moves and sizes the name tags, and
 * Harmony patches on Bot.Fit, Bot.Grab and Bot.HandleOf read the same preferences and _state. A
 * scene load clears the queues, conversations and per-bot state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Preferences;
using LabFusion.Representation;
using LabFusion.UI;
using LabFusion.Utilities;
using LabFusion.Voice;
using MelonLoader;
using MelonLoader.Utils;
using ThirdEyeBonelabMod;
using ThirdEyeBonelabMod.Bots;
using UnityEngine;
using UnityEngine.SceneManagement;
using AudioRolloffMode = UnityEngine.AudioRolloffMode;
using Object = UnityEngine.Object;
using Random = System.Random;

[assembly: MelonInfo(typeof(DoppelExtras.Extras), "DoppelExtras", "1.0.0", "you")]
[assembly: MelonGame(null, null)]

namespace DoppelExtras
{
    /// <summary>
    /// MelonLoader creates the one instance and calls its overrides; everything else is static, so
    /// the static Harmony patch methods share the same dictionaries, lists and preference entries
    /// as the update loop.
    /// </summary>
    public class Extras : MelonMod
    {
        /// <summary>
        /// Everything the mod remembers about one bot, keyed by Bot in _state. Think creates it the
        /// first time it sees the bot alive, and DropState removes it once the bot is no longer in
        /// BotManager.All. Times are Time.time seconds, so a timer field left at 0 is already due.
        /// </summary>
        private class State
        {
            public string Name;
            public RigHeadUI HeadUI;
            public RigNameTag Tag;
            /// <summary>
            /// Time of the next idle-chatter roll; TickVoice moves it forward by a random
            /// VoiceMinGap to VoiceMaxGap gap whether or not that roll ends up speaking.
            /// </summary>
            public float NextVoice;
            /// <summary>
            /// Created on first use by PlayClip as a child of the bot's head, and destroyed by
            /// DropState or DestroyAllTags.
            /// </summary>
            public AudioSource Audio;
            /// <summary>
            /// Climb cooldown end; TickClimb sets it ClimbCooldown seconds ahead after each climb
            /// it starts.
            /// </summary>
            public float NextClimb;
            /// <summary>
            /// Set and cleared by TickFlee and EndFlee; read by FitPostfix, Calm, StepConvo,
            /// TickHorror, TickClimb and the tag's goal line, so one flag steers all of them.
            /// </summary>
            public bool Fleeing;
            /// <summary>
            /// Earliest time the bot may reply to a player again, 10 to 25 s after its last reply.
            /// </summary>
            public float NextPlayerTalk;
            public float NextGreet;
            /// <summary>
            /// BrainAt is 1.5 s after the state is made; BrainDone then stops the automatic switch
            /// to Brain mode from ever repeating for this bot.
            /// </summary>
            public float BrainAt;
            public bool BrainDone;
            /// <summary>
            /// ColoredName hands back ColorText as long as ColorFor still equals the name asked
            /// for, so a rename, or clearing ColorText from the menu, rolls fresh colours.
            /// </summary>
            public string ColorText;      // the word again wrapped in colours
            public string ColorFor;       // which name it was made for
            /// <summary>
            /// Horror timers: HNext is the next decision, HUntil ends the current wind-up or swing,
            /// HLastAttack spaces real swings by the preset's gap and HScareAt spaces jumpscares at
            /// least 30 s apart.
            /// </summary>
            public float HNext;
            public float HUntil;
            public float HLastAttack;
            public float HScareAt;
            public int HPhase;            // 0 idle, 1 winding up, 2 mid-swing
            /// <summary>
            /// Rolled when a wind-up starts; phase 1 then drops back to idle in Brain mode instead
            /// of going on to the Punch swing.
            /// </summary>
            public bool HMiss;
            public Vector3 ThreatPos;
            public string ThreatName;
            /// <summary>
            /// PushAway runs at most once every 2 s while fleeing.
            /// </summary>
            public float NextPush;
            /// <summary>
            /// True only when TickFlee itself moved the bot into Brain mode; PrevMode is the mode
            /// EndFlee puts back in that case.
            /// </summary>
            public bool Switched;
            public Bot.Mode PrevMode;
            public bool Shouted;
            /// <summary>
            /// The Fusion player id NativeBots.Sync returned for this bot while hosting; RemoveFake
            /// hands it back and sets it to null.
            /// </summary>
            public PlayerID Fake;
            /// <summary>
            /// WasAlive, LastPos and LastEnemy are written by TickSituation on every think while
            /// the bot lives, so OnDeath can still place and side a bot after its body is gone.
            /// </summary>
            public bool WasAlive;
            public Vector3 LastPos;
            public bool LastEnemy;
            /// <summary>
            /// Head height and vertical speed from the previous think; LastY stays 0 until the
            /// first sample, which the fall check treats as having no previous reading.
            /// </summary>
            public float LastY;
            public float LastVy;
            /// <summary>
            /// Say refuses unforced lines before this time; each line actually spoken moves it
            /// SitCooldown seconds ahead.
            /// </summary>
            public float NextSay;
            /// <summary>
            /// Next time a fighting bot may roll a taunt, rerolled 10 to 25 s ahead each time one
            /// is considered.
            /// </summary>
            public float NextTaunt;
            /// <summary>
            /// Next time this bot may try to start a conversation, set 20 to 50 s ahead at every
            /// try, successful or not.
            /// </summary>
            public float NextConvo;
            /// <summary>
            /// The conversation this bot is in; while it is non-null Calm is false, so a bot is
            /// never picked for a second conversation.
            /// </summary>
            public Convo InConvo;
            /// <summary>
            /// TagText and TagColor hold what was last pushed to the tag, so Username and Color are
            /// only assigned when they actually change.
            /// </summary>
            public string TagText;
            public Color TagColor;
            /// <summary>
            /// Standing height in metres, refreshed every think by HeightOf before flee and climb
            /// checks; 1.7 until the first refresh.
            /// </summary>
            public float Height = 1.7f;
            public float LastThreat = -99f;
            /// <summary>
            /// The network key SyncName last named this bot for; -1 until a valid key is seen, so
            /// the first valid key always triggers a rename.
            /// </summary>
            public int NameKey = -1;
            /// <summary>
            /// Length in seconds of the last line at its pitch; StepConvo waits this long before
            /// the next turn, and avatar vocals set 1.2.
            /// </summary>
            public float LastLen = 1.5f;
            public float BornAt = Time.time;
        }

        /// <summary>
        /// A two-bot conversation held in _convos and pointed to by both bots' InConvo; A is the
        /// bot that started it and speaks on even turns, B on odd ones.
        /// </summary>
        internal class Convo
        {
            public Bot A, B;
            /// <summary>
            /// Turn counts lines spoken so far; Turns is the total, drawn from 4 to 8, after which
            /// StepConvo ends it.
            /// </summary>
            public int Turn;
            public int Turns;
            /// <summary>
            /// Earliest time the next line may start; set 1.8 s after the arrival waves, then after
            /// each line.
            /// </summary>
            public float Next;
            public float Started;
            /// <summary>
            /// True while A is still walking toward B; StepConvo gives up on it after 12 s of
            /// approach.
            /// </summary>
            public bool Approaching;
        }

        /// <summary>
        /// Speech tracking for one listener key in _talkers: Active while they are speaking, Start
        /// when this stretch began, Last the last time they were loud enough.
        /// </summary>
        private sealed class Talker { public float Start, Last; public bool Active; }

        /// <summary>
        /// A snapshot of one being that can scare a bot or be climbed on, rebuilt by
        /// RefreshEntities every think; Head is the transform that distances are measured from.
        /// </summary>
        private struct Entity
        {
            public Transform Head;
            /// <summary>
            /// Metres, already passed through the sanity check with 1.7 as the fallback.
            /// </summary>
            public float Height;
            public bool IsPlayer;
            public Bot Bot;        // null for the player
            public string Name;
        }

        private struct Listener
        {
            public int Key;          // SmallID for players, -1 for the local player
            public Vector3 Pos;
            public float Amp;        // current voice loudness, 0..1
        }

        /// <summary>
        /// Per-bot state; Think adds entries, DropState removes them, and the scene-load handler
        /// clears it after the tags its entries point to are gone.
        /// </summary>
        private static readonly Dictionary<Bot, State> _state = new Dictionary<Bot, State>();
        /// <summary>
        /// Filled by RefreshEntities and read by TickFlee and TickClimb within the same think, so
        /// it is never more than 0.25 s old when read.
        /// </summary>
        private static readonly List<Entity> _entities = new List<Entity>();
        /// <summary>
        /// Names from names.txt in file order; SyncName indexes it by position, so reloading a
        /// changed file changes which name a network key picks at its next rename.
        /// </summary>
        private static readonly List<string> _names = new List<string>();
        private static readonly Random _rng = new Random();
        /// <summary>
        /// Loaded voice clips by category folder name; a category with no usable WAV has no key at
        /// all, which StepConvo checks for convo.
        /// </summary>
        private static readonly Dictionary<string, List<AudioClip>> _clipsBy = new Dictionary<string, List<AudioClip>>();
        /// <summary>
        /// Category folder names created under Voices; every Say call asks for one of these.
        /// </summary>
        private static readonly string[] _cats = { "idle", "assist", "death", "fall", "kill", "laugh", "panic", "taunt", "witness", "convo" };

        /// <summary>
        /// Avatar vocal played when a category has no WAV; laugh and taunt have no entry, so
        /// without WAVs those lines stay silent and Say returns false for them.
        /// </summary>
        private static readonly Dictionary<string, string> _fallback = new Dictionary<string, string>
        {
            { "idle", "clear" }, { "assist", "clear" }, { "death", "effort" }, { "fall", "effort" },
            { "kill", "clear" }, { "panic", "spot" }, { "witness", "spot" }, { "convo", "clear" },
        };

        // Doppel's own vocal clips that clearly fit each situation.
        private static readonly string[] _vocals = { "spot", "clear", "effort", "heave", "up" };
        /// <summary>
        /// UserData/DoppelExtras, which holds names.txt and the Voices folder.
        /// </summary>
        private static string Dir { get { return Path.Combine(MelonEnvironment.UserDataDirectory, "DoppelExtras"); } }
        private static string NamesFile { get { return Path.Combine(Dir, "names.txt"); } }
        private static string VoiceDir { get { return Path.Combine(Dir, "Voices"); } }
        /// <summary>
        /// Total clips over all categories, for the load message and the reload notice.
        /// </summary>
        private static int ClipCount()
        {
            int n = 0;
            foreach (var k in _clipsBy.Values) n += k.Count;
            return n;
        }

        /// <summary>
        /// Entries are created once in OnInitializeMelon and read through .Value at each use, so a
        /// menu change takes effect on the very next tick without restarting.
        /// </summary>
        private static MelonPreferences_Category _cat;
        internal static MelonPreferences_Entry<bool> NamesOn, TagsOn, TagShowGoal, TagShowHeight, TraitDesc, JoinGreet, SlzAvatar, MeleeUpright, PlayerTalk;
        internal static MelonPreferences_Entry<float> TagHeight, TagSize, TagFadeStart, TagFadeEnd;
        internal static MelonPreferences_Entry<bool> TagNoFade;
        internal static MelonPreferences_Entry<bool> VoiceOn, VoiceNet, VoiceAvatar, VoiceWav, PitchVary, BrainAuto;
        internal static MelonPreferences_Entry<bool> SitOn, ConvoOn;
        internal static MelonPreferences_Entry<bool> ConvoWalk;
        internal static MelonPreferences_Entry<bool> ColorNames, ColorFusion;
        internal static MelonPreferences_Entry<bool> HorrorOn, HorrorEnemies;
        internal static MelonPreferences_Entry<bool> HorrorScare;
        internal static MelonPreferences_Entry<float> SitChance, SitCooldown;
        internal static MelonPreferences_Entry<float> ConvoChance, ConvoRange;
        internal static MelonPreferences_Entry<int> HorrorPreset;
        internal static MelonPreferences_Entry<float> VoiceChance, VoiceMinGap, VoiceMaxGap, VoiceVolume;
        internal static MelonPreferences_Entry<float> PitchRange;
        internal static MelonPreferences_Entry<bool> FleeOn, FleePlayer, FleeBots, FleeEnemies, FleeShout, FleeSwitchMode;
        internal static MelonPreferences_Entry<float> FleeRatio, FleeRange, FleeBoost;
        internal static MelonPreferences_Entry<bool> MapSpawnOn, AutoPopulate, SpawnEnemies;
        internal static MelonPreferences_Entry<int> AutoCount, EnemyPercent;
        internal static MelonPreferences_Entry<bool> ClimbOn, ClimbOnPlayer, ClimbOnBots;
        internal static MelonPreferences_Entry<float> ClimbCooldown, ClimbReach;
        internal static MelonPreferences_Entry<bool> RandomSizes, FusionList;
        internal static MelonPreferences_Entry<bool> JawOwn, RedTags, FleeBrain;
        internal static MelonPreferences_Entry<float> VehicleUse;
        internal static MelonPreferences_Entry<float> CrouchUse;
        internal static MelonPreferences_Entry<float> SizeMin, SizeMax;

        /// <summary>
        /// Handles to non-public members of Bot and BotManager found by name in BindReflection; a
        /// null handle turns off the feature that needs it instead of failing every tick.
        /// </summary>
        private static FieldInfo _fName, _fNav, _fBots, _fNetId, _fNetOwner;
        private static MethodInfo _mHeight, _mClimb, _mSpawnAt;
        /// <summary>
        /// Static members of Doppel's Tuning class that SetTuning uses for live edits from the
        /// tuning menu.
        /// </summary>
        private static FieldInfo _fTuningValues, _fTuningKnown, _fTuningUnwritten;
        private static MethodInfo _mTuningWrite;
        /// <summary>
        /// Time.time at which the next Think may run, kept 0.25 s apart.
        /// </summary>
        private static float _nextThink;
        /// <summary>
        /// When the current scene loaded; bots that vanish in the first 4 s after it get no death
        /// lines.
        /// </summary>
        private static float _sceneAt;

        /// <summary>
        /// Startup order: folders and names, then clips, reflection handles and patches, then the
        /// tuning file, and the menu last.
        /// </summary>
        public override void OnInitializeMelon()
        {
            _cat = MelonPreferences.CreateCategory("DoppelExtras");
            NamesOn = _cat.CreateEntry("CustomNames", true);
            TagsOn = _cat.CreateEntry("NameTags", true);
            TagShowGoal = _cat.CreateEntry("TagShowGoal", false);
            TagShowHeight = _cat.CreateEntry("TagShowHeight", false);
            TagHeight = _cat.CreateEntry("TagHeightOffset", 0f);
            TagSize = _cat.CreateEntry("TagScale", 1f);
            TagFadeStart = _cat.CreateEntry("TagFadeStart", 12f);
            TagFadeEnd = _cat.CreateEntry("TagFadeEnd", 25f);
            TagNoFade = _cat.CreateEntry("TagNeverFade", true);
            TraitDesc = _cat.CreateEntry("TraitDescriptions", true);
            VoiceOn = _cat.CreateEntry("VoiceChat", true);
            VoiceAvatar = _cat.CreateEntry("VoiceAvatarVocals", true);
            VoiceNet = _cat.CreateEntry("BotVoiceToFusion", true);
            JoinGreet = _cat.CreateEntry("BotGreetsOnJoin", true);
            VoiceWav = _cat.CreateEntry("VoiceCustomWavs", true);
            VoiceChance = _cat.CreateEntry("VoiceChance", 35f);
            VoiceMinGap = _cat.CreateEntry("VoiceMinGap", 8f);
            VoiceMaxGap = _cat.CreateEntry("VoiceMaxGap", 30f);
            VoiceVolume = _cat.CreateEntry("VoiceVolume", 1f);
            SitOn = _cat.CreateEntry("SituationalVoice", true);
            SitChance = _cat.CreateEntry("SituationalChance", 60f);
            SitCooldown = _cat.CreateEntry("SituationalCooldown", 4f);
            ConvoOn = _cat.CreateEntry("Conversations", true);
            ConvoChance = _cat.CreateEntry("ConversationChance", 40f);
            ConvoWalk = _cat.CreateEntry("ConversationWalkUp", true);
            ConvoRange = _cat.CreateEntry("ConversationRange", 5f);
            FleeOn = _cat.CreateEntry("FleeFromBigger", true);
            FleePlayer = _cat.CreateEntry("FleeFromPlayers", true);
            FleeBots = _cat.CreateEntry("FleeFromBots", true);
            FleeEnemies = _cat.CreateEntry("EnemiesFleeToo", true);
            FleeShout = _cat.CreateEntry("ShoutWhenFleeing", true);
            FleeSwitchMode = _cat.CreateEntry("SwitchToBrainToFlee", true);
            FleeRatio = _cat.CreateEntry("FleeSizeRatio", 1.25f);
            FleeRange = _cat.CreateEntry("FleeRange", 12f);
            FleeBoost = _cat.CreateEntry("FleeBoost", 5f);
            MapSpawnOn = _cat.CreateEntry("MapSpawning", true);
            AutoPopulate = _cat.CreateEntry("AutoPopulateOnLoad", false);
            AutoCount = _cat.CreateEntry("AutoPopulateCount", 4);
            SpawnEnemies = _cat.CreateEntry("SpawnEnemies", false);
            EnemyPercent = _cat.CreateEntry("EnemyPercent", 25);
            ClimbOn = _cat.CreateEntry("ClimbOnEntities", true);
            ClimbOnPlayer = _cat.CreateEntry("ClimbOnPlayer", true);
            ClimbOnBots = _cat.CreateEntry("ClimbOnBots", true);
            ClimbCooldown = _cat.CreateEntry("ClimbCooldown", 4f);
            ClimbReach = _cat.CreateEntry("ClimbReach", 1.3f);
            RandomSizes = _cat.CreateEntry("RandomSizes", false);
            SlzAvatar = _cat.CreateEntry("RandomSlzAvatar", false);
            MeleeUpright = _cat.CreateEntry("MeleeGrabUpright", true);
            PlayerTalk = _cat.CreateEntry("BotsTalkToPlayers", true);
            PitchVary = _cat.CreateEntry("VaryVoicePitch", true);
            BrainAuto = _cat.CreateEntry("BotsUseBrainAutomatically", true);
            ColorNames = _cat.CreateEntry("RandomColoredNames", true);
            ColorFusion = _cat.CreateEntry("ColoredNamesInFusion", false);
            HorrorOn = _cat.CreateEntry("HorrorPresets", false);
            HorrorEnemies = _cat.CreateEntry("HorrorEnemiesOnly", true);
            HorrorPreset = _cat.CreateEntry("HorrorPreset", 1);
            HorrorScare = _cat.CreateEntry("HorrorJumpscare", false);
            PitchRange = _cat.CreateEntry("VoicePitchSemitones", 1f);
            FusionList = _cat.CreateEntry("ShowAsFusionPlayers", true);
            JawOwn = _cat.CreateEntry("BotOwnJaw", true);
            FleeBrain = _cat.CreateEntry("BrainBotsFlee", false);
            RedTags = _cat.CreateEntry("EnemyRedTags", true);
            VehicleUse = _cat.CreateEntry("VehicleUse", 1.4f);
            CrouchUse = _cat.CreateEntry("CrouchUse", 1.4f);
            SizeMin = _cat.CreateEntry("SizeMin", 0.7f);
            SizeMax = _cat.CreateEntry("SizeMax", 1.4f);
            // Creating VoiceDir also creates the DoppelExtras folder above it, which EnsureNames
            // needs before it writes names.txt.
            Directory.CreateDirectory(VoiceDir);
            EnsureNames();
            LoadNames();
            LoadClips();
            // Bound before any bot exists; each handle left null only turns its own feature off.
            BindReflection();
            PatchDoppel();
            PatchGrab();
            NativeBots.Initialize(HarmonyInstance);
            // Writes the saved vehicle and crouch values to Doppel's tuning file without logging;
            // a failure is logged once and startup continues.
            try { ApplyVehicleCrouch(false); } catch (Exception e) { LogOnce("tuning-init", e); }
            // Built last because every control starts from its entry's current value.
            BuildMenu();
        }

        /// <summary>
        /// Drops everything tied to the old scene so nothing points at destroyed objects once the
        /// new one starts.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            _sceneAt = Time.time;
            _later.Clear();
            _convos.Clear();
            _spawnPoints.Clear();
            // False makes the next spawn request rescan this scene's transforms for spawn points.
            _spawnScanned = false;
            _queue.Clear();
            _resize.Clear();
            _busy = false;
            // Auto-populate is scheduled 10 s after load; -1 means nothing is pending.
            _autoAt = AutoPopulate.Value ? Time.time + 10f : -1f;
            NativeBots.Clear();
            // DestroyAllTags walks _state and removes each fake Fusion player, so it has to run
            // while the entries still exist.
            DestroyAllTags();
            _state.Clear(); // the tags were destroyed above; old states would update dead objects
        }

        /// <summary>
        /// Preferences are saved here as well as after every menu change.
        /// </summary>
        public override void OnApplicationQuit()
        {
            MelonPreferences.Save();
        }

        /// <summary>
        /// Finds the non-public Bot, BotManager and Tuning members by name. An exception inside the
        /// try leaves every later handle null, so each feature-critical handle is checked
        /// afterwards and a warning names the feature that is turned off.
        /// </summary>
        private static void BindReflection()
        {
            try
            {
                _fName = AccessTools.Field(typeof(Bot), "nameIs");
                _fNav = AccessTools.Field(typeof(Bot), "nav");
                _mHeight = AccessTools.PropertyGetter(typeof(Bot), "standingHeight");
                _mClimb = AccessTools.Method(typeof(Bot), "TryStartClimb", new[] { typeof(Vector3) });
                _fBots = AccessTools.Field(typeof(BotManager), "bots");
                _mSpawnAt = AccessTools.Method(typeof(BotManager), "SpawnAt", new[] { typeof(bool), typeof(Vector3), typeof(Vector3), typeof(Action<Bot>) });
                _fNetId = AccessTools.Field(typeof(Bot), "netId");
                _fNetOwner = AccessTools.Field(typeof(Bot), "netOwner");
                _fTuningValues = AccessTools.Field(typeof(Tuning), "values");
                _fTuningKnown = AccessTools.Field(typeof(Tuning), "known");
                _fTuningUnwritten = AccessTools.Field(typeof(Tuning), "unwritten");
                _mTuningWrite = AccessTools.Method(typeof(Tuning), "Write");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[DoppelExtras] reflection bind failed: " + e.Message);
            }
            if (_fName == null) MelonLogger.Warning("[DoppelExtras] Bot.nameIs not found - custom names disabled.");
            if (_fNav == null) MelonLogger.Warning("[DoppelExtras] Bot.nav not found - flee destination push disabled.");
            if (_mClimb == null) MelonLogger.Warning("[DoppelExtras] Bot.TryStartClimb not found - climb-on-entity disabled.");
            if (_fBots == null) MelonLogger.Warning("[DoppelExtras] BotManager.bots not found - map spawning disabled.");
        }

        /// <summary>
        /// Installs FitPostfix on Bot.Fit if the method exists; without it fleeing relies on the
        /// navigation push alone.
        /// </summary>
        private static void PatchDoppel()
        {
            // Bot.Fit picks what a bot does this frame, so nudging its score is what makes a
            // bot *choose* Retreat reliably while it is fleeing. The destination push plus
            // Doppel's own Retreat goal just decide WHERE the run ends.
            try
            {
                var fit = AccessTools.Method(typeof(Bot), "Fit");
                if (fit == null) { MelonLogger.Warning("[DoppelExtras] Bot.Fit not found - fleeing only uses the nav push."); return; }
                // Priority.Last puts this postfix after any others on Fit, so the boost and mute
                // apply to the final score.
                new Harmony("DoppelExtras").Patch(fit, postfix: new HarmonyMethod(typeof(Extras), "FitPostfix") { priority = Priority.Last });
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[DoppelExtras] Fit patch failed: " + e.Message);
            }
        }

        /// <summary>
        /// Binds IsMelee and BotManager.Of for the patch methods, then patches Grab with a prefix
        /// and, if present, HandleOf with a postfix under its own Harmony id. Without IsMelee or
        /// Grab neither patch is installed; without HandleOf only the turning in GrabPrefix
        /// happens.
        /// </summary>
        private static void PatchGrab()
        {
            try
            {
                _mIsMelee = AccessTools.Method(typeof(Bot), "IsMelee");
                _mBotOf = AccessTools.Method(typeof(BotManager), "Of");
                var grab = AccessTools.Method(typeof(Bot), "Grab", new[] { typeof(Hand), typeof(Grip), typeof(Quaternion?) });
                if (grab == null || _mIsMelee == null)
                {
                    MelonLogger.Warning("[DoppelExtras] Bot.Grab / IsMelee not found - upright melee grabs disabled.");
                    return;
                }
                var harmony = new Harmony("DoppelExtras.Grab");
                harmony.Patch(grab, prefix: new HarmonyMethod(typeof(Extras), "GrabPrefix"));
                var handleOf = AccessTools.Method(typeof(Bot), "HandleOf");
                if (handleOf != null) harmony.Patch(handleOf, postfix: new HarmonyMethod(typeof(Extras), "HandleOfPostfix"));
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[DoppelExtras] Grab patch failed: " + e.Message);
            }
        }


        // --- Upright grip for melee weapons -----------------------------
        // Doppel grabs with whichever grip on an item sits nearest the hand, so a sword is
        // quite often gripped by its blade and then dangles. HandleOf is steered to a
        // handle-named grip when the one it picked is blade-named, and Grab turns a melee
        // weapon blade-up about the grip before the hand closes. The turn is a
        // FromToRotation, and the weapon's velocity is zeroed afterwards.
        private static MethodInfo _mIsMelee, _mBotOf;

        /// <summary>
        /// Substring tests on a name that callers have already lower-cased; a name can pass both
        /// tests, which is why HandleOfPostfix requires a handle name that is not also a blade
        /// name.
        /// </summary>
        private static bool BladeName(string n) { return n.Contains("blade") || n.Contains("head") || n.Contains("rim") || n.Contains("pan"); }
        private static bool HandleName(string n) { return n.Contains("handle") || n.Contains("hilt") || n.Contains("grip") || n.Contains("primary"); }

        /// <summary>
        /// __0 is the item's rigidbody and __result the grip HandleOf chose. When that grip's name
        /// reads as a blade, the enabled, interactable, unheld grips under the item's pooled root,
        /// or under the rigidbody without one, are checked in hierarchy order, and the first with a
        /// handle name and no blade name replaces it. With none found the blade grip stays.
        /// </summary>
        public static void HandleOfPostfix(Rigidbody __0, ref Grip __result)
        {
            try
            {
                if (!MeleeUpright.Value || __result == null || __0 == null) return;
                if (!BladeName(__result.name.ToLowerInvariant())) return;
                // Searching from the pooled root rather than the rigidbody reaches grips on other
                // bodies of the same spawned item.
                var pool = __0.GetComponentInParent<Poolee>();
                var root = pool != null ? pool.transform : __0.transform;
                foreach (var g in root.GetComponentsInChildren<Grip>(false))
                {
                    if (g == null || !g.enabled || g.IsInteractionDisabled || g.HasAttachedHands()) continue;
                    string n = g.name.ToLowerInvariant();
                    if (HandleName(n) && !BladeName(n)) { __result = g; return; }
                }
            }
            catch (Exception e) { LogOnce("handleof", e); }
        }

        /// <summary>
        /// Runs before Bot.Grab with the hand and the grip. For a non-kinematic melee item grabbed
        /// by a bot that is not in a combat mode, it finds the item's collider-bounds corner
        /// furthest from the grip and rotates the whole body about the grip so that corner points
        /// straight up, then zeroes both velocities so the turn does not fling it.
        /// </summary>
        public static void GrabPrefix(Hand __0, Grip __1)
        {
            try
            {
                if (!MeleeUpright.Value || __0 == null || __1 == null || __1.HasAttachedHands()) return;
                var rb = __1.GetComponentInParent<Rigidbody>();
                if (rb == null || rb.isKinematic) return;
                // Invoked with a null target, so IsMelee is a static method taking the rigidbody;
                // a false result leaves the grab untouched.
                if (!(bool)_mIsMelee.Invoke(null, new object[] { rb })) return;

                // only bots are turned, and a bot mid-combat is left as it is
                if (_mBotOf != null)
                {
                    // A hand with no RigManager, or one BotManager.Of does not map to a bot, is
                    // not a bot's hand and is left alone.
                    var rm = __0.GetComponentInParent<RigManager>();
                    var bot = rm != null ? _mBotOf.Invoke(null, new object[] { rm }) as Bot : null;
                    if (bot == null) return;
                    if (bot.mode == Bot.Mode.Brawl || bot.mode == Bot.Mode.Spar || bot.mode == Bot.Mode.ArmUp || bot.mode == Bot.Mode.Guard) return;
                }

                Vector3 grip = __1.transform.position;

                // the point on the weapon furthest from the grip is the business end
                float best = 0f; Vector3 far = grip;
                foreach (var c in rb.GetComponentsInChildren<Collider>())
                {
                    if (c == null || c.isTrigger) continue;
                    var b = c.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        // The three low bits of i pick the sign on each axis, so i from 0 to 7
                        // visits all eight corners of the box; i = 5 (binary 101) is +x, -y, +z.
                        var v = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                        // Squared distances order the same as distances and skip the square root.
                        float d = (v - grip).sqrMagnitude;
                        if (d > best) { best = d; far = v; }
                    }
                }

                Vector3 want = far - grip;
                // The furthest corner within 0.15 m of the grip gives no trustworthy direction,
                // and under 15 degrees from up the weapon already stands.
                if (want.magnitude < 0.15f || Vector3.Angle(want, Vector3.up) < 15f) return; // already upright keeps what it was given

                // FromToRotation turns the grip-to-tip direction onto world up; applying it to the
                // body's offset from the grip pivots the weapon about the grip, so the grip stays
                // where the hand is reaching.
                var fix = Quaternion.FromToRotation(want.normalized, Vector3.up);
                Vector3 pos = grip + fix * (rb.transform.position - grip);
                Quaternion rot = fix * rb.transform.rotation;
                rb.transform.SetPositionAndRotation(pos, rot);
                // The rigidbody pose is set as well as the transform so the physics body and the
                // visible object agree at once.
                rb.position = pos;
                rb.rotation = rot;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            catch (Exception e) { LogOnce("gripup", e); }
        }

        // Flee is forced onto Doppel's own scoring: while a bot is fleeing its Retreat
        // score is boosted and its fighting and playing scores are muted.
        public static void FitPostfix(Bot __instance, object g, ref float __result)
        {
            try
            {
                // g is the goal being scored and is compared by its name. A bot with no state, or
                // not fleeing, keeps its score. Example with FleeBoost 5: a Retreat score of 0.6
                // becomes 5.6, a Fight score of 0.9 drops to 0, and a Fight score already below 0
                // is kept.
                if (!FleeOn.Value || !_state.TryGetValue(__instance, out State s) || !s.Fleeing) return;
                string n = g.ToString();
                if (n == "Retreat") __result += FleeBoost.Value;
                else if (n == "Fight" || n == "Brawl" || n == "ArmUp" || n == "Guard" || n == "Play" || n == "Practice")
                    __result = Mathf.Min(__result, 0f);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Think runs every 0.25 s of game time; SpawnTick runs every frame so a queued spawn
        /// starts as soon as its one-second spacing allows. Both share one try, so a throw in Think
        /// skips SpawnTick for that frame and is logged once.
        /// </summary>
        public override void OnUpdate()
        {
            try
            {
                float now = Time.time;
                if (now >= _nextThink) { _nextThink = now + 0.25f; Think(now); }
                SpawnTick(now);
            }
            catch (Exception e) { LogOnce("update", e); }
        }

        /// <summary>
        /// Each step has its own try so one failing does not stop the others; tags update after the
        /// frame's movement.
        /// </summary>
        public override void OnLateUpdate()
        {
            try { NativeBots.Update(); } catch (Exception e) { LogOnce("nativebots", e); }
            try { UpdateTags(); } catch (Exception e) { LogOnce("tags", e); }
            try { FixesTick(); } catch (Exception e) { LogOnce("fixes", e); }
        }

        /// <summary>
        /// Keys already warned about; LogOnce prints the first exception per key and drops later
        /// ones, so a failure that repeats every frame cannot flood the log.
        /// </summary>
        private static readonly HashSet<string> _logged = new HashSet<string>();
        private static void LogOnce(string where, Exception e) { if (_logged.Add(where)) MelonLogger.Warning("[DoppelExtras] " + where + ": " + e); }

        /// <summary>
        /// Names currently handed out by AssignName so two bots seldom share one; freed by
        /// DropState, by SyncName when it renames, and emptied on scene load and name re-roll.
        /// </summary>
        private static readonly HashSet<string> _usedNames = new HashSet<string>();

        /// <summary>
        /// A fresh list of non-null bots from BotManager.All; an exception while enumerating
        /// returns whatever was gathered before it.
        /// </summary>
        private static List<Bot> Bots()
        {
            var list = new List<Bot>();
            try { foreach (var b in BotManager.All) if (b != null) list.Add(b); } catch (Exception) { }
            return list;
        }

        // --- Think loop at 4 Hz -----------------------------------------
        private static void RunLater(float now)
        {
            for (int i = _later.Count - 1; i >= 0; i--)
            {
                if (now < _later[i].Key) continue;
                var fn = _later[i].Value;
                _later.RemoveAt(i);
                try { fn(); } catch (Exception e) { LogOnce("later", e); }
            }
        }

        /// <summary>
        /// Player head height and vertical speed from the previous think, for TickPlayerFall; 0
        /// height marks no previous sample.
        /// </summary>
        private static float _playerY;
        private static float _playerVy;

        /// <summary>
        /// One pass over all bots. It retires bots gone from BotManager, runs deferred actions and
        /// resizes, rebuilds _entities, and for each living bot creates or updates its state and
        /// runs the per-bot ticks; a bot that has just died gets one death reaction instead.
        /// Room-wide ticks run last so they see this pass's positions.
        /// </summary>
        private static void Think(float now)
        {
            var bots = Bots();

            // Bots the game despawned quietly still get a death line, judged from where
            // they last were and what they were, so a vanished enemy is noticed too.
            var gone = _state.Keys.Where(b => !bots.Contains(b)).ToList();
            foreach (var b in gone)
            {
                if (gone.Count <= 2 && _state.TryGetValue(b, out var ds) && ds.WasAlive && now - _sceneAt > 4f)
                    OnDeath(null, ds, ds.LastPos, ds.LastEnemy, bots, now);
                DropState(b);
            }
            // Deferred actions run after the vanished bots' states are dropped, so a queued line
            // for such a bot uses its detached state and cannot reach a freed tag.
            RunLater(now);

            // apply the deferred random size once each new bot's skeleton has settled
            for (int i = _resize.Count - 1; i >= 0; i--)
            {
                if (now < _resize[i].Value) continue;
                var rb = _resize[i].Key;
                _resize.RemoveAt(i);
                try { if (rb != null && rb.Alive) ApplyRandomSize(rb.rig); } catch (Exception) { }
            }
            // With no bots the entity list and ticks are skipped; deferred actions and resizes
            // above still ran.
            if (bots.Count == 0) return;

            RefreshEntities(bots, now);
            foreach (var bot in bots)
            {
                bool alive;
                // A destroyed bot can throw on Alive; that counts as dead.
                try { alive = bot.Alive; } catch (Exception) { alive = false; }

                if (!alive)
                {
                    // A bot that has just died gets its death line and the room's reactions once.
                    if (_state.TryGetValue(bot, out var ds) && ds.WasAlive)
                    {
                        ds.WasAlive = false;
                        OnDeath(bot, ds, ds.LastPos, ds.LastEnemy, bots, now);
                    }
                    continue;
                }
                // First sight of a living bot: its first idle roll lands a random voice gap ahead
                // and the automatic Brain switch 1.5 s ahead. AssignName picks a random free name,
                // which SyncName then replaces with the network-keyed one once the bot has a key.
                if (!_state.TryGetValue(bot, out var s))
                {
                    s = new State { NextVoice = now + Rand(VoiceMinGap.Value, VoiceMaxGap.Value), BrainAt = now + 1.5f };
                    _state[bot] = s;
                    AssignName(bot, s);
                }
                // Height is refreshed before the ticks that compare heights, and the name is
                // synced before SyncFusion publishes it.
                s.Height = HeightOf(bot);
                SyncName(bot, s);
                SyncFusion(bot, s);

                if (!s.BrainDone && now >= s.BrainAt)
                {
                    s.BrainDone = true;
                    // A bot still in Normal mode shortly after it appears is switched to Brain once.
                    try { if (BrainAuto.Value && bot.mode == Bot.Mode.Normal) bot.SetMode(Bot.Mode.Brain); } catch (Exception e) { LogOnce("brainauto", e); }
                }

                // Order matters: TickHorror sees the Fleeing flag from the previous think,
                // TickFlee may set it before TickClimb checks it, and TickSituation records
                // position and aliveness for the death, fall and conversation logic.
                TickHorror(bot, s, now);
                TickFlee(bot, s, now);
                TickVoice(bot, s, now);
                TickClimb(bot, s, now);
                TickSituation(bot, s, bots, now);
            }

            TickPlayerFall(bots, now);
            TickConversations(bots, now);
            TickPlayerTalk(bots, now);
        }

        /// <summary>
        /// Uniform float from a up to b; a reversed pair collapses to a, so a minimum above the
        /// maximum gives the minimum every time. Example: Rand(8, 30) with NextDouble 0.5 gives 19.
        /// </summary>
        private static float Rand(float a, float b)
        {
            if (b < a) b = a;
            return a + (float)_rng.NextDouble() * (b - a);
        }

        // Somewhere for every living being with a voice box and a head to look from:
        // the local player, and in a Fusion lobby everyone else.
        private static void RefreshEntities(List<Bot> bots, float now)
        {
            _entities.Clear();
            try
            {
                // The local player is listed under the name "you" with its avatar height, so bots
                // can flee from or climb on it.
                var rm = Player.RigManager;
                if (rm != null && Player.Head != null)
                    _entities.Add(new Entity { Head = Player.Head, Height = HeightOfRig(rm, Player.Head), IsPlayer = true, Name = "you" });
            }
            catch (Exception) { }
            try
            {
                // Other players' rigs come from NetBots.OtherPlayers; a rig with no readable head
                // is left out.
                var others = NetBots.OtherPlayers();
                if (others != null)
                    foreach (var orm in others)
                    {
                        if (orm == null) continue;
                        var head = RigHead(orm);
                        if (head != null) _entities.Add(new Entity { Head = head, Height = HeightOfRig(orm, head), IsPlayer = true, Name = "player" });
                    }
            }
            catch (Exception) { }
            foreach (var bot in bots)
            {
                try
                {
                    // Dead or headless bots are not listed, so nobody flees from or climbs on a
                    // corpse.
                    if (!bot.Alive || bot.Head == null) { continue; }
                    _entities.Add(new Entity { Head = bot.Head, Height = HeightOf(bot), Bot = bot, Name = NameOf(bot) });
                }
                catch (Exception) { }
            }
        }

        private static Transform RigHead(RigManager rm)
        {
            try { return rm.physicsRig.m_head; } catch (Exception) { return null; }
        }

        // NaN <= 0.3 is false, so "less than" checks let a bogus height through and push
        // the size scale to x(NaN). Sane rejects NaN and infinity as well as out-of-range readings.
        private static bool Sane(float h) { return !float.IsNaN(h) && !float.IsInfinity(h) && h >= 0.3f && h <= 8f; }

        /// <summary>
        /// HeightOfRigRaw's reading when it passes Sane, otherwise 1.7.
        /// </summary>
        private static float HeightOfRig(RigManager rm, Transform head)
        {
            float h = HeightOfRigRaw(rm, head);
            return Sane(h) ? h : 1.7f;
        }

        /// <summary>
        /// Prefers the avatar's own height when above 0.2 m; otherwise casts 4 m straight down from
        /// the head, ignoring triggers, and adds 0.1 to the distance. Example: a floor 1.6 m below
        /// the head gives 1.7. With neither reading it returns 1.7.
        /// </summary>
        private static float HeightOfRigRaw(RigManager rm, Transform head)
        {
            try
            {
                var av = rm._avatar;
                if (av != null && av.height > 0.2f) return av.height;
            }
            catch (Exception) { }
            try
            {
                if (head != null && Physics.Raycast(head.position, Vector3.down, out var hit, 4f, ~0, QueryTriggerInteraction.Ignore))
                    return hit.distance + 0.1f;
            }
            catch (Exception) { }
            return 1.7f;
        }

        /// <summary>
        /// Doppel's standingHeight property first when bound and sane, then the rig's reading.
        /// </summary>
        private static float HeightOf(Bot bot)
        {
            try
            {
                if (_mHeight != null)
                {
                    float h = (float)_mHeight.Invoke(bot, null);
                    if (Sane(h)) return h;
                }
            }
            catch (Exception) { }
            return HeightOfRig(bot.rig, bot.Head);
        }

        /// <summary>
        /// Reading the name of a destroyed bot can throw; "bot" is used then.
        /// </summary>
        private static string NameOf(Bot b) { try { return b.Name; } catch (Exception) { return "bot"; } }

        // --- Names & tags -----------------------------------------------
        private static void EnsureNames()
        {
            if (File.Exists(NamesFile)) return;
            File.WriteAllLines(NamesFile, new[]
            {
                "Michael", "Sasquatch", "Quillon", "Vemmo", "MellowFellow", "Dale Rowan", "Karma", "Mushroom",
                "QTzarvin", "ORVO", "north318", "FigSprout", "A Chef", "A nice lad", "Bazinga", "ChazMan", "plonk",
                "Brevin", "Oddity", "Gizmo2ninety", "Lilith", "W0bble", "cobalt42", "nerds2rent", "Overthought",
                "lumenic", "pim", "Cosmic Meatball", "STICKER", "Geoff", "Gavin", "Garry", "Jack", "Ray", "Jeff",
                "Oliver", "Gordon", "Bigs", "Human", "Somebody", "Bill", "BigBoi", "Dragon Curve", "Jackson",
                "ThatCat", "God", "Dat Gamer", "DaJuan", "Anonymous", "Anon", "Lapis Lazuli", "George Patton",
                "Finger", "Omega", "Studs", "J7", "GreenSquirrel", "doug", "Bread", "hog", "Moyai", "Pixel4821",
                "Tinbot31", "Plague doc", "Physics Prop", "ronny412", "MrPirate3", "Morphine", "LongGame717",
                "Kemra57", "zestbyte64", "IDK", "someoneatdesk", "MFW", "TNT", "PeterPancake", "Muscles", "Mee6",
                "Bridge", "Future", "Badger", "Timmy", "Major", "Minor", "ZooWeeMama", "Robert", "Past", "Beep",
                "That Cat", "Otterkid_73", "Marlo62", "Somewhere", "Plimms", "Barney Calhoun", "Blocks", "Frogurt",
                "Chaz", "Spiral", "Six", "sniper"
            });
        }

        /// <summary>
        /// Rebuilds _names from names.txt, trimming each line and skipping blank lines and lines
        /// starting with #. A read failure leaves the list empty, which turns naming off in
        /// AssignName and SyncName.
        /// </summary>
        private static void LoadNames()
        {
            _names.Clear();
            try
            {
                foreach (var l in File.ReadAllLines(NamesFile))
                {
                    var t = l.Trim();
                    if (t.Length > 0 && !t.StartsWith("#")) _names.Add(t);
                }
            }
            catch (Exception e) { MelonLogger.Warning("[DoppelExtras] names.txt: " + e.Message); }
        }

        // A Doppel bot's network id counts up from 1 on every machine, so the raw id names
        // two different bots when a host and a joiner each have one. netOwner is the id of
        // the machine the bot is simulated on (0 means "this one"), so joining the two makes
        // the key identical on everyone.
        private static int NetKey(Bot bot)
        {
            try
            {
                if (_fNetId == null) return -1;
                // An id of 0 means the bot has no network id yet; -1 makes SyncName wait for one.
                int id = Convert.ToInt32(_fNetId.GetValue(bot));
                if (id == 0) return -1;
                int owner = _fNetOwner != null ? Convert.ToInt32(_fNetOwner.GetValue(bot)) : 0;
                if (owner == 0) owner = NetBots.Me != null ? NetBots.Me() : 0;
                // Example: bot id 5 simulated on machine 2 gives 2 * 256 + 5 = 517 on every
                // machine.
                return owner * 256 + id;
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Names a networked bot the same on every machine by letting the network key, not chance,
        /// pick from _names. It does nothing while the key is unchanged, so it renames only when a
        /// key first appears or the slot is reused. The key is multiplied by a fixed odd number
        /// with 32-bit wrap-around, the low 8 bits are dropped and the rest is taken modulo the
        /// name count; machines agree only when they load the same names.txt.
        /// </summary>
        private static void SyncName(Bot bot, State s)
        {
            if (!NamesOn.Value || _fName == null || _names.Count == 0) return;
            int key = NetKey(bot);
            if (key < 0 || key == s.NameKey) return;
            s.NameKey = key; // this slot now holds a new bot (respawned / pool reused it)
            uint h = (uint)key * 2654435761u;
            string pick = _names[(int)((h >> 8) % (uint)_names.Count)];
            if (s.Name != null) _usedNames.Remove(s.Name);
            try { _fName.SetValue(bot, pick); } catch (Exception) { }
            s.Name = pick;
        }

        /// <summary>
        /// Random name for a bot: up to 20 draws for one not in _usedNames, then a drawn name with
        /// a number from 2 to 98 appended, such as a name followed by 47. With naming off, or no
        /// names loaded, it just records the bot's own name.
        /// </summary>
        private static void AssignName(Bot bot, State s)
        {
            if (!NamesOn.Value || _fName == null || _names.Count == 0) { s.Name = NameOf(bot); return; }
            string pick = null;
            for (int i = 0; i < 20; i++)
            {
                string c = _names[_rng.Next(_names.Count)];
                if (!_usedNames.Contains(c)) { pick = c; break; }
            }
            if (pick == null)
                // No free name was found; keep a base name but make it unique.
                pick = _names[_rng.Next(_names.Count)] + _rng.Next(2, 99);
            _usedNames.Add(pick);
            try { _fName.SetValue(bot, pick); } catch (Exception) { }
            s.Name = pick;
        }

        // --- Random colours ---------------------------------------------
        private static Color RandomBright()
        {
            // Saturation stays high and value stays bright so every colour still reads on
            // any background (HSV rather than arbitrary RGB, which turns into mud).
            return Color.HSVToRGB((float)_rng.NextDouble(), Rand(0.55f, 1f), Rand(0.85f, 1f));
        }

        /// <summary>
        /// Six hex digits for a rich-text colour tag, each channel rounded and clamped to 0..255.
        /// Example: (1, 0.5, 0) gives 255, 128 and 0, so FF8000.
        /// </summary>
        private static string Hex(Color c)
        {
            int r = Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255);
            int g = Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255);
            int b = Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255);
            return r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
        }
        

        /// <summary>
        /// Wraps a name in colour tags and caches the result in the state until the name changes.
        /// Angle brackets are removed first so the name cannot open or close tags of its own. A
        /// coin flip, or a one-letter name, gives the whole name one colour; otherwise each letter
        /// gets its own tag.
        /// </summary>
        private static string ColoredName(State s, string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            if (s.ColorText != null && s.ColorFor == name) return s.ColorText;
            string clean = name.Replace("<", "").Replace(">", "");
            Color c1 = RandomBright();
            string result;
            if (_rng.NextDouble() < 0.5 || clean.Length < 2)
            {
                result = "<color=#" + Hex(c1) + ">" + clean + "</color>";
            }
            else
            {
                // a gradient from one colour to another across the letters carries the
                // name about half the time and the whole-name colour covers the rest.
                Color c2 = RandomBright();
                var b = new StringBuilder();
                for (int i = 0; i < clean.Length; i++)
                {
                    // t runs from 0 to 1 across the letters; a three-letter name gets t = 0, 0.5
                    // and 1, so its middle letter is the even mix of both colours.
                    float t = clean.Length > 1 ? (float)i / (clean.Length - 1) : 0f;
                    b.Append("<color=#").Append(Hex(Color.Lerp(c1, c2, t))).Append('>').Append(clean[i]).Append("</color>");
                }
                result = b.ToString();
            }
            s.ColorText = result;
            s.ColorFor = name;
            return result;
        }

        // Fusion sizes and fades nametags itself; re-apply the player's preferred size and
        // optional height lift after it has done so, and override the colour on red names.
        private static void UpdateTags()
        {
            bool enabled = TagsOn.Value;
            Camera cam = Camera.main;
            foreach (var pair in _state)
            {
                var bot = pair.Key;
                var s = pair.Value;
                try
                {
                    Transform head;
                    bool alive;
                    try { head = bot.Head; alive = bot.Alive; } catch (Exception) { continue; }
                    float alpha = 1f;
                    // A tag shows only while tags are on, the bot is alive with a head and a main
                    // camera exists, and in a Fusion server only while Fusion's own name-tag
                    // setting is on.
                    bool visible = enabled && alive && head != null && cam != null;
                    if (visible && NetworkInfo.HasServer) visible = CommonPreferences.NameTags;
                    // Fade example with start 12 and end 25: at 18.5 m alpha is 1 - 6.5 / 13 =
                    // 0.5, and beyond 25 m the tag hides. End is at least 3 m and start at least
                    // 0.5 m below it, so the division never reaches zero.
                    if (visible && !TagNoFade.Value)
                    {
                        float dist = (head.position - cam.transform.position).magnitude;
                        float end = Mathf.Max(3f, TagFadeEnd.Value);
                        float start = Mathf.Min(TagFadeStart.Value, end - 0.5f);
                        visible = dist <= end;
                        alpha = visible ? 1f - Mathf.Clamp01((dist - start) / (end - start)) : 0f;
                    }
                    if (!visible)
                    { if (s.HeadUI != null) s.HeadUI.Visible = false; continue; }
                    // Tags are only made once the rig has an avatar to place them against.
                    if (bot.rig == null || bot.rig.avatar == null) { continue; }
                    // The head UI and its tag are made on first show and kept, hidden rather than
                    // destroyed, while out of view; DropState and DestroyAllTags despawn them.
                    if (s.HeadUI == null)
                    {
                        s.HeadUI = new RigHeadUI();
                        s.Tag = new RigNameTag();
                        s.HeadUI.RegisterElement(s.Tag);
                        s.HeadUI.Spawn();
                    }
                    s.HeadUI.Visible = true;
                    string text = s.Name ?? NameOf(bot);
                    bool enemy = false;
                    // Red enemy tags skip the colour tags so per-letter colours do not cover the
                    // red tint set below.
                    try { enemy = bot.enemy && RedTags.Value; } catch (Exception) { }
                    if (ColorNames.Value && !enemy) text = ColoredName(s, text);
                    if (TagShowHeight.Value) text = text + "\n" + s.Height.ToString("0.00") + " m";
                    if (TagShowGoal.Value)
                    {
                        string ext = "";
                        try { ext = bot.mode.ToString() + " / " + bot.goal.ToString(); } catch (Exception) { }
                        // Fleeing replaces the mode and goal line.
                        if (s.Fleeing) ext = "FLEEING";
                        text = text + "\n" + ext;
                    }
                    // With height or goal shown the text changes whenever those do, and Username
                    // is reassigned only then.
                    if (s.TagText != text) { s.TagText = text; s.Tag.Username = text; }

                    bool bad = false;
                    try { bad = bot.enemy; } catch (Exception) { }
                    Color want = (bad && RedTags.Value) ? new Color(1f, 0.35f, 0.3f, 1f) : Color.white;
                    // Alpha is rounded to twentieths, so small changes in distance do not reassign
                    // the colour every frame.
                    want.a = Mathf.Round(Mathf.Clamp01(alpha) * 20f) / 20f;
                    if (s.TagColor != want) { s.TagColor = want; s.Tag.Color = want; }

                    // Fusion's own scale and position go first, the tag's size and lift on top.
                    s.HeadUI.UpdateScale(bot.rig);
                    s.HeadUI.UpdateTransform(bot.rig);
                    ApplyTagLook(s.HeadUI);
                }
                catch (Exception e) { LogOnce("tags", e); }
            }
        }

        /// <summary>
        /// Looked up on first use and kept.
        /// </summary>
        private static FieldInfo _fLayout;

        private static void ApplyTagLook(RigHeadUI ui)
        {
            // RigHeadUI's _layoutTransform is the scaled popup, so it can be scaled and
            // lifted without touching anyone's settings.
            try
            {
                if (_fLayout == null) _fLayout = typeof(RigHeadUI).GetField("_layoutTransform", BindingFlags.Instance | BindingFlags.NonPublic);
                var t = _fLayout != null ? _fLayout.GetValue(ui) as Transform : null;
                if (t == null) return;
                // Scale is multiplied and height added onto what the transform already holds, so
                // this must follow UpdateScale and UpdateTransform in the same frame, as
                // UpdateTags does; otherwise each call would stack on the last. The lift grows
                // with size: TagHeight 0.2 at a y scale of 0.5 raises the tag 0.1 m.
                t.localScale = t.localScale * TagSize.Value;
                t.position = t.position + Vector3.up * TagHeight.Value * t.localScale.y;
            }
            catch (Exception e) { LogOnce("taglook", e); }
        }

        /// <summary>
        /// Releases everything a state owns: its tag, its voice source, its reserved name and its
        /// fake Fusion player, then removes the entry; a bot with no entry is only removed.
        /// </summary>
        private static void DropState(Bot b)
        {
            if (_state.TryGetValue(b, out var s))
            {
                try { if (s.HeadUI != null) s.HeadUI.Despawn(); } catch (Exception) { }
                try { if (s.Audio != null) Object.Destroy(s.Audio.gameObject); } catch (Exception) { }
                if (s.Name != null) _usedNames.Remove(s.Name);
                RemoveFake(s);
            }
            _state.Remove(b);
        }

        /// <summary>
        /// The same release for every state, without removing entries; the caller clears _state
        /// afterwards, and _usedNames is emptied outright.
        /// </summary>
        private static void DestroyAllTags()
        {
            foreach (var s in _state.Values)
            {
                RemoveFake(s);
                try { if (s.HeadUI != null) s.HeadUI.Despawn(); } catch (Exception) { }
                try { if (s.Audio != null) Object.Destroy(s.Audio.gameObject); } catch (Exception) { }
            }
            _usedNames.Clear();
        }

        // --- Bots as Fusion players -------------------------------------
        // While hosting, each bot is given (and kept in) a Fusion player entry through
        // NativeBots, under its name, coloured if chosen, so other players see it in their
        // lists; otherwise the entry is removed.
        private static void SyncFusion(Bot bot, State s)
        {
            // Not hosting, or the option off, removes any Fusion entry this bot had.
            if (!FusionList.Value || !NetworkInfo.IsHost) { RemoveFake(s); return; }
            try
            {
                string nm = s.Name ?? NameOf(bot);
                string fancy = ColorFusion.Value ? ColoredName(s, nm) : nm;
                // Called every think with the plain and the possibly coloured name; the returned
                // id is kept for RemoveFake.
                s.Fake = NativeBots.Sync(bot, nm, fancy);
            }
            catch (Exception e) { LogOnce("fusionlist", e); }
        }

        private static void RemoveFake(State s)
        {
            if (s.Fake == null) return;
            try { NativeBots.Remove(s.Fake); } catch (Exception e) { LogOnce("fusionremove", e); }
            s.Fake = null;
        }

        // The bot's own personality description, tidied into a sentence the profile will show.
        internal static string TraitText(Bot bot)
        {
            try
            {
                string d = bot.personality.Describe();
                if (!string.IsNullOrEmpty(d))
                {
                    // Example: ", brave, loud " becomes "brave, loud", or "Enemy, brave, loud" for
                    // an enemy. An empty description or an exception gives the plain fallback.
                    d = d.Trim().TrimStart(',', ' ');
                    bool enemy = false;
                    try { enemy = bot.enemy; } catch (Exception) { }
                    return (enemy ? "Enemy, " : "") + d;
                }
            }
            catch (Exception e) { LogOnce("traits", e); }
            return "Doppel bot";
        }

        // --- Custom voice clips -----------------------------------------
        // How loud a bot's voice is right now, so its mouth can move with it.
        internal static float BotAmplitude(Bot bot)
        {
            // The louder of the mod's own clip source and the game's mouth source, so the mouth
            // follows whichever is speaking.
            float best = 0f;
            try
            {
                // our own clip source first
                if (_state.TryGetValue(bot, out var s) && s.Audio != null && s.Audio.isPlaying)
                    best = Mathf.Max(best, Loudness(s.Audio));
            }
            catch (Exception) { }
            // The game's own mouth source, for the game's own lines.
            try
            {
                var src = bot.rig.physicsRig.headSfx.mouthSrc;
                if (src != null && src.isPlaying) best = Mathf.Max(best, Loudness(src));
            }
            catch (Exception) { }
            return best;
        }

        /// <summary>
        /// One 128-sample buffer reused for every read, so measuring loudness allocates nothing per
        /// bot per frame.
        /// </summary>
        private static Il2CppStructArray<float> _sampleBuf;
        /// <summary>
        /// Mean absolute value of the source's latest output samples, doubled and clamped to 0..1.
        /// Example: samples averaging 0.2 in size give 0.4; an average of 0.5 or more gives 1.
        /// </summary>
        private static float Loudness(AudioSource src)
        {
            if (_sampleBuf == null) _sampleBuf = new Il2CppStructArray<float>(128);
            src.GetOutputData(_sampleBuf, 0);
            float sum = 0f;
            for (int i = 0; i < _sampleBuf.Length; i++) sum += Mathf.Abs(_sampleBuf[i]);
            return Mathf.Clamp01(sum / _sampleBuf.Length * 2f);
        }

        /// <summary>
        /// Clears and reloads every clip: creates each category folder, files loose WAVs in Voices
        /// under idle, then loads each category's WAVs. A failure partway keeps the clips loaded
        /// before it.
        /// </summary>
        private static void LoadClips()
        {
            _clipsBy.Clear();
            try
            {
                foreach (var c in _cats) Directory.CreateDirectory(Path.Combine(VoiceDir, c));
                // Loose WAVs still count, filed under "idle".
                foreach (var f in Directory.GetFiles(VoiceDir, "*.wav")) AddClip("idle", f);
                foreach (var cat in _cats)
                    foreach (var f in Directory.GetFiles(Path.Combine(VoiceDir, cat), "*.wav"))
                        AddClip(cat, f);
                MelonLogger.Msg("[DoppelExtras] Loaded " + ClipCount() + " voice clip(s) in " + _clipsBy.Count + " categories from " + VoiceDir);
            }
            catch (Exception e) { MelonLogger.Warning("[DoppelExtras] voice clips: " + e.Message); }
        }

        /// <summary>
        /// A category's list is created with its first good clip, so categories with no usable WAV
        /// stay absent from _clipsBy.
        /// </summary>
        private static void AddClip(string cat, string file)
        {
            var clip = LoadWav(file);
            if (clip == null) return;
            if (!_clipsBy.TryGetValue(cat, out var l)) _clipsBy[cat] = l = new List<AudioClip>();
            l.Add(clip);
        }

        /// <summary>
        /// A random clip from a category, drawn once more when it repeats the last clip picked
        /// there; the second draw may still repeat. Null for a missing or empty category.
        /// </summary>
        private static AudioClip Pick(string cat)
        {
            if (!_clipsBy.TryGetValue(cat, out var l) || l.Count == 0) return null;
            var c = l[_rng.Next(l.Count)];
            if (l.Count > 1 && _lastClip.TryGetValue(cat, out var prev) && prev == c) c = l[_rng.Next(l.Count)];
            _lastClip[cat] = c;
            return c;
        }

        /// <summary>
        /// The last clip Pick returned for each category.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> _lastClip = new Dictionary<string, AudioClip>();

        // --- Voice emotions: WAVs + pitch + listeners -------------------
        // Clips live in UserData/DoppelExtras/Voices/<category>/*.wav (16-bit PCM, mixed
        // down to mono).
        private static AudioClip LoadWav(string path)
        {
            try
            {
                byte[] b = File.ReadAllBytes(path);
                // Files under 44 bytes or not starting with RIFF are rejected. Chunks are walked
                // from byte 12, past the RIFF header and the WAVE tag.
                if (b.Length < 44 || b[0] != (byte)'R' || b[1] != (byte)'I' || b[2] != (byte)'F' || b[3] != (byte)'F') return null;
                int pos = 12, channels = 1, rate = 44100, bits = 16;
                int dataPos = -1, dataLen = 0;
                while (pos + 8 <= b.Length)
                {
                    string id = Encoding.ASCII.GetString(b, pos, 4);
                    int size = BitConverter.ToInt32(b, pos + 4);
                    // The fmt chunk holds the format tag at +8, channels at +10, sample rate at
                    // +12 and bits per sample at +22; tag 1 is plain PCM and 0xFFFE the extensible
                    // form, and anything else is rejected.
                    if (id == "fmt ")
                    {
                        int fmt = BitConverter.ToUInt16(b, pos + 8);
                        channels = BitConverter.ToInt16(b, pos + 10);
                        rate = BitConverter.ToInt32(b, pos + 12);
                        bits = BitConverter.ToInt16(b, pos + 22);
                        if (fmt != 1 && fmt != 0xFFFE) return null;
                    }
                    else if (id == "data")
                    {
                        dataPos = pos + 8;
                        // The data length is cut to what the file holds, so a truncated file still
                        // loads what is there.
                        dataLen = Math.Min(size, b.Length - dataPos);
                        break;
                    }
                    // Chunks are padded to even sizes, so an odd size skips one extra byte.
                    pos += 8 + size + (size & 1);
                }
                // Only 16-bit data is accepted; without an fmt chunk the defaults of mono, 44100
                // Hz and 16 bits stand.
                if (dataPos < 0 || bits != 16 || channels < 1) return null;
                // Each frame holds one 16-bit sample per channel. Example: 8000 data bytes in
                // stereo are 8000 / 4 = 2000 frames, each the average of its two samples divided
                // by 32768 to land in -1..1.
                int frames = dataLen / (2 * channels);
                var s = new float[frames];
                for (int i = 0; i < frames; i++)
                {
                    float sum = 0f;
                    for (int ch = 0; ch < channels; ch++)
                        sum += BitConverter.ToInt16(b, dataPos + (i * channels + ch) * 2) / 32768f;
                    s[i] = sum / channels;
                }
                var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames, 1, rate, false);
                clip.SetData(s, 0);
                return clip;
            }
            catch (Exception e) { MelonLogger.Warning("[DoppelExtras] bad wav " + Path.GetFileName(path) + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Idle chatter: when the timer runs out the next roll time is set first, then a line is
        /// spoken with VoiceChance percent odds. Example: chance 35 with gaps of 8 to 30 s gives
        /// about one line per three rolls, rolls about 19 s apart on average.
        /// </summary>
        private static void TickVoice(Bot bot, State s, float now)
        {
            if (!VoiceOn.Value || now < s.NextVoice) return;
            s.NextVoice = now + Rand(VoiceMinGap.Value, VoiceMaxGap.Value);
            if (_rng.NextDouble() * 100.0 > VoiceChance.Value) return;
            Speak(bot, s);
        }

        /// <summary>
        /// An idle line that ignores the per-bot cooldown; the menu's talk-now button uses it too.
        /// </summary>
        private static void Speak(Bot bot, State s)
        {
            Say(bot, s, "idle", true);
        }

        // A bot says something shortly after it joins.
        internal static void GreetOnJoin(Bot bot)
        {
            if (!JoinGreet.Value) return;
            // The check inside runs after the delay, skipping a bot that died or has no state by
            // then.
            Later(2f, () =>
            {
                try
                {
                    if (bot.Alive && _state.TryGetValue(bot, out var s) && VoiceOn.Value)
                        Say(bot, s, "idle", true);
                }
                catch (Exception e) { LogOnce("greet", e); }
            });
        }

        // Everything that makes a sound goes through here: a WAV in that situation when
        // one exists, and the avatar's own vocal for the situation otherwise.
        private static bool Say(Bot bot, State s, string cat, bool force)
        {
            if (!VoiceOn.Value) return false;
            float now = Time.time;
            // force skips the NextSay cooldown but not the VoiceOn switch.
            if (!force && now < s.NextSay) return false;
            // With custom WAVs off the category goes straight to the avatar vocal.
            var clip = VoiceWav.Value ? Pick(cat) : null;
            if (clip != null)
            {
                PlayClip(bot, s, clip);
                s.NextSay = now + SitCooldown.Value;
                return true;
            }
            if (VoiceAvatar.Value && _fallback.TryGetValue(cat, out var v))
            {
                // Avatar vocals record a length of 1.2 s for StepConvo's pacing, since no clip
                // length is available here.
                try { bot.LabVoice(v); s.LastLen = 1.2f; s.NextSay = now + SitCooldown.Value; return true; }
                catch (Exception e) { LogOnce("voice", e); }
            }
            return false;
        }

        /// <summary>
        /// Pitch multiplier for a random shift within plus or minus PitchRange semitones, as 2 to
        /// the power of semitones over 12. Example: +1 gives about 1.059, -1 about 0.944, and 12
        /// would double it. A negative slider value is made positive.
        /// </summary>
        private static float RollPitch()
        {
            if (!PitchVary.Value) return 1f;
            float semis = Rand(-Mathf.Abs(PitchRange.Value), Mathf.Abs(PitchRange.Value));
            return Mathf.Pow(2f, semis / 12f);
        }

        /// <summary>
        /// Plays a clip from a temporary 3D source at a point, for when the speaker may already be
        /// gone. The object is destroyed once the clip would end at its pitch, plus 0.5 s: a 2 s
        /// clip at pitch 0.9 plays 2.22 s, so the object goes at 2.72 s. The 0.5 floor keeps a tiny
        /// pitch from holding it for ages.
        /// </summary>
        private static void PlayAt(Vector3 pos, AudioClip clip)
        {
            try
            {
                var go = new GameObject("DoppelExtras_VoiceAt");
                go.transform.position = pos;
                var a = go.AddComponent<AudioSource>();
                a.spatialBlend = 1f; a.rolloffMode = AudioRolloffMode.Linear;
                a.minDistance = 1.5f; a.maxDistance = 25f;
                a.pitch = RollPitch();
                a.PlayOneShot(clip, VoiceVolume.Value);
                Object.Destroy(go, clip.length / Mathf.Max(0.5f, a.pitch) + 0.5f);
            }
            catch (Exception e) { LogOnce("playat", e); }
        }

        /// <summary>
        /// Plays on a per-bot 3D source parented to the head, made on first use, with linear
        /// roll-off from 1.5 to 25 m. LastLen becomes the clip's playing time at the rolled pitch:
        /// a 3 s clip at pitch 1.2 lasts 2.5 s.
        /// </summary>
        private static void PlayClip(Bot bot, State s, AudioClip clip)
        {
            try
            {
                var head = bot.Head;
                if (head == null) return;
                if (s.Audio == null)
                {
                    var go = new GameObject("DoppelExtras_Voice");
                    go.transform.SetParent(head, false);
                    s.Audio = go.AddComponent<AudioSource>();
                    s.Audio.spatialBlend = 1f;
                    s.Audio.rolloffMode = AudioRolloffMode.Linear;
                    s.Audio.minDistance = 1.5f; s.Audio.maxDistance = 25f;
                    s.Audio.playOnAwake = false;
                }
                float pitch = RollPitch();
                s.Audio.pitch = pitch;
                s.Audio.PlayOneShot(clip, VoiceVolume.Value);
                s.LastLen = clip.length / pitch;
                // Other Fusion players get the same line through NativeBots.
                if (VoiceNet.Value) NativeBots.StartVoice(bot, clip, 0f, pitch);
            }
            catch (Exception e) { LogOnce("playclip", e); }
        }

        /// <summary>
        /// Deferred actions with the Time.time they are due, run by RunLater during Think, so any
        /// delay is rounded up to the next 0.25 s think.
        /// </summary>
        private static readonly List<KeyValuePair<float, Action>> _later = new List<KeyValuePair<float, Action>>();

        private static void Later(float delay, Action a) { _later.Add(new KeyValuePair<float, Action>(Time.time + delay, a)); }

        /// <summary>
        /// SitChance percent odds, rolled separately for each situational line.
        /// </summary>
        private static bool Roll() { return _rng.NextDouble() * 100.0 < SitChance.Value; }

        private static string GoalName(Bot b) { try { return b.goal.ToString(); } catch (Exception) { return ""; } }

        /// <summary>
        /// Retreat and TakeCover count as fighting here, so a bot in those goals can taunt, can be
        /// picked as a killer and is never calm.
        /// </summary>
        private static bool Fighting(Bot b)
        {
            string g = GoalName(b);
            return g == "Fight" || g == "Brawl" || g == "TakeCover" || g == "Retreat";
        }

        // A ray that hits something just short of the head counts as sight.
        private static bool CanSee(Vector3 from, Vector3 to)
        {
            try
            {
                // Sight holds when nothing blocks the line, or when the first hit is within 1.5 m
                // of the target, as when the line strikes the target's own body. A physics error
                // counts as seen.
                return !Physics.Linecast(from, to, out var hit, ~0, QueryTriggerInteraction.Ignore)
                       || (hit.point - to).magnitude < 1.5f;
            }
            catch (Exception) { return true; }
        }

        private static bool IsEnemy(Bot b)
        {
            try { return b.enemy; } catch (Exception) { return false; }
        }

        /// <summary>
        /// Runs for each living bot every think. It first records the position, side and aliveness
        /// that the death, fall and conversation logic read, even with situational voice off, then
        /// reacts to a landing and lets a fighting bot taunt.
        /// </summary>
        private static void TickSituation(Bot bot, State s, List<Bot> bots, float now)
        {
            Vector3 here;
            try { here = bot.Head.position; } catch (Exception) { return; }
            s.WasAlive = true;
            s.LastPos = here;
            s.LastEnemy = IsEnemy(bot);
            // Vertical speed from the height change over one think, taking the 0.25 s spacing. A
            // landing is a previous speed below -4.5 m/s, more than 1.125 m dropped in one think,
            // followed by one above -1.5 m/s. Example: heads at 10, 8.5 (-6 m/s), then 8.4 (-0.4
            // m/s) count as a fall at the third sample.
            float vy = (here.y - s.LastY) / 0.25f;
            bool fell = s.LastY != 0f && s.LastVy < -4.5f && vy > -1.5f;
            s.LastY = here.y;
            s.LastVy = vy;

            if (!SitOn.Value) return;

            if (fell)
            {
                // The faller's own line is judged through its own chance, separately
                // from the observers'.
                if (Roll()) Say(bot, s, "fall", false);
                OnFall(bot, here, bots, now);
            }
            // A fleeing bot does not taunt, and the taunt timer only advances when a taunt is
            // considered.
            if (Fighting(bot) && !s.Fleeing && now >= s.NextTaunt)
            {
                s.NextTaunt = now + Rand(10f, 25f);
                if (Roll()) Say(bot, s, "taunt", false);
            }
        }

        /// <summary>
        /// Other living bots within 12 m with a line of sight to the landing may react after a
        /// short random delay, each with its own roll. A bot on the faller's side, or any bot when
        /// the player fell, laughs; the other side gives a witness line.
        /// </summary>
        private static void OnFall(Bot who, Vector3 pos, List<Bot> bots, float now)
        {
            foreach (var other in bots)
            {
                if (other == who || !_state.TryGetValue(other, out var os) || !os.WasAlive) continue;
                Vector3 seenFrom = os.LastPos;
                if ((seenFrom - pos).magnitude > 12f || !CanSee(seenFrom, pos)) continue;
                if (!Roll()) continue;
                bool friendly = who == null || IsEnemy(other) == IsEnemy(who);
                // The line goes through Later and Say, so the bot's cooldown is checked only when
                // it fires.
                Later(Rand(0.4f, 1.2f), () => Say(other, os, friendly ? "laugh" : "witness", false));
            }
        }

        // The player falls too: bots react to where the player was last seen.
        private static void TickPlayerFall(List<Bot> bots, float now)
        {
            try
            {
                if (Player.Head == null) return;
                float y = Player.Head.position.y;
                float vy = (y - _playerY) / 0.25f;
                // Same landing test as TickSituation, on the player's head, with _playerY 0
                // marking the first sample.
                bool fell = _playerY != 0f && _playerVy < -4.5f && vy > -1.5f;
                _playerY = y; _playerVy = vy;
                if (fell && SitOn.Value) OnFall(null, Player.Head.position, bots, now);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reactions to one death at pos; deadEnemy is the dead bot's side, and dead is null for a
        /// bot that vanished, which then gets no avatar vocal. The killer is taken to be the
        /// nearest living bot of the other side within 20 m that is in a fighting goal.
        /// </summary>
        private static void OnDeath(Bot dead, State ds, Vector3 pos, bool deadEnemy, List<Bot> bots, float now)
        {
            if (!SitOn.Value) return;

            // The dying bot cries out where it fell.
            if (VoiceOn.Value && VoiceWav.Value)
            {
                // The cry is played at the position with a temporary source, because the body may
                // already be gone; only the avatar vocal needs the bot itself.
                var c = Pick("death");
                if (c != null) PlayAt(pos, c);
                else if (dead != null && VoiceAvatar.Value)
                {
                    // without a death clip the avatar's own effort vocal stands in
                    try { dead.LabVoice("effort"); } catch (Exception) { }
                }
            }

            Bot killer = null;
            // kd starts at 20, so only bots closer than 20 m can be the killer.
            float kd = 20f;
            foreach (var b in bots)
            {
                if (b == dead || !_state.TryGetValue(b, out var s) || !s.WasAlive) continue;
                if (IsEnemy(b) == deadEnemy) continue; // only the other side can be the killer
                float d = (s.LastPos - pos).magnitude;
                if (d < kd && Fighting(b)) { kd = d; killer = b; }
            }
            if (killer != null && _state.TryGetValue(killer, out var ks))
            {
                // The kill line has SitChance odds; the later taunt needs both a passed roll and a
                // 40 percent draw, so with SitChance 60 about 24 percent of killers taunt.
                if (Roll()) Later(Rand(0.3f, 0.9f), () => Say(killer, ks, "kill", false));
                // the killer's taunt is its own roll, later and separate
                if (Roll() && _rng.Next(100) < 40) Later(Rand(2f, 4f), () => Say(killer, ks, "taunt", false));
            }

            foreach (var other in bots)
            {
                if (other == dead || other == killer || !_state.TryGetValue(other, out var os) || !os.WasAlive) continue;
                Vector3 seenFrom = os.LastPos;
                float d = (seenFrom - pos).magnitude;
                // Observers within 14 m with sight react; the killer already had its chance above
                // and is skipped here.
                if (d > 14f || !CanSee(seenFrom, pos)) continue;
                bool allyOfKiller = killer != null && IsEnemy(other) == IsEnemy(killer);
                // deadSide is true for bots on the dead bot's own side, who panic. The order of
                // the branches gives each bot at most one reaction.
                bool deadSide = IsEnemy(other) == deadEnemy;
                // Example with SitChance 60: a fighting ally of the killer assists with 0.6 x 0.5
                // = 30 percent odds, and on failure falls through to a witness roll rather than
                // panicking.
                if (allyOfKiller && Fighting(other) && Roll() && _rng.Next(100) < 50) Later(Rand(0.8f, 1.8f), () => Say(other, os, "assist", false));
                else if (deadSide && Roll() && _rng.Next(100) < 50) Later(Rand(0.5f, 1.4f), () => Say(other, os, "panic", false));
                else if (Roll()) Later(Rand(0.6f, 1.6f), () => Say(other, os, "witness", false));
            }
        }

        // A bot is free to chat when it is alive, not fleeing, not talking and not fighting.
        private static bool Calm(Bot b, State s)
        {
            if (s.Fleeing || s.InConvo != null || !s.WasAlive) return false;
            return !Fighting(b);
        }

        // --- Listeners and replies --------------------------------------

        // Who is in the room, how loud they are right now, and where.
        private static List<Listener> Listeners()
        {
            var listeners = new List<Listener>();
            try
            {
                if (Player.Head != null)
                {
                    float amp = 0f;
                    // The local player's loudness comes from Fusion's voice info only inside a
                    // server; alone it stays 0, so offline speech never starts a reply.
                    try { if (NetworkInfo.HasServer) amp = VoiceInfo.VoiceAmplitude; } catch (Exception) { }
                    listeners.Add(new Listener { Key = -1, Pos = Player.Head.position, Amp = amp });
                }
            }
            catch (Exception) { }
            // Remote players are only gathered inside a Fusion server.
            if (!NetworkInfo.HasServer) return listeners;
            try
            {
                var vm = VoiceInfo.VoiceManager;
                // copy first: the list edits itself whenever someone joins or leaves
                foreach (var p in NetworkPlayer.Players.ToArray())
                {
                    try
                    {
                        if (p == null || !p.HasRig || p.PlayerID == null) continue;
                        if (p.NetworkEntity != null && p.NetworkEntity.IsOwner) continue; // that copy is the player's own rig
                        if (NativeBots.IsBot(p.PlayerID)) continue; // a bot is not listening here
                        float amp = 0f;
                        try { var sp = vm != null ? vm.GetSpeaker(p.PlayerID) : null; if (sp != null) amp = sp.Amplitude; } catch (Exception) { }
                        // Keyed by SmallID so each player's Talker carries over between thinks.
                        listeners.Add(new Listener { Key = p.PlayerID.SmallID, Pos = p.RigRefs.Head.position, Amp = amp });
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception e) { LogOnce("listeners", e); }
            return listeners;
        }

        /// <summary>
        /// Speech tracking per listener key, kept across thinks and scenes.
        /// </summary>
        private static readonly Dictionary<int, Talker> _talkers = new Dictionary<int, Talker>();

        // When someone finishes a line within earshot, a nearby calm bot may reply.
        private static void TickPlayerTalk(List<Bot> bots, float now)
        {
            if (!PlayerTalk.Value || !VoiceOn.Value) return;
            var listeners = Listeners();
            if (listeners.Count == 0) return;
            // Replies reach at least 6 m even when the talking distance is set shorter.
            float range = Mathf.Max(ConvoRange.Value, 6f);

            var done = new List<Listener>();
            foreach (var l in listeners)
            {
                if (!_talkers.TryGetValue(l.Key, out var t)) { t = new Talker(); _talkers[l.Key] = t; }
                // A speaker is active while louder than 0.01; after 0.7 s of quiet the stretch
                // ends and counts as a finished line if it lasted 0.8 s. Example: heard from 3.0
                // to 4.2 s, then silent; the first think past 4.9 s ends it, and 1.2 s qualifies.
                if (l.Amp > 0.01f) { if (!t.Active) { t.Active = true; t.Start = now; } t.Last = now; }
                else if (t.Active && now - t.Last > 0.7f)
                {
                    t.Active = false;
                    if (t.Last - t.Start >= 0.8f) done.Add(l); // spoke for at least 0.8s, then stopped
                }
            }

            foreach (var bot in bots)
            {
                if (!_state.TryGetValue(bot, out var s) || !s.WasAlive || !Calm(bot, s)) continue;
                // A bot already playing a clip of its own is not interrupted.
                if (s.Audio != null && s.Audio.isPlaying) continue;
                Vector3 here;
                try { here = bot.Head.position; } catch (Exception) { continue; }
                if (now >= s.NextPlayerTalk)
                {
                    foreach (var l in done)
                    {
                        if ((l.Pos - here).magnitude > range) continue;
                        // One reply per bot for all lines finished this think, then 10 to 25 s
                        // before it may reply again.
                        s.NextPlayerTalk = now + Rand(10f, 25f);
                        // The reply rechecks aliveness and calm when it fires, since the bot may
                        // have started fighting or fleeing during the delay.
                        Later(Rand(0.6f, 1.6f), () => { try { if (bot.Alive && Calm(bot, s) && VoiceOn.Value) Say(bot, s, "convo", true); } catch (Exception e) { LogOnce("talkback", e); } });
                        break;
                    }
                }
                // A wave back toward whoever is directly in front, once in a while.
                if (now >= s.NextGreet && now >= s.NextPlayerTalk)
                {
                    foreach (var l in listeners)
                    {
                        if ((l.Pos - here).magnitude > 3.5f) continue;
                        s.NextGreet = now + Rand(40f, 90f);
                        Wave(bot, 1);
                        Later(1f, () => { try { if (bot.Alive && Calm(bot, s) && VoiceOn.Value) Say(bot, s, "convo", true); } catch (Exception e) { LogOnce("greetplayer", e); } });
                        break;
                    }
                }
            }
        }

        private static readonly List<Convo> _convos = new List<Convo>();

        // --- Bot conversations ------------------------------------------
        // Same-faction bots may walk up to a nearby quiet bot and talk; the one walking
        // up is the one that starts speaking once it gets close.
        private static void TickConversations(List<Bot> bots, float now)
        {
            // Running conversations are stepped first; those that are over are ended.
            for (int i = _convos.Count - 1; i >= 0; i--)
            {
                var c = _convos[i];
                // Finished conversations are removed walking backwards so RemoveAt keeps indices
                // valid; running ones keep stepping even with conversations switched off, ending
                // on their own terms.
                if (!StepConvo(c, now)) { EndConvo(c, now); _convos.RemoveAt(i); }
            }
            if (!ConvoOn.Value || !VoiceOn.Value) return;
            foreach (var bot in bots)
            {
                if (!_state.TryGetValue(bot, out var s) || !Calm(bot, s) || now < s.NextConvo) continue;
                // The next try is set before the chance roll, so a failed roll still waits 20 to
                // 50 s.
                s.NextConvo = now + Rand(20f, 50f);
                if (_rng.NextDouble() * 100.0 > ConvoChance.Value) { continue; }
                // Walking up widens the partner search to 12 m; otherwise a partner must already
                // be within talking distance.
                float range = ConvoWalk.Value ? 12f : ConvoRange.Value;
                Bot partner = null; float pd = range;
                foreach (var other in bots)
                {
                    if (other == bot || !_state.TryGetValue(other, out var os) || !Calm(other, os)) continue;
                    if (IsEnemy(other) != IsEnemy(bot)) continue;
                    // The nearest calm bot on the same side wins, measured between the LastPos
                    // values TickSituation wrote this think.
                    float d = (os.LastPos - s.LastPos).magnitude;
                    if (d < pd) { pd = d; partner = other; }
                }
                if (partner == null) continue;
                var c = new Convo
                {
                    A = bot, B = partner,
                    Turns = _rng.Next(4, 9), Started = now, Approaching = pd > ConvoRange.Value,
                    Next = now,
                };
                // Both bots are marked, which makes neither calm, so no other conversation can
                // pick them.
                s.InConvo = c; _state[partner].InConvo = c;
                _convos.Add(c);
                if (c.Approaching) WalkTo(bot, _state[partner].LastPos);
            }
        }

        // Sends a bot toward the floor under a head position.
        private static void WalkTo(Bot bot, Vector3 headPos)
        {
            if (_fNav == null) return;
            try
            {
                var nav = _fNav.GetValue(bot) as Navigator;
                if (nav == null) return;
                // Head height less 1.6 m is used when no floor is found within 4 m below the head.
                Vector3 feet = headPos;
                feet.y -= 1.6f;
                if (Physics.Raycast(headPos, Vector3.down, out var hit, 4f, ~0, QueryTriggerInteraction.Ignore)) feet = hit.point;
                nav.SetGoal(feet);
            }
            catch (Exception e) { LogOnce("walkto", e); }
        }

        // One step of a conversation; false once it is over.
        private static bool StepConvo(Convo c, float now)
        {
            if (c.A == null || c.B == null) return false;
            if (!_state.TryGetValue(c.A, out var sa) || !_state.TryGetValue(c.B, out var sb)) return false;
            // A conversation ends when either bot is gone, dead, fleeing or fighting, after 90 s
            // in all, after 12 s of approach, or once they drift more than 3 m past talking
            // distance.
            if (!sa.WasAlive || !sb.WasAlive || sa.Fleeing || sb.Fleeing || Fighting(c.A) || Fighting(c.B)) return false;
            if (now - c.Started > 90f) return false;
            float apart = (sa.LastPos - sb.LastPos).magnitude;

            if (c.Approaching)
            {
                if (now - c.Started > 12f) return false;
                if (apart > ConvoRange.Value) return true;
                // arrived: both wave, then the talking starts
                c.Approaching = false;
                Wave(c.A, 1);
                Later(0.8f, () => Wave(c.B, 1));
                c.Next = now + 1.8f;
                return true;
            }

            if (apart > ConvoRange.Value + 3f) return false;
            if (now < c.Next) return true;
            if (c.Turn >= c.Turns) return false;

            bool firstSpeaks = c.Turn % 2 == 0;
            var speaker = firstSpeaks ? c.A : c.B;
            var ss = firstSpeaks ? sa : sb;
            c.Turn++;
            // Turn is counted before the line is chosen, so the opener never laughs; from the
            // second line a quarter of lines are laughs, otherwise convo clips if any loaded, else
            // idle. If that says nothing idle is tried, and silence ends the conversation.
            string cat = c.Turn > 1 && _rng.Next(100) < 25 ? "laugh" : _clipsBy.ContainsKey("convo") ? "convo" : "idle";
            bool said = Say(speaker, ss, cat, true);
            if (!said) said = Say(speaker, ss, "idle", true);
            if (!said) return false;
            // The next line waits for this one to finish plus a 0.4 to 1.3 s pause: LastLen 2.5 s
            // gives a gap of 2.9 to 3.8 s.
            c.Next = now + ss.LastLen + Rand(0.4f, 1.3f);
            return true;
        }

        /// <summary>
        /// Frees both bots for new conversations; only one that used all its turns ends with A
        /// waving.
        /// </summary>
        private static void EndConvo(Convo c, float now)
        {
            if (c.A != null && _state.TryGetValue(c.A, out var sa)) sa.InConvo = null;
            if (c.B != null && _state.TryGetValue(c.B, out var sb)) sb.InConvo = null;
            // a conversation that ran its course ends with a wave
            if (c.Turn >= c.Turns && c.Turns > 0) Wave(c.A, 1);
        }

        /// <summary>
        /// Bot.running, looked up the first time the docile preset needs it.
        /// </summary>
        private static FieldInfo _fRunning;
        // Horror bots are steered at a point through Doppel's own navigator while in
        // Brain mode.
        private static void HorrorGoal(Bot bot, Vector3 target)
        {
            try
            {
                if (bot.mode != Bot.Mode.Brain) bot.SetMode(Bot.Mode.Brain);
                if (_fNav != null)
                    (_fNav.GetValue(bot) as Navigator)?.SetGoal(target);
            }
            catch (Exception e) { LogOnce("horrorgoal", e); }
        }

        /// <summary>
        /// Drives a bot at the local player through mode switches. A swing is phase 1, held in
        /// Normal for the wind-up, then phase 2 in Punch for 2.5 s or 4 s on Rabid, then back to
        /// Brain; phases advance on every think regardless of the decision timer. Between swings
        /// each decision either jumpscares, starts a wind-up, rushes in Fight mode, feints in
        /// Normal or walks toward the player in Brain. Fleeing or talking bots are skipped, and
        /// with the enemies-only option so are friendly bots.
        /// </summary>
        private static void TickHorror(Bot bot, State s, float now)
        {
            if (!HorrorOn.Value || s.Fleeing || s.InConvo != null) return;
            try
            {
                bool isEnemy = false;
                try { isEnemy = bot.enemy; } catch (Exception) { }
                if (HorrorEnemies.Value && !isEnemy) return;
                if (Player.Head == null) return;

                // Preset 1 is neither docile nor rabid and gets the middle values below; 3 or more
                // acts as rabid.
                bool docile = HorrorPreset.Value == 0;  // preset 0: walks, hesitates, mostly feints
                bool rabid = HorrorPreset.Value >= 2;   // back-to-back swings, almost every one real
                Vector3 p = Player.Head.position;
                float dist = Vector3.Distance(bot.Head.position, p);

                // Each swing is a wind-up, the blow, and then a recovery before the next.
                if (s.HPhase == 1)                      // winding up: hold the goal, then strike
                {
                    if (now < s.HUntil) return;
                    if (s.HMiss) { s.HPhase = 0; bot.SetMode(Bot.Mode.Brain); return; }
                    s.HPhase = 2;
                    s.HUntil = now + (rabid ? 4f : 2.5f);
                    bot.SetMode(Bot.Mode.Punch);
                    return;
                }
                if (s.HPhase == 2)                      // mid-swing: let it finish
                {
                    if (now >= s.HUntil) { s.HPhase = 0; bot.SetMode(Bot.Mode.Brain); }
                    return;
                }
                // Docile bots have running forced off every think, if the field exists and is a
                // bool.
                if (docile) { if (_fRunning == null) _fRunning = AccessTools.Field(typeof(Bot), "running"); if (_fRunning != null && _fRunning.FieldType == typeof(bool)) _fRunning.SetValue(bot, false); }
                if (now < s.HNext) return;              // time between decisions

                // Decisions come every 0.25 to 0.6 s on Rabid, 0.65 to 1.8 s on Neutral and 1.04
                // to 2.88 s on Docile.
                s.HNext = rabid ? now + Rand(0.25f, 0.6f) : now + Rand(0.65f, 1.8f) * (docile ? 1.6f : 1f);
                float range = docile ? 9f : rabid ? 3f : 7f;         // beyond this it may close the gap
                float sprint = docile ? 0f : rabid ? 1f : 0.22f;     // chance to close the distance instead of stalking
                float swing = docile ? 9f : rabid ? 1.5f : 4f;       // seconds between real swings
                float attack = docile ? 0.15f : rabid ? 0.7f : 0.25f;
                float miss = docile ? 0.7f : rabid ? 0f : 0.25f;     // chance a wind-up ends without a blow
                float windup = docile ? 1.4f : rabid ? 0.35f : 0.8f;

                // The preset just swaps Doppel's own Brain / Punch / Normal behaviours, so
                // the bot's real animations do the lunging rather than scripted jerks.

                // A bot closes to a scare line and then rushes at it all at once.
                if (HorrorScare.Value && dist < 5f && dist > 2.5f && now - s.HScareAt >= 30f)
                {
                    s.HScareAt = now;
                    bot.SetMode(Bot.Mode.Fight);
                    if (VoiceOn.Value) Say(bot, s, "taunt", true);
                }
                else if (dist < 2.15f && now - s.HLastAttack >= swing && _rng.NextDouble() < attack)
                {
                    // A real swing needs under 2.15 m, the preset's gap since the last one and its
                    // attack roll. Example on Neutral: at most one every 4 s, taken on a quarter
                    // of eligible decisions, and a quarter of those end the wind-up without a
                    // blow.
                    s.HLastAttack = now;
                    // The wind-up holds the bot in Normal mode; the blow is Punch mode.
                    s.HPhase = 1;
                    s.HUntil = now + windup;
                    s.HMiss = _rng.NextDouble() < miss;
                    bot.SetMode(Bot.Mode.Normal);
                }
                else if (dist > range && _rng.NextDouble() < sprint)
                {
                    // Closing the gap is Fight mode's own end-stage, not a scripted sprint.
                    bot.SetMode(Bot.Mode.Fight);
                }
                else if (!rabid && dist < 4f && _rng.NextDouble() < (docile ? 0.5 : 0.3))
                {
                    // the calmer presets feint now and then
                    bot.SetMode(Bot.Mode.Normal);
                }
                else
                {
                    // The player's head less 1.5 m, roughly their feet, as the walk target.
                    Vector3 rough = p - Vector3.up * 1.5f;
                    HorrorGoal(bot, rough);
                }
            }
            catch (Exception e) { LogOnce("horror", e); }
        }

        // --- Running from bigger beings ---------------------------------
        private static void TickFlee(Bot bot, State s, float now)
        {
            if (!FleeOn.Value) { EndFlee(bot, s, true); return; }
            bool enemy = false;
            try { enemy = bot.enemy; } catch (Exception) { }
            if (enemy && !FleeEnemies.Value) { EndFlee(bot, s, true); return; }
            bool brain = false;
            try { brain = bot.mode == Bot.Mode.Brain; } catch (Exception) { }
            // a bot in Brain mode of its own accord is left alone unless that is wanted
            if (brain && !s.Switched && !FleeBrain.Value) { EndFlee(bot, s, true); return; }

            Vector3 here;
            try { here = bot.Head.position; } catch (Exception) { return; }
            // A threat must be at least the ratio times this bot's height, and never below 1.01
            // times. Example: a 1.7 m bot with ratio 1.25 flees from beings 2.125 m or taller
            // within FleeRange.
            float bigger = s.Height * Mathf.Max(1.01f, FleeRatio.Value);
            float range = FleeRange.Value;
            float best = float.MaxValue;
            Entity? threat = null;
            foreach (var e in _entities)
            {
                if (e.Bot == bot || e.Head == null) continue;
                if (e.IsPlayer && !FleePlayer.Value) continue;
                if (!e.IsPlayer && !FleeBots.Value) continue;
                if (e.Height < bigger) continue;
                float d = (e.Head.position - here).magnitude;
                if (d <= range && d < best) { best = d; threat = e; }
            }

            if (threat.HasValue)
            {
                var t = threat.Value;
                s.LastThreat = now;
                s.ThreatPos = t.Head.position;
                s.ThreatName = t.Name;
                if (!s.Fleeing)
                {
                    s.Fleeing = true;
                    s.Shouted = false;
                    if (FleeShout.Value && VoiceOn.Value) { Say(bot, s, "panic", true); s.Shouted = true; }
                }
                // PrevMode is captured only when the bot was not already in Brain, so EndFlee puts
                // a mode back only after a switch it caused.
                if (FleeSwitchMode.Value && !s.Switched)
                {
                    try
                    {
                        if (bot.mode != Bot.Mode.Brain)
                        {
                            s.PrevMode = bot.mode;
                            s.Switched = true;
                            bot.SetMode(Bot.Mode.Brain);
                        }
                    }
                    catch (Exception) { }
                }
                if (now >= s.NextPush)
                {
                    s.NextPush = now + 2f;
                    PushAway(bot, s, here, t.Head.position);
                }
            }
            else if (s.Fleeing && now - s.LastThreat > 4f)
            {
                // Flight lasts until 4 s after the last sighting; this end keeps the current
                // navigation goal, while a forced end clears it.
                EndFlee(bot, s, false);
            }
        }

        /// <summary>
        /// Plays the wave gesture n times. A bot that was in Normal is left as it is; any other
        /// mode is put back after 0.35 + 0.7n + 0.4 s, 1.45 s for one wave, but only if the bot is
        /// then alive and in Normal.
        /// </summary>
        private static void Wave(Bot b, int n)
        {
            if (b == null) return;
            Bot.Mode prev;
            try { prev = b.mode; } catch (Exception) { return; }
            try { b.LabWave(n); } catch (Exception) { return; }
            if (prev == Bot.Mode.Normal) return;
            // once the wave is over, a bot left in Normal mode gets its old mode back
            Later(0.35f + n * 0.7f + 0.4f, () =>
            {
                try { if (b.Alive && b.mode == Bot.Mode.Normal) b.SetMode(prev); } catch (Exception) { }
            });
        }

        /// <summary>
        /// Nothing happens unless the bot is fleeing or was switched. A forced end also clears the
        /// navigator goal of a fleeing bot, and the mode saved at the switch is put back only if
        /// the bot is alive and still in Brain.
        /// </summary>
        private static void EndFlee(Bot bot, State s, bool force)
        {
            if (!s.Fleeing && !s.Switched) return;
            bool wasFleeing = s.Fleeing;
            s.Fleeing = false;
            if (wasFleeing && force && _fNav != null)
            {
                try { (_fNav.GetValue(bot) as Navigator)?.Clear(); } catch (Exception) { }
            }
            if (s.Switched)
            {
                s.Switched = false;
                try { if (bot.Alive && bot.mode == Bot.Mode.Brain) bot.SetMode(s.PrevMode); } catch (Exception) { }
            }
        }

        // Of a few random reachable places around the bot, it heads for the one furthest
        // from the threat.
        private static void PushAway(Bot bot, State s, Vector3 here, Vector3 threat)
        {
            if (_fNav == null) return;
            try
            {
                var nav = _fNav.GetValue(bot) as Navigator;
                if (nav == null) return;
                // Feet are the head less standing height. Of eight tries at Navigator.RandomPlace,
                // failed ones are skipped, and with none found the current goal is kept.
                Vector3 feet = here - Vector3.up * s.Height;
                Vector3 best = Vector3.zero;
                float bestDist = -1f;
                bool found = false;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 place = Vector3.zero;
                    if (!Navigator.RandomPlace(feet, 7f, 16f, ref place)) continue;
                    float d = (place - threat).magnitude;
                    if (d > bestDist) { bestDist = d; best = place; found = true; }
                }
                if (found) nav.SetGoal(best);
            }
            catch (Exception e) { LogOnce("push", e); }
        }

        // --- Climbing onto other beings ---------------------------------
        private static void TickClimb(Bot bot, State s, float now)
        {
            if (!ClimbOn.Value || _mClimb == null || now < s.NextClimb) return;
            if (s.Fleeing) return;
            Vector3 head;
            try { head = bot.Head.position; } catch (Exception) { return; }
            Vector3 feet = head - Vector3.up * s.Height;
            float min = Tuning.F("climb.min", 1.2f);
            float max = Tuning.F("climb.max", 2.5f);
            float reach = ClimbReach.Value;
            foreach (var e in _entities)
            {
                if (e.Bot == bot || e.Head == null) continue;
                if (e.IsPlayer && !ClimbOnPlayer.Value) continue;
                if (!e.IsPlayer && !ClimbOnBots.Value) continue;
                Vector3 flat = e.Head.position - head;
                flat.y = 0f;
                if (flat.magnitude > reach) continue;
                float rise = e.Head.position.y - feet.y;
                if (rise < min || rise > max + 0.5f) continue;
                s.NextClimb = now + ClimbCooldown.Value;
                // The direction passed is horizontal, toward the other being.
                try { _mClimb.Invoke(bot, new object[] { flat.normalized }); } catch (Exception ex) { LogOnce("climb", ex); }
                return;
            }
        }

        // --- Map spawning -----------------------------------------------
        private static readonly List<Transform> _spawnPoints = new List<Transform>();
        /// <summary>
        /// Pending spawns as position and enemy flag, taken one at a time by SpawnTick.
        /// </summary>
        private static readonly Queue<KeyValuePair<Vector3, bool>> _queue = new Queue<KeyValuePair<Vector3, bool>>();
        /// <summary>
        /// Bots waiting for a random size, with the Time.time to apply it; Think drains it.
        /// </summary>
        private static readonly List<KeyValuePair<Bot, float>> _resize = new List<KeyValuePair<Bot, float>>();
        private static bool _spawnScanned;
        /// <summary>
        /// True from a spawn call until its callback runs, it fails, or 8 s pass (_busyUntil).
        /// </summary>
        private static bool _busy;
        private static float _busyUntil;
        private static float _nextSpawn;
        /// <summary>
        /// When auto-populate should run this scene, or -1 for none pending.
        /// </summary>
        private static float _autoAt = -1f;
        /// <summary>
        /// The operator notice is shown once per run.
        /// </summary>
        private static bool _clientNoticeShown;
        /// <summary>
        /// Game-pallet avatar barcodes, gathered on first use.
        /// </summary>
        private static List<string> _slzAvatars;

        /// <summary>
        /// Words marking a spawn-like name as something other than a place for a person; a name
        /// containing "player" is kept regardless.
        /// </summary>
        private static readonly string[] _reject =
            { "enemy", "npc", "item", "crate", "gun", "ammo", "pool", "zombie", "mob", "loot", "vehicle", "prop", "particle", "fx", "audio", "ai" };

        // Anything named like a spawn point; player spawns are preferred when the map has any.
        private static void ScanSpawnPoints()
        {
            _spawnScanned = true;
            _spawnPoints.Clear();
            try
            {
                var playerSpawns = new List<Transform>();
                var otherSpawns = new List<Transform>();
                // Every loaded, active transform in the scene is checked by name.
                foreach (var t in Object.FindObjectsOfType<Transform>())
                {
                    if (t == null) continue;
                    string n = t.name.ToLowerInvariant();
                    if (!n.Contains("spawn") && !n.Contains("playerstart")) continue;
                    // Example: "EnemySpawner" is rejected, "PlayerSpawn" and "playerstart_1" are
                    // player spawns, and "SpawnPoint_A" is another spawn.
                    if (_reject.Any(r => n.Contains(r) && !n.Contains("player"))) continue;
                    if (n.Contains("player") || n.Contains("playerstart")) playerSpawns.Add(t); else otherSpawns.Add(t);
                }
                // Only player spawns are used when any exist; the other kind is only a fallback.
                _spawnPoints.AddRange(playerSpawns.Count > 0 ? playerSpawns : otherSpawns);
                MelonLogger.Msg("[DoppelExtras] Spawn points: " + _spawnPoints.Count + (_spawnPoints.Count > 0
                    ? " (e.g. " + string.Join(", ", _spawnPoints.Take(4).Select(x => x.name)) + ")"
                    : " - will fall back to your position"));
            }
            catch (Exception e) { MelonLogger.Warning("[DoppelExtras] spawn scan: " + e.Message); }
        }

        /// <summary>
        /// Random spawn position: up to 8 draws for a transform still alive, else 2 m in front of
        /// the player's head, or the world origin without a head. The point then moves up to 1.25 m
        /// on each horizontal axis, spreading bots queued at the same spawn.
        /// </summary>
        private static Vector3 PickSpawn(out Vector3 forward)
        {
            if (!_spawnScanned) ScanSpawnPoints();
            Transform pick = null;
            for (int i = 0; i < 8 && pick == null && _spawnPoints.Count > 0; i++)
            {
                var t = _spawnPoints[_rng.Next(_spawnPoints.Count)];
                if (t != null) pick = t;
            }
            Vector3 pos;
            if (pick != null)
            {
                pos = pick.position;
                forward = Vector3.ProjectOnPlane(pick.forward, Vector3.up);
            }
            else
            {
                pos = Player.Head != null ? Player.Head.position + Player.Head.forward * 2f : Vector3.zero;
                forward = Vector3.forward;
            }
            Vector2 jitter = new Vector2((float)_rng.NextDouble() - 0.5f, (float)_rng.NextDouble() - 0.5f) * 2.5f;
            pos += new Vector3(jitter.x, 0f, jitter.y);
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward = Quaternion.Euler(0f, (float)_rng.NextDouble() * 360f, 0f) * Vector3.forward;
            return pos;
        }

        // Alone or hosting anyone may spawn; in someone else's lobby only an operator or owner.
        private static bool CanSpawn()
        {
            try
            {
                if (!NetworkInfo.HasServer || NetworkInfo.IsHost) return true;
                var me = PlayerIDManager.LocalID;
                // The permission level is stored as text in the player's metadata and parsed into
                // the enum; Operator and anything above it pass.
                if (me != null && me.Metadata.IsValid
                    && Enum.TryParse(me.Metadata.PermissionLevel.GetValue(), out PermissionLevel level)
                    && level >= PermissionLevel.OPERATOR)
                {
                    if (!_clientNoticeShown)
                    {
                        _clientNoticeShown = true;
                        Notify("Bots you spawn as " + level + " are shared only with players who have Doppel. Only a host can make them real Fusion players.");
                    }
                    return true;
                }
            }
            catch (Exception e) { LogOnce("canspawn", e); }
            // Any failure to read the permission also ends here and refuses.
            Notify("Spawning in a Fusion lobby needs the Operator or Owner role.");
            return false;
        }

        /// <summary>
        /// Queues count bots at random spawn points, each an enemy with EnemyPercent odds when
        /// enemies are on. Example: 5 bots at 25 percent give 1.25 enemies on average.
        /// </summary>
        internal static void QueueSpawn(int count)
        {
            if (!MapSpawnOn.Value) { Notify("Map spawning is off."); return; }
            if (!CanSpawn()) return;
            for (int i = 0; i < count; i++)
            {
                bool enemy = SpawnEnemies.Value && _rng.Next(100) < EnemyPercent.Value;
                Vector3 pos = PickSpawn(out _);
                _queue.Enqueue(new KeyValuePair<Vector3, bool>(pos, enemy));
            }
        }

        /// <summary>
        /// One bot per known spawn point, at its exact position without the random offset.
        /// </summary>
        internal static void QueueAtEverySpawn()
        {
            if (!MapSpawnOn.Value) { Notify("Map spawning is off."); return; }
            if (!CanSpawn()) return;
            if (!_spawnScanned) ScanSpawnPoints();
            foreach (var t in _spawnPoints.ToList())
            {
                if (t == null) continue;
                bool enemy = SpawnEnemies.Value && _rng.Next(100) < EnemyPercent.Value;
                _queue.Enqueue(new KeyValuePair<Vector3, bool>(t.position, enemy));
            }
        }

        // One spawn at a time, a second apart; a spawn that never reports back is given up
        // on after eight seconds.
        private static void SpawnTick(float now)
        {
            // The one-shot auto-populate fires here and rechecks both options, which may have
            // changed since load.
            if (_autoAt >= 0f && now >= _autoAt)
            {
                _autoAt = -1f;
                if (AutoPopulate.Value && MapSpawnOn.Value) QueueSpawn(AutoCount.Value);
            }
            // A call that has not reported back after 8 s stops blocking the queue.
            if (_busy && now > _busyUntil) _busy = false;
            if (_busy || _queue.Count == 0 || now < _nextSpawn) return;
            var next = _queue.Dequeue();
            _busy = true;
            _busyUntil = now + 8f;
            _nextSpawn = now + 1f;
            SpawnAt(next.Key, next.Value);
        }

        /// <summary>
        /// Spawns one bot on the ground under a queued point, found by a 20 m downward ray from 1.5
        /// m above it. With BotManager.SpawnAt bound it is called with a callback; otherwise the
        /// rig is made with BotRig.Create and the bot is built and registered by hand. Each path
        /// clears _busy when it finishes or fails.
        /// </summary>
        private static void SpawnAt(Vector3 point, bool enemy)
        {
            // With neither spawn route bound, _busy is released so the queue is not held for 8 s.
            if (_fBots == null && _mSpawnAt == null) { _busy = false; return; }
            try
            {
                Vector3 ground = point;
                if (Physics.Raycast(point + Vector3.up * 1.5f, Vector3.down, out var hit, 20f, ~0, QueryTriggerInteraction.Ignore)) ground = hit.point;
                Vector3 facing = Quaternion.Euler(0f, (float)_rng.NextDouble() * 360f, 0f) * Vector3.forward;

                if (_mSpawnAt != null)
                {
                    Action<Bot> made = bot =>
                    {
                        _busy = false;
                        if (bot == null) return;
                        // A bot given a game-pallet avatar got its random size there, so the
                        // deferred resize is skipped; if that fails it falls through to the
                        // resize.
                        if (SlzAvatar.Value && ApplySlzAvatar(bot.rig)) return;
                        // Random size waits 2.5 s and is applied by Think once the skeleton has
                        // settled.
                        if (RandomSizes.Value) _resize.Add(new KeyValuePair<Bot, float>(bot, Time.time + 2.5f));
                    };
                    _mSpawnAt.Invoke(null, new object[] { enemy, ground, facing, made });
                    return;
                }

                // Without BotManager.SpawnAt the rig is built and registered by hand.
                float yaw = Recorder.Yaw(facing);
                BotRig.Create(ground, facing, rig =>
                {
                    try
                    {
                        _busy = false;
                        if (rig == null) return;
                        if (enemy)
                        {
                            // An enemy gets a child object named BotEnemyMark before the Bot is
                            // built from the rig.
                            var mark = new GameObject("BotEnemyMark");
                            mark.transform.SetParent(rig.transform, false);
                        }
                        var bot = new Bot(rig, yaw);
                        var registry = _fBots.GetValue(null) as Dictionary<IntPtr, Bot>;
                        // The registry is keyed by the rig's native pointer.
                        if (registry != null) registry[rig.Pointer] = bot;
                        bool slz = SlzAvatar.Value && ApplySlzAvatar(rig);
                        if (!slz)
                        {
                            if (RandomSizes.Value) ApplyRandomSize(rig);
                            else BotRig.CopyPlayerAvatar(rig, null);
                        }
                        if (enemy) bot.SetMode(Bot.Mode.Brain);
                        Spawnables.Notify((enemy ? "Enemy bot" : "Bot") + " spawned at map spawn");
                    }
                    catch (Exception ex)
                    {
                        _busy = false;
                        LogOnce("spawn-callback", ex);
                    }
                });
            }
            catch (Exception e)
            {
                _busy = false;
                LogOnce("spawn", e);
            }
        }

        // Avatar barcodes from the game's own SLZ.BONELAB pallets, gathered once.
        private static List<string> SlzAvatarList()
        {
            // An empty result is not reused, so a later call searches the warehouse again.
            if (_slzAvatars != null && _slzAvatars.Count > 0) return _slzAvatars;
            var list = new List<string>();
            try
            {
                var warehouse = AssetWarehouse.Instance;
                if (warehouse != null)
                {
                    foreach (var crate in warehouse.GetCrates<AvatarCrate>(null))
                    {
                        try
                        {
                            string pallet = crate.Pallet != null ? crate.Pallet.Barcode.ID : "";
                            if (pallet.StartsWith("SLZ.BONELAB", StringComparison.OrdinalIgnoreCase)) list.Add(crate.Barcode.ID);
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception e) { LogOnce("slzlist", e); }
            _slzAvatars = list;
            return list;
        }

        /// <summary>
        /// Puts a random game-pallet avatar on the rig, scaled uniformly by a roll between the size
        /// limits when random sizes are on, kept within 0.5 to 2. Returns false when the list is
        /// empty or the call fails, so callers use another avatar.
        /// </summary>
        private static bool ApplySlzAvatar(RigManager rig)
        {
            try
            {
                var list = SlzAvatarList();
                if (list.Count == 0)
                {
                    LogOnce("slznone", new Exception("No SLZ avatars found; using your avatar."));
                    return false;
                }
                string barcode = list[_rng.Next(list.Count)];
                float scale = RandomSizes.Value ? Rand(Mathf.Min(SizeMin.Value, SizeMax.Value), Mathf.Max(SizeMin.Value, SizeMax.Value)) : 1f;
                scale = Mathf.Clamp(scale, 0.5f, 2f);
                BotRig.UseAvatar(rig, barcode, new Vector3(scale, scale, scale), null);
                return true;
            }
            catch (Exception e)
            {
                LogOnce("slzavatar", e);
                return false;
            }
        }

        // The scale is chosen so the avatar ends up the rolled multiple of a 1.7 m person.
        private static void ApplyRandomSize(RigManager rig)
        {
            try
            {
                // The avatar comes from the rig itself when game-pallet avatars are chosen,
                // otherwise from the player's rig; with no barcode the player's avatar is copied
                // unscaled.
                var source = SlzAvatar.Value ? rig : Player.RigManager;
                string barcode = BotRig.AvatarOf(source);
                if (string.IsNullOrEmpty(barcode))
                {
                    BotRig.CopyPlayerAvatar(rig, null);
                    return;
                }
                float roll = Rand(Mathf.Min(SizeMin.Value, SizeMax.Value), Mathf.Max(SizeMin.Value, SizeMax.Value));
                float wantHeight = Mathf.Clamp(1.7f * roll, 0.8f, 2.6f);
                float baseHeight = 0f;
                try
                {
                    var av = source._avatar;
                    if (av != null) baseHeight = av.height;
                }
                catch (Exception) { }
                // Example: a roll of 1.2 wants 2.04 m, so a 1.7 m base scales by 1.2 and a 1.85 m
                // base by about 1.10. Without a sane base height the roll itself is the scale,
                // within 0.5 to 2.
                float scale = Sane(baseHeight) ? Mathf.Clamp(wantHeight / baseHeight, 0.3f, 3f) : Mathf.Clamp(roll, 0.5f, 2f);
                if (float.IsNaN(scale) || float.IsInfinity(scale)) scale = 1f;
                BotRig.UseAvatar(rig, barcode, new Vector3(scale, scale, scale), null);
            }
            catch (Exception e)
            {
                LogOnce("size", e);
                try { BotRig.CopyPlayerAvatar(rig, null); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Rerolls the size of every bot at once, dead or alive.
        /// </summary>
        internal static void ResizeAllBots()
        {
            foreach (var b in Bots())
            {
                try { ApplyRandomSize(b.rig); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Queues one bot 2 m in front of the player's head; it skips the map-spawning switch but
        /// not the permission check.
        /// </summary>
        internal static void QueueHere(bool enemy)
        {
            if (!CanSpawn()) return;
            Vector3 pos = Player.Head != null ? Player.Head.position + Player.Head.forward * 2f : Vector3.zero;
            _queue.Enqueue(new KeyValuePair<Vector3, bool>(pos, enemy));
        }

        // --- Despawning -------------------------------------------------
        private static float _forceCleanupAt = -1f;

        /// <summary>
        /// Runs the forced despawn pass once its time comes; real time since startup keeps counting
        /// while the game's time scale is zero.
        /// </summary>
        private static void FixesTick()
        {
            if (_forceCleanupAt > 0f && Time.realtimeSinceStartup >= _forceCleanupAt)
            {
                _forceCleanupAt = -1f;
                try { ForceCleanup(); }
                catch (Exception e) { MelonLogger.Warning("[DoppelExtras] Forced cleanup failed: " + e); }
            }
        }

        // Reflection wraps what the called method threw; the inner message is the useful one.
        private static string Unwrap(Exception e)
        {
            while (e is TargetInvocationException tie && tie.InnerException != null) e = tie.InnerException;
            // Example: a Bot.Remove that threw inside Invoke reports its own message instead of
            // the generic invocation one.
            return e.Message;
        }

        // A copy of the registry, so the removals below never edit the collection being walked.
        private static List<KeyValuePair<IntPtr, Bot>> SnapshotBots()
        {
            var map = new List<KeyValuePair<IntPtr, Bot>>();
            try
            {
                // BotManager.bots is static and read with a null target; null bots are skipped.
                var got = _fBots != null ? _fBots.GetValue(null) as Dictionary<IntPtr, Bot> : null;
                if (got != null)
                    foreach (var kv in got) if (kv.Value != null) map.Add(kv);
            }
            catch (Exception) { }
            return map;
        }

        // BotManager keeps a queue of pending spawns and a flag saying one is running; a
        // job that died mid-flight leaves them set, so both are cleared around every removal.
        private static void ClearPendingSpawns()
        {
            try
            {
                var qf = typeof(BotManager).GetField("toMake", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // Both fields are read as static; a missing field, or a queue type without a
                // parameterless Clear, is skipped.
                var obj = qf != null ? qf.GetValue(null) : null;
                if (obj != null)
                {
                    var clear = obj.GetType().GetMethod("Clear", Type.EmptyTypes);
                    if (clear != null) clear.Invoke(obj, null);
                }
                var sf = typeof(BotManager).GetField("spawning", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (sf != null && sf.FieldType == typeof(bool)) sf.SetValue(null, false);
            }
            catch (Exception) { }
        }

        // Removes every bot: Doppel's own RemoveAllBots first, then each bot's own Remove,
        // and a forced cleanup shortly after for any that survived. Errors are logged.
        internal static void DespawnAll()
        {
            try
            {
                var map = SnapshotBots();
                MelonLogger.Msg("[DoppelExtras] Despawn: " + map.Count + " bot(s) registered.");

                // The mod's own queue and busy flag go first, so no queued spawn starts during the
                // removal.
                _queue.Clear();
                _busy = false;
                ClearPendingSpawns();
                try { BotManager.RemoveAllBots(); }
                catch (Exception e) { MelonLogger.Warning("[DoppelExtras] Despawn: RemoveAllBots threw: " + Unwrap(e)); }

                // RemoveAllBots can stop partway through, so each bot is removed on its own too.
                foreach (var kv in map)
                {
                    try
                    {
                        // Remove is found on the bot's runtime type, public or not, static or
                        // instance, taking no parameters.
                        var rem = kv.Value?.GetType().GetMethod("Remove", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                        if (rem != null) rem.Invoke(rem.IsStatic ? null : kv.Value, null);
                    }
                    catch (Exception e) { MelonLogger.Warning("[DoppelExtras] Despawn: Bot.Remove threw: " + Unwrap(e)); }
                }
                // The fake Fusion players are dropped too.
                NativeBots.Clear();
                // A bot whose removal stopped partway is still in the registry: check again
                // shortly and take the body out by hand.
                _forceCleanupAt = Time.realtimeSinceStartup + 1.5f;
            }
            catch (Exception e) { MelonLogger.Error("[DoppelExtras] Despawn failed: " + e); }
        }

        /// <summary>
        /// Second pass 1.5 s after a despawn: each bot still registered has its rig object
        /// destroyed and its registry entry removed, and the bodies destroyed are counted in the
        /// log.
        /// </summary>
        private static void ForceCleanup()
        {
            var map = SnapshotBots();
            if (map.Count == 0) { MelonLogger.Msg("[DoppelExtras] Despawn: all bots removed."); return; }
            MelonLogger.Warning("[DoppelExtras] Despawn: " + map.Count + " bot(s) survived the normal removal, forcing it.");
            var dict = _fBots != null ? _fBots.GetValue(null) as Dictionary<IntPtr, Bot> : null;

            int removed = 0;
            foreach (var kv in map)
            {
                try
                {
                    var rig = kv.Value.rig;
                    if (rig != null && rig.gameObject != null) { Object.Destroy(rig.gameObject); removed++; }
                    if (dict != null && dict.ContainsKey(kv.Key)) dict.Remove(kv.Key);
                }
                catch (Exception e) { MelonLogger.Warning("[DoppelExtras] Despawn: forced removal threw: " + Unwrap(e)); }
            }
            MelonLogger.Msg("[DoppelExtras] Despawn: force-destroyed " + removed + " bot body(ies).");
        }

        // --- Vehicle and crouch use, through Doppel's own tuning ---------
        // tuning.txt lives in the folder Doppel's Lab class reports as its Folder; the
        // UserData folder is the fallback when that cannot be read.
        private static string TuningPath()
        {
            try
            {
                // Lab is looked up by name in Doppel's assembly and its static Folder property
                // read.
                var t = typeof(Bot).Assembly.GetType("ThirdEyeBonelabMod.Bots.Lab");
                var f = t != null ? t.GetProperty("Folder", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) : null;
                string folder = f != null ? f.GetValue(null) as string : null;
                if (!string.IsNullOrEmpty(folder)) return Path.Combine(folder, "tuning.txt");
            }
            catch (Exception) { }
            return Path.Combine(MelonEnvironment.UserDataDirectory, "Bot Player", "tuning.txt");
        }

        // The menu sliders write the file and report it; a failure is only logged.
        private static void SafeApplyVehicleCrouch()
        {
            try { ApplyVehicleCrouch(true); }
            catch (Exception e) { MelonLogger.Warning("[DoppelExtras] Could not write tuning.txt: " + e.Message); }
        }

        /// <summary>
        /// Rewrites Doppel's tuning file with values derived from the two sliders. Lines holding
        /// those keys are replaced in place, keys not yet in the file are appended, and comments
        /// and other keys are kept. Numbers use invariant culture, so the decimal mark is always a
        /// point.
        /// </summary>
        private static void ApplyVehicleCrouch(bool log)
        {
            // Example with vehicle 2 and crouch 2: drive.want 2.6, drive.want.map 5.2, drive.every
            // 75, life.squat min(0.95, 1.0) = 0.95 and fight.crouch.like 1.6.
            float veh = Mathf.Clamp(VehicleUse.Value, 0.5f, 3f);
            float cro = Mathf.Clamp(CrouchUse.Value, 0.5f, 3f);
            // vehicle use scales the wish to drive and how often it is tried; crouch use
            // scales the squat and crouch chances, capped so they stay chances
            var vals = new Dictionary<string, float>
            {
                { "drive.want", 1.3f * veh },
                { "drive.want.map", 2.6f * veh },
                { "drive.every", 150f / veh },
                { "life.squat", Mathf.Min(0.95f, 0.5f * cro) },
                { "flinch.squat", Mathf.Min(0.95f, 0.55f * cro) },
                { "people.alarm.squat", Mathf.Min(0.95f, 0.5f * cro) },
                { "fight.crouch.like", Mathf.Min(2f, 0.8f * cro) },
                { "squat.on", 1f },
                { "fight.crouch.on", 1f },
            };
            string path = TuningPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Without a file the list starts from a single header comment line.
            var lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string> { "# Bot Player tuning: change a value and save; the game reads it within a second." };
            var done = new HashSet<string>();
            for (int i = 0; i < lines.Count; i++)
            {
                var t = lines[i].Trim();
                if (t.Length == 0 || t.StartsWith("#", StringComparison.Ordinal)) continue;
                int eq = t.IndexOf('=');
                // A line with no "=", or one that starts with it, is left alone.
                if (eq <= 0) continue;
                string k = t.Substring(0, eq).Trim();
                // "0.####" keeps up to four decimals without trailing zeros: 75 is written "75"
                // and 0.95 "0.95".
                if (vals.TryGetValue(k, out float v)) { lines[i] = k + " = " + v.ToString("0.####", CultureInfo.InvariantCulture); done.Add(k); }
            }
            foreach (var kv in vals) if (!done.Contains(kv.Key)) lines.Add(kv.Key + " = " + kv.Value.ToString("0.####", CultureInfo.InvariantCulture));
            File.WriteAllText(path, string.Join("\n", lines) + "\n");
            if (log) MelonLogger.Msg("[DoppelExtras] Wrote tuning: vehicle use x" + veh.ToString("0.0", CultureInfo.InvariantCulture) + ", crouch use x" + cro.ToString("0.0", CultureInfo.InvariantCulture) + " -> " + path);
        }

        private static void Notify(string m) { try { Spawnables.Notify(m); } catch (Exception) { } }

        // Live edits go straight into Doppel's tuning table: values and known are updated,
        // the table is flagged unwritten and written back out.
        private static void SetTuning(string key, float v)
        {
            try
            {
                // Each member may be missing; only the ones found are touched.
                var values = _fTuningValues?.GetValue(null) as Dictionary<string, float>;
                var known = _fTuningKnown?.GetValue(null) as SortedDictionary<string, float>;
                if (values != null) values[key] = v;
                if (known != null) known[key] = v;
                _fTuningUnwritten?.SetValue(null, true);
                _mTuningWrite?.Invoke(null, null);
            }
            catch (Exception e) { LogOnce("tuning", e); }
        }

        /// <summary>
        /// One sub-page per first key word, in alphabetical order; a key with no dot goes under
        /// misc. Each slider starts from Tuning.F's current value and writes through SetTuning.
        /// </summary>
        private static void BuildTuningMenu(Page parent)
        {
            // The table is split into pages by its first key word instead of being one long menu.
            var page = parent.CreatePage("Doppel Tuning (all values)", Color.white);
            var groups = TuningTable.GroupBy(t => t.Item1.Contains('.') ? t.Item1.Substring(0, t.Item1.IndexOf('.')) : "misc").OrderBy(g => g.Key);
            foreach (var group in groups)
            {
                var p = page.CreatePage(group.Key, Color.white);
                foreach (var t in group)
                {
                    string key = t.Item1;
                    float dflt = t.Item2;
                    // Each knob's own default decides the range and step, so a slider is
                    // never a fixed 0.5..1.5 multiple that puts a 0..1 chance out of reach.
                    float step = Mathf.Abs(dflt) >= 50f ? 5f : Mathf.Abs(dflt) >= 10f ? 1f : Mathf.Abs(dflt) >= 1f ? 0.1f : 0.05f;
                    // The range runs from min(0, 5 x default) to max(1, 5 x default). Example:
                    // default 150 gives step 5 over 0..750, default 0.5 step 0.05 over 0..2.5, and
                    // -0.25 a range of -1.25..1.
                    float lo = Mathf.Min(0f, dflt * 5f);
                    float hi = Mathf.Max(1f, dflt * 5f);
                    float val = Tuning.F(key, dflt);
                    p.CreateFloat(key, Color.white, val, step, lo, hi, (v) => SetTuning(key, v));
                }
            }
        }

        // The values Doppel itself reads through Tuning.F, with the defaults it passes.
        private static readonly (string, float)[] TuningTable =
        {
            ("apart.push", 0.8f), ("apart.room", 1.4f), ("assist.after", 1.5f), ("assist.close", 2.3f),
            ("assist.close.off", 20f), ("assist.for", 7f), ("assist.within", 14f), ("bot.bigpain", 0.2f), ("bot.calls", 1f), ("bot.hurt", 1f),
            ("bot.knock.most", 0.3f), ("bot.mend", 0.1f), ("bot.mend.after", 8f), ("bot.voice", 0.9f), ("bot.voice.gap", 0.5f),
            ("brain.dwell", 1.6f), ("brain.hold", 1.8f), ("brain.nogun", 20f), ("brain.sight", 1.3f), ("brain.tooclose", 2.2f),
            ("bullet.head", 2f), ("bullet.hurt", 2.5f), ("chase.above", 1.1f), ("chase.from", 3.2f), ("climb.apart", 1.8f),
            ("climb.close", 0.45f), ("climb.extra", 0.12f), ("climb.glide", 1f), ("climb.glide.step", 0.03f), ("climb.grab", 0.3f),
            ("climb.head.least", 0.78f), ("climb.max", 2.5f), ("climb.min", 1.2f), ("climb.near", 0.45f), ("climb.onto", 0.45f),
            ("climb.over.lead", 0.22f), ("climb.over.time", 0.7f), ("climb.pull", 8f), ("climb.reach", 0.5f),
            ("climb.roam.chance", 0.3f), ("climb.roam.most", 5f), ("climb.speed", 0.7f), ("climb.step", 0.35f), ("climb.top", 0.3f),
            ("climb.touch", 0.1f), ("climb.tuck", -0.25f), ("climb.wait", 0.3f), ("climbafter.near", 12f), ("climbafter.up", 1.2f),
            ("clone.pull", 14f), ("clone.push", 18f), ("clone.snap", 2.5f), ("clone.vertical", 1.2f), ("curious.explore", 0.35f),
            ("curious.near", 3f), ("curious.news", 40f), ("curious.theirway.hold", 4f), ("curious.tries", 5f), ("curious.watch", 1.3f),
            ("drive.about", 3.5f), ("drive.about.road", 120f), ("drive.apart", 4f), ("drive.arrive", 3.5f), ("drive.back", 1.7f),
            ("drive.back.fast", 2.5f), ("drive.backs", 5f), ("drive.careful", 3.5f), ("drive.every", 150f), ("drive.feel.up", 0.35f),
            ("drive.follow", 10f), ("drive.follow.seek", 35f), ("drive.hands", 1.6f), ("drive.litter", 5f), ("drive.live", 4f),
            ("drive.longest", 150f), ("drive.look", 70f), ("drive.lost", 8f),
            ("drive.near", 6f), ("drive.past", 0.25f), ("drive.seek", 60f), ("drive.spare", 5f),
            ("drive.theirs", 5f), ("drive.theirway", 0.7f), ("drive.trim", 0.9f), ("drive.turn", 1.45f), ("drive.wall", 1.5f),
            ("drive.want", 1.3f), ("drive.want.map", 2.6f), ("drive.yours", 5f), ("drive.yours.map", 1.6f), ("drop.max", 5f),
            ("enemy.gone", 6f), ("enemy.hunt", 90f), ("enemy.hurt", 1f), ("enemy.mend.after", 30f), ("explore.far", 60f),
            ("explore.near", 20f), ("fidget.every", 0f), ("fight.cover", 1f), ("fight.dodge.every", 0.8f), ("fight.dodge.wide", 0.55f),
            ("fight.duck.hit", 0.7f), ("fight.duck.least", 0.45f), ("fight.duck.most", 0.85f), ("fight.duck.moving", 0.32f), ("fight.duck.still", 0.75f),
            ("fight.move", 1f), ("fight.reload.move", 1f), ("fight.spread", 5f), ("fight.still", 0.35f), ("fire.burst.most", 1.2f),
            ("fire.byplayer.apart", 0.35f), ("fire.byplayer.clear", 0.5f), ("fire.byplayer.far", 9f), ("fire.ready", 3f), ("flesh.blood", 1f),
            ("flesh.mpa", 1f), ("flesh.resist", 0.6f), ("flinch.calm", 6f), ("flinch.range", 14f), ("flinch.size", 1f), ("flinch.squat", 0.55f),
            ("follow.above", 1f), ("follow.below", 1f), ("follow.regoal", 1.5f), ("follow.side", 1f), ("follow.yourun", 2.8f),
            ("foot.knock.fall", 3f), ("gaze.drift", 1.5f), ("gaze.every.most", 3.5f), ("gaze.quick", 9f), ("grab.longest", 12f),
            ("grab.offset", 0.6f), ("grab.open", 0.35f), ("grab.pull", 12f), ("grab.reach", 0.25f), ("grab.shut", 0.6f), ("grab.slip", 1.5f),
            ("grab.step", 2.5f), ("grab.throw", 1.4f), ("guard.rise", 3.2f), ("guard.rise.clear", 1.6f), ("guard.rise.drop", 1f), ("guard.rise.for", 0.3f),
            ("guard.rise.free", 0.4f), ("guard.rise.slow", 1.2f), ("guard.speed", 9.5f), ("guard.up", 9f), ("gun.kick", 4f), ("gun.kick.time", 0.07f), ("gun.kind.long", 0.46f), ("gun.kind.smg", 0.3f),
            ("gun.lock", 1f), ("gun.lock.most", 0.35f), ("gun.lock.pull", 0.55f), ("gun.seek", 45f), ("gun.settle", 1.5f),
            ("head.max", 0.99f), ("hold.ease", 6f), ("hold.ease.getting", 3f), ("hold.fix.afterShot", 0.4f), ("hold.fix.degrees", 120f), ("hold.fix.most", 0.5f),
            ("hold.fix.rate", 1.5f), ("hold.fix.within", 35f), ("hold.left.pull", 0.35f), ("hold.onehand.most", 1.4f), ("hold.onehand.time", 0.7f),
            ("hold.reach.grab", 0.08f), ("hold.reach.time", 0.7f), ("hold.rifle.roll", 0f), ("hold.settle.time", 0.45f), ("hold.steady.speed", 0.8f),
            ("hold.steady.spin", 1.5f), ("hurt.punch", 0.06f), ("hurt.punch.speed", 2.5f), ("jump.longest", 1.6f), ("lab.chatty", 0f),
            ("land.arms", 1f), ("land.dip", 0.32f), ("land.falling", 2.6f), ("land.from", 0.7f), ("land.full", 3f),
            ("learn.context", 3f), ("learned.aimfix.most", 25f), ("learned.aimfix.rate", 2.5f), ("learned.grab", 0.12f), ("learned.hold", 1f),
            ("learned.look.ease", 8f), ("learned.reload", 1f), ("learned.reload.speed", 1f), ("lesson.big", 1.1f), ("lesson.every", 90f),
            ("lesson.front", 1.5f), ("lesson.litter", 30f), ("lesson.reach", 0.4f), ("lesson.spot", 60f), ("lesson.spot.chance", 0.6f),
            ("life.go", 4f), ("life.sneak", 0.22f), ("life.squat", 0.5f), ("life.stroll", 0.45f), ("life.tinker", 1.7f), ("life.use", 0.8f),
            ("lying.speed", 1.5f), ("meet.chance", 0.6f), ("meet.every", 40f), ("meet.far", 6f), ("meet.near", 1.7f), ("meet.on", 1f),
            ("melee.fix", 0.12f), ("melee.keep", 12f), ("melee.seek", 22f), ("move.byhead", 1f), ("move.curve", 2.6f), ("move.swing", 360f),
            ("move.turn.fast", 110f), ("move.turn.slow", 200f), ("moves.longest", 30f), ("nav.again", 2.5f), ("nav.ahead", 1.3f),
            ("nav.corner", 0.8f), ("nav.keep.end", 5f), ("nav.keep.shorter", 0.75f), ("nav.regoal", 1.5f), ("nav.side.keep", 2.5f),
            ("nav.slide.on", 0.35f), ("nav.stray", 2f), ("nav.swerve", 40f), ("nav.turn", 170f), ("net.pull", 14f), ("net.push", 18f),
            ("net.snap", 2.5f), ("net.vertical", 1.2f), ("own.thing.room", 0.5f), ("people.alarm.squat", 0.5f), ("people.brace", 1f),
            ("people.far", 18f), ("people.on", 1f), ("people.run", 3f), ("people.runner.every", 7f), ("people.runner.follow", 0.3f),
            ("people.rush.step", 1f), ("people.rush.time", 1.3f), ("point.arm", 0.45f), ("point.far", 14f), ("point.go", 0.7f), ("point.hold", 0.6f),
            ("point.thing", 0.9f), ("point.thing.far", 40f), ("portal.follow", 30f), ("portal.patience", 3.5f), ("portal.reach", 0.9f),
            ("portal.worth", 0.7f), ("punch.line", 0f), ("punch.line.from", 1.2f), ("punch.speed", 1.2f), ("relax.arms", 0.85f),
            ("relax.drop", 0.22f), ("reload.rest", 6f), ("roam.bend", 0.13f), ("roam.bend.round", 4.5f), ("roam.high", 0.45f), ("roam.pause", 0.4f),
            ("roam.take", 0.9f), ("roam.tall", 0.6f), ("roam.thing", 2.6f), ("roam.thing.far", 40f), ("seat.off", 0.45f), ("smooth.auto", 0f),
            ("smooth.jump", 0.07f), ("smooth.speed", 6.5f), ("smooth.time", 0.32f), ("smooth.turn", 22f), ("sprint.again", 0.7f), ("sprint.gait", 2.6f),
            ("sprint.speed", 2.9f), ("sprint.times", 2.1f), ("squat.on", 1f), ("stare.cone", 9f), ("stare.every", 14f), ("stare.hold", 1.3f),
            ("stow.after", 7f), ("teach.imitate", 0.6f), ("teach.punch.forward", 1.8f), ("teach.punch.speed", 3f),
            ("tinker.seek", 25f), ("tool.climb.most", 30f), ("tool.climb.onto", 0.9f), ("tool.climb.press", 0f), ("tool.climb.stand", 0.45f),
            ("tool.every", 14f), ("trip.damage", 0.3f), ("trip.fall", 4.5f), ("trip.impulse", 30f), ("trip.least", 1.6f), ("trip.leg.chance", 0.6f),
            ("trip.legs", 0.6f), ("trip.limp", 1f), ("trip.low", 0.38f), ("trip.most", 4.5f), ("trip.on", 1f), ("trip.pull", 2.4f), ("trip.rest", 1.5f),
            ("trip.rise", 1.7f), ("trip.shove", 1f), ("trip.speed", 2.2f), ("walk.most", 2.6f), ("wall.arm", 0.85f), ("wall.finish", 1.55f),
            ("wall.off", 0.06f), ("wallgrab", 1f), ("wallgrab.reach", 0.1f), ("wallgrab.wait", 0.08f), ("wave.cone", 35f), ("wave.far", 25f), ("wave.hello.after", 45f),
            ("wave.hello.chance", 0.5f), ("wave.see.height", -0.15f), ("wave.see.speed", 0.5f), ("you.still", 50f), ("you.still.every", 150f)
        };
        /// <summary>
        /// Builds the BoneMenu tree. Each setting control writes its entry and saves preferences at
        /// once, and some also apply a side effect such as stopping networked voice or rewriting
        /// the tuning file. Buttons call the same routines the rest of the mod uses.
        /// </summary>
        private static void BuildMenu()
        {
            var root = Page.Root.CreatePage("Doppel Extras", Color.cyan);

            var names = root.CreatePage("Names & Tags", Color.white);
            names.CreateBool("Custom Names (names.txt)", Color.white, NamesOn.Value, (v) => { NamesOn.Value = v; MelonPreferences.Save(); });
            names.CreateBool("Show Name Tags", Color.white, TagsOn.Value, (v) => { TagsOn.Value = v; MelonPreferences.Save(); });
            names.CreateBool("Tag: Show Mode / Goal", Color.white, TagShowGoal.Value, (v) => { TagShowGoal.Value = v; MelonPreferences.Save(); });
            names.CreateBool("Tag: Show Height", Color.white, TagShowHeight.Value, (v) => { TagShowHeight.Value = v; MelonPreferences.Save(); });
            names.CreateFloat("Tag Height Offset", Color.white, TagHeight.Value, 0.05f, -0.5f, 1f, (v) => { TagHeight.Value = v; MelonPreferences.Save(); });
            names.CreateFloat("Tag Size", Color.white, TagSize.Value, 0.1f, 0.3f, 4f, (v) => { TagSize.Value = v; MelonPreferences.Save(); });
            names.CreateBool("Tags Never Fade", Color.white, TagNoFade.Value, (v) => { TagNoFade.Value = v; MelonPreferences.Save(); });
            names.CreateBool("Profile Description From Traits (Fusion)", Color.white, TraitDesc.Value, (v) => { TraitDesc.Value = v; MelonPreferences.Save(); });
            names.CreateFloat("Fade Starts (m)", Color.white, TagFadeStart.Value, 1f, 2f, 60f, (v) => { TagFadeStart.Value = v; MelonPreferences.Save(); });
            names.CreateFloat("Fade Ends (m)", Color.white, TagFadeEnd.Value, 1f, 3f, 80f, (v) => { TagFadeEnd.Value = v; MelonPreferences.Save(); });
            names.CreateFunction("Reload names.txt", Color.white, () => { LoadNames(); Notify("Loaded " + _names.Count + " names"); });
            names.CreateBool("Random Colored Names", Color.white, ColorNames.Value, (v) => { ColorNames.Value = v; MelonPreferences.Save(); });
            names.CreateBool("Colored Names Also In Fusion Profile (host)", Color.white, ColorFusion.Value, (v) => { ColorFusion.Value = v; MelonPreferences.Save(); });
            // Clearing ColorText makes the next ColoredName call roll new colours.
            names.CreateFunction("Re-roll Name Colors", Color.white, () => { foreach (var s in _state.Values) { s.ColorText = null; } });
            names.CreateFunction("Re-roll All Names", Color.white, () =>
            {
                // Used names are cleared so every bot draws from the full list; NameKey is left
                // alone, so a networked bot keeps the new name until its key changes.
                _usedNames.Clear();
                foreach (var kv in _state) { AssignName(kv.Key, kv.Value); }
            });
            names.CreateBool("Show Bots To All Fusion Players (host)", Color.white, FusionList.Value, (v) => { FusionList.Value = v; MelonPreferences.Save(); });
            names.CreateBool("Bot Mouth Uses Its Own Voice (Fusion)", Color.white, JawOwn.Value, (v) => { JawOwn.Value = v; MelonPreferences.Save(); });

            var voice = root.CreatePage("Voice Chat", Color.white);
            voice.CreateBool("Bots Talk", Color.white, VoiceOn.Value, (v) => { VoiceOn.Value = v; MelonPreferences.Save(); });
            voice.CreateFloat("Chance Per Roll (%)", Color.white, VoiceChance.Value, 5f, 0f, 100f, (v) => { VoiceChance.Value = v; MelonPreferences.Save(); });
            voice.CreateFloat("Min Seconds Between Rolls", Color.white, VoiceMinGap.Value, 1f, 1f, 120f, (v) => { VoiceMinGap.Value = v; MelonPreferences.Save(); });
            voice.CreateFloat("Max Seconds Between Rolls", Color.white, VoiceMaxGap.Value, 1f, 1f, 180f, (v) => { VoiceMaxGap.Value = v; MelonPreferences.Save(); });
            voice.CreateBool("Use Avatar Vocals", Color.white, VoiceAvatar.Value, (v) => { VoiceAvatar.Value = v; MelonPreferences.Save(); });
            // Turning networked voice off also stops any bot voice being sent now.
            voice.CreateBool("Send Bot Voice To Fusion Players (host)", Color.white, VoiceNet.Value, (v) => { VoiceNet.Value = v; MelonPreferences.Save(); if (!v) NativeBots.StopVoice(); });
            voice.CreateBool("Bots Say Something When They Join", Color.white, JoinGreet.Value, (v) => { JoinGreet.Value = v; MelonPreferences.Save(); });
            voice.CreateBool("Vary Pitch Per Line", Color.white, PitchVary.Value, (v) => { PitchVary.Value = v; MelonPreferences.Save(); });
            voice.CreateFloat("Pitch Range (+/- semitones)", Color.white, PitchRange.Value, 0.25f, 0f, 4f, (v) => { PitchRange.Value = v; MelonPreferences.Save(); });
            voice.CreateBool("Use Custom WAVs", Color.white, VoiceWav.Value, (v) => { VoiceWav.Value = v; MelonPreferences.Save(); });
            voice.CreateFloat("WAV Volume", Color.white, VoiceVolume.Value, 0.1f, 0f, 2f, (v) => { VoiceVolume.Value = v; MelonPreferences.Save(); });
            voice.CreateFunction("Reload Voices Folder", Color.white, () => { LoadClips(); Notify(ClipCount() + " voice clip(s)"); });
            voice.CreateFunction("Make Every Bot Talk Now", Color.white, () => { foreach (var kv in _state) { Speak(kv.Key, kv.Value); } });

            var sit = root.CreatePage("Situational Voice", Color.white);
            sit.CreateBool("React To Events", Color.white, SitOn.Value, (v) => { SitOn.Value = v; MelonPreferences.Save(); });
            sit.CreateFloat("Reaction Chance (%)", Color.white, SitChance.Value, 5f, 0f, 100f, (v) => { SitChance.Value = v; MelonPreferences.Save(); });
            sit.CreateFloat("Per-Bot Cooldown (sec)", Color.white, SitCooldown.Value, 0.5f, 0.5f, 30f, (v) => { SitCooldown.Value = v; MelonPreferences.Save(); });
            sit.CreateBool("Bots Have Conversations", Color.white, ConvoOn.Value, (v) => { ConvoOn.Value = v; MelonPreferences.Save(); });
            sit.CreateFloat("Conversation Chance (%)", Color.white, ConvoChance.Value, 5f, 0f, 100f, (v) => { ConvoChance.Value = v; MelonPreferences.Save(); });
            sit.CreateBool("Bots Talk Back To Players (Fusion too)", Color.white, PlayerTalk.Value, (v) => { PlayerTalk.Value = v; MelonPreferences.Save(); });
            sit.CreateBool("Walk Up To Talk", Color.white, ConvoWalk.Value, (v) => { ConvoWalk.Value = v; MelonPreferences.Save(); });
            sit.CreateFloat("Talking Distance (m)", Color.white, ConvoRange.Value, 0.5f, 1.5f, 10f, (v) => { ConvoRange.Value = v; MelonPreferences.Save(); });

            var flee = root.CreatePage("Run From Bigger", Color.white);
            flee.CreateBool("Enabled", Color.white, FleeOn.Value, (v) => { FleeOn.Value = v; MelonPreferences.Save(); });
            flee.CreateFloat("Bigger Means x Their Height", Color.white, FleeRatio.Value, 0.05f, 1.05f, 3f, (v) => { FleeRatio.Value = v; MelonPreferences.Save(); });
            flee.CreateFloat("Notice Range (m)", Color.white, FleeRange.Value, 1f, 3f, 40f, (v) => { FleeRange.Value = v; MelonPreferences.Save(); });
            flee.CreateFloat("Retreat Boost", Color.white, FleeBoost.Value, 1f, 0f, 20f, (v) => { FleeBoost.Value = v; MelonPreferences.Save(); });
            flee.CreateBool("Flee From Players", Color.white, FleePlayer.Value, (v) => { FleePlayer.Value = v; MelonPreferences.Save(); });
            flee.CreateBool("Flee From Other Bots", Color.white, FleeBots.Value, (v) => { FleeBots.Value = v; MelonPreferences.Save(); });
            flee.CreateBool("Enemy Bots Flee Too", Color.white, FleeEnemies.Value, (v) => { FleeEnemies.Value = v; MelonPreferences.Save(); });
            flee.CreateBool("Shout When Spotting Threat", Color.white, FleeShout.Value, (v) => { FleeShout.Value = v; MelonPreferences.Save(); });
            flee.CreateBool("Brain-Mode Bots Flee Too", Color.white, FleeBrain.Value, (v) => { FleeBrain.Value = v; MelonPreferences.Save(); });
            flee.CreateBool("Switch To Brain Mode To Flee", Color.white, FleeSwitchMode.Value, (v) => { FleeSwitchMode.Value = v; MelonPreferences.Save(); });

            var spawn = root.CreatePage("Map Spawning", Color.white);
            spawn.CreateBool("Enabled", Color.white, MapSpawnOn.Value, (v) => { MapSpawnOn.Value = v; MelonPreferences.Save(); });
            spawn.CreateBool("Auto-Populate On Level Load", Color.white, AutoPopulate.Value, (v) => { AutoPopulate.Value = v; MelonPreferences.Save(); });
            spawn.CreateInt("Auto-Populate Count", Color.white, AutoCount.Value, 1, 1, 32, (v) => { AutoCount.Value = v; MelonPreferences.Save(); });
            spawn.CreateBool("Random Avatar From SLZ Pallets Only", Color.white, SlzAvatar.Value, (v) => { SlzAvatar.Value = v; MelonPreferences.Save(); });
            spawn.CreateBool("Some Are Enemies", Color.white, SpawnEnemies.Value, (v) => { SpawnEnemies.Value = v; MelonPreferences.Save(); });
            spawn.CreateInt("Enemy Percent", Color.white, EnemyPercent.Value, 5, 0, 100, (v) => { EnemyPercent.Value = v; MelonPreferences.Save(); });
            spawn.CreateFunction("Spawn 1 In Front Of Me", Color.white, () => QueueHere(false));
            spawn.CreateFunction("Spawn 1 Enemy In Front Of Me", Color.white, () => QueueHere(true));
            spawn.CreateFunction("Spawn 1 At Random Spawn", Color.white, () => QueueSpawn(1));
            spawn.CreateFunction("Spawn 5 At Random Spawns", Color.white, () => QueueSpawn(5));
            spawn.CreateFunction("Spawn 1 At EVERY Spawn", Color.white, QueueAtEverySpawn);
            spawn.CreateFunction("Rescan Spawn Points", Color.white, () => ScanSpawnPoints());
            spawn.CreateFunction("Remove All Bots", Color.red, () => DespawnAll());

            var climb = root.CreatePage("Climbing", Color.white);
            climb.CreateBool("Bots Climb On Things", Color.white, ClimbOn.Value, (v) => { ClimbOn.Value = v; MelonPreferences.Save(); });
            climb.CreateBool("Climb On Player", Color.white, ClimbOnPlayer.Value, (v) => { ClimbOnPlayer.Value = v; MelonPreferences.Save(); });
            climb.CreateBool("Climb On Other Bots", Color.white, ClimbOnBots.Value, (v) => { ClimbOnBots.Value = v; MelonPreferences.Save(); });
            climb.CreateFloat("Reach (m)", Color.white, ClimbReach.Value, 0.1f, 0.5f, 3f, (v) => { ClimbReach.Value = v; MelonPreferences.Save(); });
            climb.CreateFloat("Cooldown (sec)", Color.white, ClimbCooldown.Value, 0.5f, 0.5f, 20f, (v) => { ClimbCooldown.Value = v; MelonPreferences.Save(); });

            var sizes = root.CreatePage("Bot Sizes", Color.white);
            sizes.CreateBool("Random Size On Map Spawn", Color.white, RandomSizes.Value, (v) => { RandomSizes.Value = v; MelonPreferences.Save(); });
            sizes.CreateFloat("Min Scale", Color.white, SizeMin.Value, 0.05f, 0.3f, 2f, (v) => { SizeMin.Value = v; MelonPreferences.Save(); });
            sizes.CreateFloat("Max Scale", Color.white, SizeMax.Value, 0.05f, 0.5f, 4f, (v) => { SizeMax.Value = v; MelonPreferences.Save(); });
            sizes.CreateFunction("Re-roll Size Of All Bots", Color.white, () => ResizeAllBots());

            var horror = root.CreatePage("Horror Presets", Color.red);
            horror.CreateBool("Enabled", Color.white, HorrorOn.Value, (v) => { HorrorOn.Value = v; MelonPreferences.Save(); });
            horror.CreateInt("Preset (0 Docile, 1 Neutral, 2 Rabid)", Color.white, HorrorPreset.Value, 1, 0, 2, (v) => { HorrorPreset.Value = v; MelonPreferences.Save(); });
            horror.CreateBool("Jumpscare Rush (every 30 s)", Color.white, HorrorScare.Value, (v) => { HorrorScare.Value = v; MelonPreferences.Save(); });
            horror.CreateBool("Only Enemy Bots", Color.white, HorrorEnemies.Value, (v) => { HorrorEnemies.Value = v; MelonPreferences.Save(); });

            var fixes = root.CreatePage("Fixes", Color.white);
            fixes.CreateFunction("Despawn All Bots", Color.red, () => DespawnAll());
            fixes.CreateBool("Bots Use Brain Automatically", Color.white, BrainAuto.Value, (v) => { BrainAuto.Value = v; MelonPreferences.Save(); });
            fixes.CreateBool("Melee Grab: Real Grip + Point Up", Color.white, MeleeUpright.Value, (v) => { MeleeUpright.Value = v; MelonPreferences.Save(); });
            fixes.CreateBool("Enemy Red Name Tags", Color.white, RedTags.Value, (v) => { RedTags.Value = v; MelonPreferences.Save(); });
            // The vehicle and crouch sliders rewrite the tuning file on each change.
            fixes.CreateFloat("Vehicle Use (1 = default)", Color.white, VehicleUse.Value, 0.1f, 0.5f, 3f, (v) => { VehicleUse.Value = v; MelonPreferences.Save(); SafeApplyVehicleCrouch(); });
            fixes.CreateFloat("Crouch Use (1 = default)", Color.white, CrouchUse.Value, 0.1f, 0.5f, 3f, (v) => { CrouchUse.Value = v; MelonPreferences.Save(); SafeApplyVehicleCrouch(); });
            fixes.CreateFunction("Reset Vehicles + Crouching", Color.white, () => { VehicleUse.Value = 1f; CrouchUse.Value = 1f; MelonPreferences.Save(); SafeApplyVehicleCrouch(); Notify("Vehicle use and crouch use reset to Doppel defaults (restart the game to see the sliders move)."); });

            // The full tuning table goes last, on its own page.
            BuildTuningMenu(root);
        }
    }
}
