/*
 * Makes host-side bots appear to networked clients as ordinary players. Each bot gets a made-up
 * player identity and a network player that uses the bot's own rig. Harmony prefixes installed by
 * Initialize stop the networking code from searching for or driving those rigs, and catch server
 * messages addressed to a bot so damage, teleport and entity requests reach the bot instead. Sync
 * registers or refreshes a bot, Update sends its avatar, ragdoll, pose, grip and voice each frame,
 * and Remove and Clear tear identities down. All of them share the Entries dictionary, and none of
 * Sync, StartVoice or Update does anything until Initialize has set _ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Extensions;
using LabFusion.Grabbables;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Patching;
using LabFusion.Player;
using LabFusion.Scene;
using LabFusion.Senders;
using LabFusion.Utilities;
using LabFusion.Voice;
using MelonLoader;
using ThirdEyeBonelabMod.Bots;
using UnityEngine;

namespace DoppelExtras {
  internal static class NativeBots {
    /// <summary>
    /// IsBot only checks that this key exists in a player's local metadata; the value written with
    /// it is never read.
    /// </summary>
    internal const string BotMarker = "DoppelFusion.Bot";
    /// <summary>
    /// _send is the wrapper installed into NetBots.Send and _originalSend is the delegate it
    /// replaced; WrapSend compares against _send so it wraps only once.
    /// </summary>
    static Action<byte[], bool> _send, _originalSend;
    static bool _ready;
    /// <summary>
    /// _nextPose throttles pose packets, _nextWarning limits the lost-rig warning to one per 10 s,
    /// and _quietUntil ends a window in which Sync neither creates nor refreshes bot players.
    /// </summary>
    static float _nextPose, _nextWarning, _quietUntil;

    /// <summary>
    /// Keyed by small ID; because a small ID can be reused, callers also check
    /// ReferenceEquals(entry.ID, id) before trusting a hit.
    /// </summary>
    internal static readonly Dictionary<byte, Entry> Entries = new();
    /// <summary>
    /// Tags already warned about, so each unsupported message tag is logged once per session.
    /// </summary>
    static readonly HashSet<byte> Unhandled = new();
    static readonly MethodInfo FoundRig = AccessTools.Method(typeof(NetworkPlayer), "OnFoundRigManager");
    /// <summary>
    /// These reflection handles may be null; Update then treats the bot as standing and its health
    /// as 1.
    /// </summary>
    static readonly FieldInfo BotDown = AccessTools.Field(typeof(Bot), "down");
    static readonly FieldInfo BotHealth = AccessTools.Field(typeof(Bot), "hp");
    static readonly PropertyInfo BotMaxHealth = AccessTools.Property(typeof(Bot), "MaxHp");
    static bool Quiet => Time.realtimeSinceStartup < _quietUntil;
    /// <summary>
    /// A bot leaving changes nothing, while a real player leaving (or a null player) holds Sync
    /// quiet for 4 seconds.
    /// </summary>
    static void OnPlayerLeft(PlayerID player) {
      if (player is not null && IsBot(player)) return;
      _quietUntil = Time.realtimeSinceStartup + 4f;
    }
    internal static void Initialize(Harmony harmony) {
      // A missing required method throws into the outer catch, leaving _ready false so the feature
      // stays inert; the jaw patch and the player-left hook are optional and only log a warning.
      try {
        if (FoundRig is null) throw new MissingMethodException(typeof(NetworkPlayer).FullName, "OnFoundRigManager");
        PatchPrefix(harmony, typeof(NetworkPlayer), "FindRigManager", "FindRig");
        PatchPrefix(harmony, typeof(NetworkPlayer), "OnOwnedUpdate", "UpdatePlayer");
        PatchPrefix(harmony, typeof(NetworkPlayer), "OnOverrideControllerRig", "UpdatePlayer");
        // Both SendFromServer overloads are patched, by small-ID byte and by platform ID, so a
        // message sent to a bot either way is captured.
        MethodInfo fromServer = AccessTools.Method(typeof(MessageSender), "SendFromServer", new Type[] { typeof(byte), typeof(NetworkChannel), typeof(NetMessage) });
        harmony.Patch(fromServer, prefix: new HarmonyMethod(typeof(NativeBots), "SendToBot"));
        MethodInfo fromServerPlatform = AccessTools.Method(typeof(MessageSender), "SendFromServer", new Type[] { typeof(ulong), typeof(NetworkChannel), typeof(NetMessage) });
        harmony.Patch(fromServerPlatform, prefix: new HarmonyMethod(typeof(NativeBots), "SendToBotPlatform"));
        try {
          MethodInfo jaw = AccessTools.Method(typeof(JawFlapper), "UpdateJaw");
          if (jaw != null) harmony.Patch(jaw, prefix: new HarmonyMethod(typeof(NativeBots), "JawPrefix"));
        } catch (Exception e) { MelonLogger.Warning($"[DoppelFusion] jaw patch skipped: {e.Message}"); }
        MultiplayerHooking.OnLoadingBegin += Clear;
        MultiplayerHooking.OnDisconnected += Clear;
        NetworkSceneManager.OnPlayerLoadedIntoLevel += OnPlayerLoaded;
        _ready = true;
        try { MultiplayerHooking.OnPlayerLeft += OnPlayerLeft; }
        catch (Exception e) { MelonLogger.Warning($"[DoppelFusion] player-left hook skipped: {e.Message}"); }
        MelonLogger.Msg("[DoppelFusion] player sync ready.");
      } catch (Exception e) {
        MelonLogger.Error($"[DoppelFusion] Player sync could not start: {e.Message}");
      }
    }
    // Allow additions required by later Fusion releases while continuing to reject removals.
    static void PatchPrefix(Harmony harmony, Type type, string method, string prefix) {
      // A required method that cannot be found aborts Initialize through the exception.
      MethodInfo target = AccessTools.Method(type, method);
      if (target == null) throw new MissingMethodException(type.FullName, method);
      harmony.Patch(target, prefix: new HarmonyMethod(typeof(NativeBots), prefix));
    }
    internal static Dictionary<string, string> CreateMetadata(string name, string level, string description, string nick = null) {
      // nick falls back to name, a null level becomes an empty barcode, and every bot is a guest
      // carrying the marker key.
      return new Dictionary<string, string> {
        ["Username"] = name,
        ["Nickname"] = nick ?? name,
        ["Description"] = description,
        ["Loading"] = "false",
        ["LevelBarcode"] = level ?? "",
        ["PermissionLevel"] = "GUEST",
        [BotMarker] = "1"
      };
    }
    internal static ulong NewPlatformID(Func<ulong, bool> exists) {
      ulong id;
      // Takes the first 8 bytes of a random GUID and forces the top four bits on, so every ID is
      // at least 0xF000000000000000; it draws again while exists reports a clash.
      do id = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0) | 0xF000000000000000UL;
      while (exists(id));
      return id;
    }
    /// <summary>
    /// Only remote, non-bot players receive; the host (IsMe) and the bots themselves are skipped.
    /// </summary>
    internal static bool IsRecipient(bool local, bool bot) => !local && !bot;
    internal static bool SuppressLegacy(bool ready, bool host, bool enabled, byte[] bytes) {
      // True only with sync ready, on the host, with the list option on, and a non-empty packet
      // whose first byte is 1 or 2; for example {2, 5} is suppressed while {3} or an empty array
      // passes through.
      return ready && host && enabled && bytes != null && bytes.Length != 0 && (bytes[0] == 1 || bytes[0] == 2);
    }
    internal static bool IsBot(PlayerID id) => id.Metadata.IsValid && id.Metadata.Metadata.LocalDictionary.ContainsKey(BotMarker);
    /// <summary>
    /// False once the registry no longer maps this small ID to this exact PlayerID object, for
    /// example after cleanup or reuse.
    /// </summary>
    internal static bool IsRegistered(Entry entry) => entry.ID.IsValid && ReferenceEquals(PlayerIDManager.GetPlayerID(entry.ID.SmallID), entry.ID);
    internal static PlayerID Sync(Bot bot, string name, string nick = null) {
      // Returns null without registering when not hosting, outside a networked level, while
      // loading, or for puppet, dead or avatarless bots.
      if (!_ready || !NetworkInfo.IsHost || !NetworkSceneManager.IsLevelNetworked || FusionSceneManager.IsLoading()) return null;
      if (bot.Puppet || !bot.Alive || bot.rig.avatar == null) return null;
      Entry entry = null;
      foreach (Entry existing in Entries.Values)
        if (ReferenceEquals(existing.Bot, bot)) { entry = existing; break; }
      // During the quiet window an existing bot keeps its ID unchanged and a new bot gets null.
      if (Quiet) return entry?.ID;
      if (entry is not null) {
        // A stale entry is dropped and null returned; the next call then registers the bot afresh.
        if (!IsRegistered(entry)) { Remove(entry.ID); return null; }
        // SetMetadata only broadcasts keys whose value actually changed, so calling this every
        // frame costs little.
        SetMetadata(entry.ID, "Nickname", nick ?? name);
        SetMetadata(entry.ID, "Username", name);
        SetMetadata(entry.ID, "Description", Extras.TraitDesc.Value ? Extras.TraitText(bot) : "Doppel bot");
        return entry.ID;
      }

      var unique = PlayerIDManager.GetUniquePlayerID();
      // A missing or zero small ID means no slot is available, so the bot is not registered.
      if (unique is null || unique.Value == 0) return null;
      ulong platform = NewPlatformID(PlayerIDManager.HasPlayerID);
      string desc = Extras.TraitDesc.Value ? Extras.TraitText(bot) : "Doppel bot";
      var dict = CreateMetadata(name, FusionSceneManager.Barcode, desc, nick);
      var id = new PlayerID(platform, unique.Value, dict, new List<string>());
      entry = new Entry { Bot = bot, ID = id };
      // The entry is in Entries before Insert and CreateNetworkPlayer run, so any prefix reached
      // during them already finds it; any failure below removes it again and rethrows.
      Entries.Add(id.SmallID, entry);
      try {
        id.Insert();
        // ReadAvatar throws on a blank barcode, which lands in the catch and undoes the
        // registration.
        ReadAvatar(entry);
        entry.Player = NetworkPlayerManager.CreateNetworkPlayer(id);
        // Apply now so the join is fully replicated; assigning only Avatar.Barcode can leave
        // late clients with a valid ID but no concrete avatar stats.
        entry.Player.AvatarSetter.SwapAvatar(entry.Stats, entry.Avatar);
        SendJoin(entry);
        LobbyInfoManager.PushLobbyUpdate();
        MelonLogger.Msg($"[DoppelFusion] {name} registered as player {id.SmallID}.");
        Extras.GreetOnJoin(bot);
        return id;
      }
      catch { Remove(id); throw; }
    }
    static bool FindRig(NetworkPlayer __instance) {
      // Clients run the original search unchanged.
      if (!NetworkInfo.IsHost) return true;
      // A bot-marked player that is not this exact entry's ID is stale, so its rig search is
      // skipped entirely.
      if (__instance.PlayerID != null && IsBot(__instance.PlayerID) && (!Entries.TryGetValue(__instance.PlayerID.SmallID, out var owned) || !ReferenceEquals(owned.ID, __instance.PlayerID))) return false;
      // Players that are not ours fall through to the original method.
      if (!Entries.TryGetValue(__instance.PlayerID.SmallID, out var entry) || !ReferenceEquals(entry.ID, __instance.PlayerID)) return true;
      entry.Player = __instance;
      // Real clients send avatar sync RPCs. Keep replication rules intact, but make
      // the host the writer so updates cannot be dropped before it adopts.
      var net = __instance.NetworkEntity;
      // Ownership is unlocked before reassigning it to the host and locked again afterwards.
      net.UnlockOwner();
      net.SetOwner(PlayerIDManager.LocalID);
      net.LockOwner();
      // Hands the bot's existing rig to the player as if the search had found it, then skips the
      // original search.
      FoundRig.Invoke(__instance, new object[] { entry.Bot.rig });
      return false;
    }
    static bool UpdatePlayer(NetworkPlayer __instance) {
      // On the host, owned bots and any player carrying the bot marker skip both patched update
      // methods, since their rigs belong to the bot.
      if (NetworkInfo.IsHost && __instance.PlayerID != null) {
        if (Entries.TryGetValue(__instance.PlayerID.SmallID, out var entry) && ReferenceEquals(entry.ID, __instance.PlayerID)) return false;
        if (IsBot(__instance.PlayerID)) return false;
      }
      return true;
    }
    static void JawPrefix(object __instance, ref float amplitude) {
      // Only flappers belonging to a bot player get the bot's amplitude; every other flapper keeps
      // its value.
      if (!Extras.JawOwn.Value || Entries.Count == 0) return;
      foreach (Entry entry in Entries.Values) {
        if (entry.Player is not null && ReferenceEquals(entry.Player.JawFlapper, __instance)) {
          amplitude = Extras.BotAmplitude(entry.Bot);
          return;
        }
      }
    }
    static bool SendToBot(byte userId, NetMessage message) {
      // On the host a message for a bot's small ID is consumed locally and the real send is
      // skipped; other IDs go out normally.
      if (!NetworkInfo.IsHost) return true;
      if (!Entries.TryGetValue(userId, out Entry entry)) return true;
      HandleTarget(entry, message);
      return false;
    }
    static bool SendToBotPlatform(ulong userId, NetMessage message) {
      if (!NetworkInfo.IsHost) return true;
      Entry entry = null;
      // Same as SendToBot, but the bot is found by a linear scan of platform IDs.
      foreach (Entry candidate in Entries.Values) if (candidate.ID.PlatformID == userId) { entry = candidate; break; }
      if (entry is null) return true;
      HandleTarget(entry, message);
      return false;
    }
    static void SmoothVelocity(Entry entry, RigPose pose, float now) {
      // Velocity is derived from pelvis movement between pose samples; with no previous sample, or
      // a gap outside 0.001–0.5 s, it resets to zero.
      var bone = pose.PelvisPose;
      float dt = now - entry.LastPoseAt;
      if (entry.HasLast && dt > 0.001f && dt < 0.5f) {
        // Example: the pelvis moves 0.5 m in 0.05 s, giving 10 m/s; from a previous Vel of zero
        // the lerp yields 7 m/s.
        var raw = (bone.Position - entry.LastPelvis) / dt;
        if (float.IsNaN(raw.x) || float.IsNaN(raw.y) || float.IsNaN(raw.z)) raw = Vector3.zero;
        // Caps speed at 25 m/s: a 2 m jump in 0.05 s (40 m/s) is sent as 25.
        if (raw.magnitude > 25f) raw = raw.normalized * 25f;
        entry.Vel = Vector3.Lerp(entry.Vel, raw, 0.70f);
      } else entry.Vel = Vector3.zero;
      entry.LastPelvis = bone.Position;
      entry.LastPoseAt = now;
      entry.HasLast = true;
      bone.Velocity = entry.Vel;
    }
    static void ReadAvatar(Entry entry) {
      // Captures the barcode, stats, scale and instance ID; Update compares the last two to notice
      // an avatar change.
      Il2CppSLZ.VRMK.Avatar avatar = entry.Bot.rig.avatar;
      entry.Avatar = BotRig.AvatarOf(entry.Bot.rig);
      if (string.IsNullOrWhiteSpace(entry.Avatar)) throw new InvalidOperationException("The bot's avatar barcode is missing.");
      entry.Stats = new SerializedAvatarStats(avatar);
      entry.Scale = avatar.transform.localScale;
      entry.AvatarInstance = avatar.GetInstanceID();
    }
    static void SyncGrip(Entry entry, Hand hand, ref Grip previous, bool refresh) {
      // previous is the grip last announced for this hand, passed by ref from LeftGrip or
      // RightGrip.
      HandReciever receiver = hand.AttachedReceiver;
      Grip current = receiver == null ? null : receiver.TryCast<Grip>();
      // With no change and no refresh due, nothing is sent; a refresh resends even an unchanged
      // grip.
      if (current == previous && !refresh) return;

      if (current == null) {
        // A release is sent only if the hand was holding something or a refresh is due.
        if (previous != null || refresh) {
          Send(entry.ID, NativeMessageTag.PlayerRepRelease,
              new PlayerRepReleaseData { Handedness = hand.handedness }, NetworkChannel.Reliable);
          previous = null;
        }
        return;
      }

      GrabGroup group;
      SerializedGrab grab;
      if (receiver.IsStatic) {
        if (current.TryCast<WorldGrip>() != null) {
          group = GrabGroup.WORLD_GRIP;
          grab = new SerializedWorldGrab(entry.ID.SmallID);
        }
        else {
          ComponentHashData data = GripPatches.HashTable.GetDataFromComponent(current);
          // Unhashed static grips return without updating previous, so the next frame tries again.
          if (data == null) return;
          group = GrabGroup.STATIC;
          grab = new SerializedStaticGrab(data);
        }
      }
      else {
        // An unregistered entity is force-pulled instead and retried on later frames, since
        // previous stays unchanged.
        if (!GripExtender.Cache.TryGet(current, out NetworkEntity networked) || !networked.IsRegistered) {
          GrabHelper.SendObjectForcePull(hand, current);
          return;
        }
        ushort? index = networked.GetExtender<GripExtender>()?.GetIndex(current);
        if (!index.HasValue) return;
        // The host takes ownership unless it already owns the entity or ownership is locked.
        if (!networked.IsOwner && !networked.IsOwnerLocked) NetworkEntityManager.TakeOwnership(networked);
        group = GrabGroup.ENTITY;
        grab = new SerializedEntityGrab(index.Value, networked.ID);
      }
      grab.WriteDefaultGrip(hand, current);
      Send(entry.ID, NativeMessageTag.PlayerRepGrab,
          new PlayerRepGrabData { Handedness = hand.handedness, Group = group, SerializedGrab = grab }, NetworkChannel.Reliable);
      previous = current;
    }
    static void SetMetadata(PlayerID id, string key, string value) {
      // An unchanged value sends nothing; otherwise the value is set locally and broadcast with no
      // sender.
      if (id.Metadata.Metadata.LocalDictionary.TryGetValue(key, out string old) && old == value) return;
      id.Metadata.Metadata.ForceSetLocalMetadata(key, value);
      Send(null, NativeMessageTag.PlayerMetadataResponse,
          new PlayerMetadataData { Player = new PlayerReference(id.SmallID), Key = key, Value = value }, NetworkChannel.Reliable);
    }
    static void SendJoin(Entry entry) {
      // Announces the bot to every remote real player with its avatar barcode and stats.
      Send(null, NativeMessageTag.ConnectionResponse,
           ConnectionResponseData.Create(entry.ID, entry.Avatar, entry.Stats, false), NetworkChannel.Reliable);
    }
    static NetMessage CreatePacket<T>(byte tag, T data, NetworkChannel channel, byte? sender)
      where T : INetSerializable {
      // The writer is sized from the data's own size estimate.
      using var writer = NetWriter.Create(data.GetSize());
      data.Serialize(writer);
      // With a sender the message is relayed to clients on the given channel; without one it uses
      // the route with no relay.
      MessageRoute route = sender.HasValue ? new MessageRoute(RelayType.ToClients, channel) : CommonMessageRoutes.None;
      return NetMessage.Create(tag, writer, route, sender);
    }
    internal static void Send<T>(PlayerID sender, byte tag, T data, NetworkChannel channel) where T : INetSerializable {
      // Clients never send on a bot's behalf.
      if (!NetworkInfo.IsHost) return;
      using NetMessage packet = CreatePacket(tag, data, channel, sender != null ? (byte?)sender.SmallID : null);
      // One packet is shared by every recipient and disposed after the loop; the player list is
      // copied first.
      foreach (PlayerID recipient in PlayerIDManager.PlayerIDs.ToArray())
        if (IsRecipient(recipient.IsMe, IsBot(recipient))) MessageSender.SendFromServer(recipient.PlatformID, channel, packet);
    }
    static void OnPlayerLoaded(PlayerID player, string barcode) {
      // Reacts only on the host, to a real remote player who finished loading the host's current
      // level.
      if (!NetworkInfo.IsHost || player.IsMe || IsBot(player) || barcode != FusionSceneManager.Barcode) return;
      foreach (Entry entry in Entries.Values) {
        // Forces a grip refresh on the next Update and resends ragdoll state, which Update
        // otherwise only sends when it changes.
        entry.NextGrips = 0;
        if (entry.Ragdoll)
          Send(entry.ID, NativeMessageTag.PhysicsRigState,
            PhysicsRigStateData.Create(PhysicsRigStateType.RAGDOLL, true, false), NetworkChannel.Reliable);
      }
    }
    static void WrapSend() {
      // Runs every Update; if something has since replaced NetBots.Send, the new delegate is
      // captured and wrapped again.
      if (ReferenceEquals(NetBots.Send, _send)) return;
      _originalSend = NetBots.Send;
      _send = SendDoppel;
      NetBots.Send = _send;
    }
    static void SendDoppel(byte[] bytes, bool reliable) {
      if (SuppressLegacy(_ready, NetworkInfo.IsHost, Extras.FusionList.Value, bytes)) {
        // A suppressed packet with first byte 1 is replaced by a fixed two-byte reliable packet;
        // one starting with 2 is dropped.
        if (bytes[0] == 1 && _originalSend != null) _originalSend(new byte[] { 1, 0 }, true);
        return;
      }
      _originalSend?.Invoke(bytes, reliable);
    }
    static void HandleTarget(Entry entry, NetMessage message) {
      // Messages for a dead bot, or while loading, are dropped.
      if (message == null || !entry.Bot.Alive || FusionSceneManager.IsLoading()) return;
      using var reader = NetReader.Create(message.ToByteArray());
      MessagePrefix prefix = null;
      // The prefix supplies tag and sender; the remaining bytes become the message body for the
      // handlers.
      reader.SerializeValue(ref prefix);
      var received = new ReceivedMessage {
        Route = CommonMessageRoutes.None,
        Sender = prefix.Sender,
        Bytes = reader.ReadBytes(),
        IsServerHandled = false
      };
      byte tag = prefix.Tag;

      if (tag == NativeMessageTag.PlayerRepDamage && received.Sender != null) {
        var data = received.ReadData<PlayerRepDamageData>();
        Attack attack = data.Attack.Attack;
        // The pierce flag comes from the attack type's name, for example a name containing
        // "Piercing" matches case-insensitively.
        bool pierce = attack.attackType.ToString().IndexOf("Pierc", StringComparison.OrdinalIgnoreCase) >= 0;
        entry.Bot.NetHit(attack.damage, (int)data.Part, pierce, received.Sender.Value);
      }
      else if (tag == NativeMessageTag.PlayerRepTeleport) {
        // Teleports are honored only when sent by small ID 0.
        if (received.Sender != null && received.Sender.Value == 0) {
          var data = received.ReadData<PlayerRepTeleportData>();
          RigManagerExtensions.TeleportToPosition(entry.Bot.rig, data.Position, true);
        }
      }
      else if (tag == NativeMessageTag.EntityDataRequest || tag == NativeMessageTag.Module) {
        NativeMessageHandler.Handlers[tag]?.Handle(received);
        // Entity requests and module messages go to the library's own handlers and also force a
        // grip refresh.
        entry.NextGrips = 0f;
      }
      else if (Unhandled.Add(tag))
        MelonLogger.Warning($"[DoppelFusion] Unsupported bot message: {tag}");
    }
    internal static void Remove(PlayerID id) {
      if (id == null) return;
      // Ignores null IDs and IDs whose entry has since been replaced by another PlayerID.
      if (!Entries.TryGetValue(id.SmallID, out Entry entry) || !ReferenceEquals(entry.ID, id)) return;
      // Disconnect is broadcast only while the ID is still registered, and send errors are ignored
      // so cleanup continues.
      try { if (NetworkInfo.IsHost && IsRegistered(entry)) Send(null, NativeMessageTag.Disconnect, DisconnectMessageData.Create(id.PlatformID, ""), NetworkChannel.Reliable); }
      catch (Exception) { }
      try { if (IsRegistered(entry)) id.Cleanup(); }
      finally {
        // The entry always leaves Entries, even if Cleanup throws; the lobby update is pushed only
        // in a networked, loaded level.
        Entries.Remove(id.SmallID);
        if (NetworkInfo.IsHost && NetworkSceneManager.IsLevelNetworked && !FusionSceneManager.IsLoading()) LobbyInfoManager.PushLobbyUpdate();
      }
    }
    /// <summary>
    /// Per-bot state: NextGrips and NextAvatar are due times, MouthClip and MouthSamples track the
    /// mouth source, BadRigSince is zero while the rig is fine, and HasLast, LastPelvis, LastPoseAt
    /// and Vel feed SmoothVelocity.
    /// </summary>
    internal sealed class Entry {
      public Bot Bot;
      public PlayerID ID;
      public NetworkPlayer Player;
      public string Avatar;
      public Vector3 Scale;
      public int AvatarInstance;
      public SerializedAvatarStats Stats;
      public Grip LeftGrip, RightGrip;
      public bool Ragdoll;
      public float NextGrips, NextAvatar;
      public int MouthClip, MouthSamples;
      public float BadRigSince;
      public bool HasLast;
      public Vector3 LastPelvis;
      public float LastPoseAt;
      public Vector3 Vel;
    }
    sealed class VoiceStream {
      public Entry Entry;
      /// <summary>
      /// Samples are interleaved by channel, frames of Channels floats each.
      /// </summary>
      public float[] Samples;
      public int Channels, Frequency;
      public float Start, Pitch = 1; // real start time of the clip
      public int Sent; // output-sample cursor
    }
    /// <summary>
    /// Holds at most one stream per bot, since StartVoice removes the older one.
    /// </summary>
    static readonly List<VoiceStream> _voices = new();

    internal static void StopVoice() { _voices.Clear(); }

    internal static void StartVoice(Bot bot, AudioClip clip, float offset = 0, float pitch = 1) {
      try {
        if (!_ready || !NetworkInfo.IsHost || clip == null) return;
        Entry entry = null;
        foreach (Entry candidate in Entries.Values)
          if (ReferenceEquals(candidate.Bot, bot)) { entry = candidate; break; }
        if (entry == null) return;
        int count = clip.samples * clip.channels;
        // The cap is 48000 * 2 * 30 = 2,880,000 interleaved samples.
        if (count <= 0 || count > 48000 * 2 * 30) return; // at most 30 s of 48 kHz stereo
        var cache = new Il2CppStructArray<float>(count);
        if (!clip.GetData(cache, 0)) return;
        var data = new float[count];
        // Copies out of the runtime array into a managed one.
        for (int i = 0; i < count; i++) data[i] = cache[i];
        _voices.RemoveAll(v => ReferenceEquals(v.Entry, entry)); // one utterance per bot
        _voices.Add(new VoiceStream {
          Entry = entry, Samples = data, Channels = Mathf.Max(1, clip.channels),
          Frequency = Mathf.Max(1, clip.frequency), Pitch = Mathf.Clamp(pitch, 0.5f, 2f),
          Start = Time.realtimeSinceStartup - offset, Sent = (int)(offset * AudioSettings.outputSampleRate)
        });
      } catch (Exception e) { MelonLogger.Warning($"[DoppelFusion] voice start: {e.Message}"); }
    }
    static void PollMouths() {
      foreach (Entry entry in Entries.Values) {
        try {
          AudioSource source = entry.Bot.rig.physicsRig.headSfx.mouthSrc;
          // Not playing resets MouthClip to 0, so the same clip starting again counts as new.
          if (source == null || !source.isPlaying || source.clip == null) { entry.MouthClip = 0; continue; }
          int clip = source.clip.GetInstanceID(), time = source.timeSamples;
          // A different clip, or a playback position that moved backwards (restart or loop),
          // starts a new stream from the current time.
          bool switched = clip != entry.MouthClip || time < entry.MouthSamples;
          entry.MouthClip = clip;
          entry.MouthSamples = time;
          if (switched) StartVoice(entry.Bot, source.clip, source.time, source.pitch);
        } catch (Exception) { }
      }
    }

    static void PumpVoice(float now) {
      // Turning the option off discards every pending stream.
      if (!Extras.VoiceNet.Value) { _voices.Clear(); return; }
      PollMouths();
      if (_voices.Count == 0) return;
      int outRate = AudioSettings.outputSampleRate;
      float volume = Mathf.Clamp01(Extras.VoiceVolume.Value);
      // Iterates backwards so streams can be removed in place.
      for (int i = _voices.Count - 1; i >= 0; i--) {
        VoiceStream stream = _voices[i];
        try {
          // A level swap can leave a stream holding a PlayerID that is no longer registered.
          // Do not voice into the next scene.
          if (!IsRegistered(stream.Entry)) { _voices.RemoveAt(i); continue; }
          int srcFrames = stream.Samples.Length / stream.Channels;
          // Whole clip length in output samples: a 44100 Hz clip of 44100 frames gives 48000 at 48
          // kHz output, or 24000 at pitch 2.
          int outTotal = (int)((double)srcFrames * outRate / (stream.Frequency * (double)stream.Pitch));
          // Sending is paced by real time: 0.1 s after Start, target is 4800 at 48 kHz, capped at
          // outTotal.
          int target = Mathf.Min(outTotal, (int)((now - stream.Start) * outRate));
          int due = target - stream.Sent;
          if (due > 0) {
            var pcm = new short[due];
            for (int k = 0; k < due; k++) { // resample from source pitch, mono mix, 16-bit
              // Linear interpolation between frames: pos 10.25 reads frames 10 and 11 with weight
              // 0.25, each summed over channels.
              double pos = (stream.Sent + k) * (double)stream.Frequency * stream.Pitch / outRate;
              int f = Mathf.Min((int)pos, srcFrames - 1), g = Mathf.Min(f + 1, srcFrames - 1);
              float fr = (float)(pos - f), sum = 0, up = 0;
              for (int c = 0; c < stream.Channels; c++) {
                sum += stream.Samples[f * stream.Channels + c];
                up += stream.Samples[g * stream.Channels + c];
              }
              // Dividing by Channels makes a mono mix; volume is applied before clamping to 16-bit
              // range.
              float s = (sum + (up - sum) * fr) / stream.Channels * volume;
              pcm[k] = (short)(Mathf.Clamp(s, -1f, 1f) * 32767f);
            }
            stream.Sent = target;
            Send(stream.Entry.ID, NativeMessageTag.PlayerVoiceChat,
                 new PlayerVoiceChatData { Bytes = VoiceConverter.Encode(pcm) },
                 NetworkChannel.Unreliable);
          }
          // A stream ends once its whole length has been sent, and any exception also discards it.
          if (stream.Sent >= outTotal) _voices.RemoveAt(i);
        } catch (Exception e) { _voices.RemoveAt(i); MelonLogger.Warning($"[DoppelFusion] voice send: {e.Message}"); }
      }
    }
    /// <summary>
    /// Poses go out at 20 Hz, grips refresh every 3 s, avatar changes at most every 0.5 s, and a
    /// missing rig gets 2 s grace.
    /// </summary>
    const float PoseRate = 1f / 20f, GripRefresh = 3f, AvatarGap = 0.5f, RigGrace = 2f;
    // Called every late update: Doppel's packets are rerouted, then on the host each bot player is
    // kept in step with its bot (avatar, ragdoll, pose, grips) and its voice is sent.
    internal static void Update() {
      if (!_ready) return;
      WrapSend();
      if (!NetworkInfo.IsHost) return;
      float now = Time.realtimeSinceStartup;
      // One pose decision per frame, shared by every bot.
      bool poseDue = now >= _nextPose;
      if (poseDue) _nextPose = now + PoseRate;
      // Iterates over a copy because Remove edits Entries.
      foreach (Entry entry in Entries.Values.ToArray()) {
        if (!IsRegistered(entry)) { Remove(entry.ID); continue; }
        RigManager rig = entry.Bot.rig;
        if (rig == null || rig.avatar == null) {
          // A bot between avatars keeps its player for a short grace; after that it is dropped.
          if (entry.BadRigSince <= 0) entry.BadRigSince = now;
          else if (now - entry.BadRigSince > RigGrace) {
            // The warning is limited to one per 10 s; the removal itself always happens.
            if (now >= _nextWarning) {
              _nextWarning = now + 10f;
              MelonLogger.Warning($"[DoppelFusion] player {entry.ID.SmallID} lost its rig and was removed.");
            }
            Remove(entry.ID);
          }
          continue;
        }
        entry.BadRigSince = 0;
        Il2CppSLZ.VRMK.Avatar avatar = rig.avatar;
        // An avatar counts as changed on a new instance or a scale shift whose squared length
        // exceeds 1e-6 (about 0.001 units).
        bool changed = avatar.GetInstanceID() != entry.AvatarInstance || (avatar.transform.localScale - entry.Scale).sqrMagnitude > 1e-6f;
        // A change inside the gap is not lost; the comparison still differs on a later frame.
        if (changed && now >= entry.NextAvatar) {
          entry.NextAvatar = now + AvatarGap;
          ReadAvatar(entry);
          entry.Player.AvatarSetter.SwapAvatar(entry.Stats, entry.Avatar);
          Send(entry.ID, NativeMessageTag.PlayerRepAvatar,
              new PlayerRepAvatarData { Stats = entry.Stats, Barcode = entry.Avatar }, NetworkChannel.Reliable);
        }
        bool down = BotDown != null && (bool)BotDown.GetValue(entry.Bot);
        // Ragdoll state is sent only when it flips.
        if (down != entry.Ragdoll) {
          entry.Ragdoll = down;
          Send(entry.ID, NativeMessageTag.PhysicsRigState,
            PhysicsRigStateData.Create(PhysicsRigStateType.RAGDOLL, down, false), NetworkChannel.Reliable);
        }
        if (poseDue) {
          var pose = new RigPose();
          pose.ReadSkeleton(new RigSkeleton(rig));
          // Health values are converted with Convert.ToSingle, so any numeric field type works.
          pose.Health = BotHealth != null ? Convert.ToSingle(BotHealth.GetValue(entry.Bot)) : 1f;
          pose.MaxHealth = BotMaxHealth != null ? Convert.ToSingle(BotMaxHealth.GetValue(entry.Bot)) : 1f;
          SmoothVelocity(entry, pose, now);
          Send(entry.ID, NativeMessageTag.PlayerPoseUpdate, PlayerPoseUpdateData.Create(pose), NetworkChannel.Unreliable);
        }
        // A refresh resends both hands' state, so a player who missed a grab still sees it.
        bool refresh = now >= entry.NextGrips;
        if (refresh) entry.NextGrips = now + GripRefresh;
        SyncGrip(entry, rig.physicsRig.leftHand, ref entry.LeftGrip, refresh);
        SyncGrip(entry, rig.physicsRig.rightHand, ref entry.RightGrip, refresh);
      }
      // Voice is sent after every bot has been updated.
      PumpVoice(now);
    }
    internal static void Clear() {
      _voices.Clear();
      foreach (Entry entry in Entries.Values.ToArray()) {
        // Each removal is guarded separately, so one failing bot does not stop the rest.
        try { Remove(entry.ID); } catch (Exception e) { MelonLogger.Warning($"[DoppelFusion] Player cleanup: {e.Message}"); }
      }
      // Resetting the throttle makes the first Update afterwards send poses at once.
      _nextPose = 0;
    }
  }
}
