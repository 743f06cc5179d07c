// Stand-in for LabFusion, the multiplayer mod that cannot be had here. It keeps one lobby in this
// process: the local player (host or client), remote players with rigs, and the bot players the mod
// adds. Every message is really serialized (a prefix with tag and sender, then the data's fields)
// and MessageSender delivers it to the remote player it is addressed to, whose inbox `net` reads.
// What a remote player sends to a bot, the server relays through MessageSender to the bot's id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.VRMK;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Grabbables;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.Scene;
using LabFusion.UI;
using LabFusion.Utilities;
using LabFusion.Voice;
using UnityEngine;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int GetSize();
        void Serialize(INetSerializer serializer);
    }

    // One interface both ways: a writer writes each value, a reader fills it in.
    public interface INetSerializer
    {
        void SerializeValue(ref byte value);
        void SerializeValue(ref bool value);
        void SerializeValue(ref int value);
        void SerializeValue(ref ushort value);
        void SerializeValue(ref ulong value);
        void SerializeValue(ref float value);
        void SerializeValue(ref string value);
        void SerializeValue(ref Vector3 value);
        void SerializeValue(ref byte[] value);
        void SerializeValue<T>(ref T value) where T : INetSerializable, new();
    }

    public static class SerializerExtensions
    {
        public static void SerializeEnum<T>(this INetSerializer s, ref T value) where T : struct, Enum
        {
            byte b = Convert.ToByte(value);
            s.SerializeValue(ref b);
            value = (T)Enum.ToObject(typeof(T), b);
        }

        public static void SerializeOptional(this INetSerializer s, ref byte? value)
        {
            bool has = value.HasValue;
            byte b = value ?? 0;
            s.SerializeValue(ref has);
            s.SerializeValue(ref b);
            value = has ? b : null;
        }
    }

    public sealed class NetWriter : INetSerializer, IDisposable
    {
        private readonly MemoryStream _stream;
        private readonly BinaryWriter _w;

        private NetWriter(int capacity) { _stream = new MemoryStream(capacity); _w = new BinaryWriter(_stream); }

        public static NetWriter Create(int capacity) { return new NetWriter(Math.Max(0, capacity)); }

        public byte[] ToArray() { _w.Flush(); return _stream.ToArray(); }
        public void Dispose() { _w.Dispose(); }

        public void SerializeValue(ref byte value) { _w.Write(value); }
        public void SerializeValue(ref bool value) { _w.Write(value); }
        public void SerializeValue(ref int value) { _w.Write(value); }
        public void SerializeValue(ref ushort value) { _w.Write(value); }
        public void SerializeValue(ref ulong value) { _w.Write(value); }
        public void SerializeValue(ref float value) { _w.Write(value); }
        public void SerializeValue(ref string value) { _w.Write(value ?? ""); }
        public void SerializeValue(ref Vector3 value) { _w.Write(value.x); _w.Write(value.y); _w.Write(value.z); }
        public void SerializeValue(ref byte[] value) { _w.Write(value.Length); _w.Write(value); }
        public void SerializeValue<T>(ref T value) where T : INetSerializable, new() { value.Serialize(this); }
    }

    public sealed class NetReader : INetSerializer, IDisposable
    {
        private readonly BinaryReader _r;

        private NetReader(byte[] bytes) { _r = new BinaryReader(new MemoryStream(bytes)); }

        public static NetReader Create(byte[] bytes) { return new NetReader(bytes); }

        // The rest of the payload, unread.
        public byte[] ReadBytes() { return _r.ReadBytes((int)(_r.BaseStream.Length - _r.BaseStream.Position)); }
        public void Dispose() { _r.Dispose(); }

        public void SerializeValue(ref byte value) { value = _r.ReadByte(); }
        public void SerializeValue(ref bool value) { value = _r.ReadBoolean(); }
        public void SerializeValue(ref int value) { value = _r.ReadInt32(); }
        public void SerializeValue(ref ushort value) { value = _r.ReadUInt16(); }
        public void SerializeValue(ref ulong value) { value = _r.ReadUInt64(); }
        public void SerializeValue(ref float value) { value = _r.ReadSingle(); }
        public void SerializeValue(ref string value) { value = _r.ReadString(); }
        public void SerializeValue(ref Vector3 value) { value = new Vector3(_r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle()); }
        public void SerializeValue(ref byte[] value) { value = _r.ReadBytes(_r.ReadInt32()); }
        public void SerializeValue<T>(ref T value) where T : INetSerializable, new() { value = new T(); value.Serialize(this); }
    }
}

namespace LabFusion.Representation
{
    public enum PermissionLevel { GUEST, DEFAULT, OPERATOR, OWNER }
}

namespace LabFusion.Preferences
{
    public static class CommonPreferences
    {
        public static bool NameTags { get; set; } = true;
    }
}

namespace LabFusion.Player
{
    public class PlayerID
    {
        public PlayerID(ulong platformId, byte smallId, Dictionary<string, string> metadata, List<string> equippedItems)
        {
            PlatformID = platformId;
            SmallID = smallId;
            Metadata = new PlayerMetadata(this, metadata);
        }

        public ulong PlatformID { get; }
        public byte SmallID { get; }
        public bool IsValid { get; private set; } = true;
        public bool IsMe { get { return ReferenceEquals(this, PlayerIDManager.LocalID); } }
        public PlayerMetadata Metadata { get; }

        public void Insert() { PlayerIDManager.Add(this); }

        public void Cleanup()
        {
            IsValid = false;
            PlayerIDManager.Remove(this);
            NetworkPlayer.RemoveFor(this);
        }

        public override string ToString() { return Metadata.Metadata.LocalDictionary.TryGetValue("Username", out var n) ? n : SmallID.ToString(); }
    }

    public class PlayerMetadata
    {
        private readonly PlayerID _owner;

        internal PlayerMetadata(PlayerID owner, Dictionary<string, string> values)
        {
            _owner = owner;
            Metadata = new NetworkMetadata { LocalDictionary = values ?? new Dictionary<string, string>() };
            PermissionLevel = new MetadataVariable(Metadata, "PermissionLevel");
        }

        public bool IsValid { get { return _owner.IsValid; } }
        public MetadataVariable PermissionLevel { get; }
        public NetworkMetadata Metadata { get; }
    }

    public class MetadataVariable
    {
        private readonly NetworkMetadata _metadata;
        private readonly string _key;

        internal MetadataVariable(NetworkMetadata metadata, string key) { _metadata = metadata; _key = key; }

        public string GetValue() { return _metadata.LocalDictionary.TryGetValue(_key, out var v) ? v : ""; }
    }

    public class NetworkMetadata
    {
        public Dictionary<string, string> LocalDictionary { get; internal set; }

        public void ForceSetLocalMetadata(string key, string value) { LocalDictionary[key] = value; }
    }

    public struct PlayerReference
    {
        public byte SmallID;

        public PlayerReference(byte smallId) { SmallID = smallId; }
    }

    public static class PlayerIDManager
    {
        private static readonly List<PlayerID> _ids = new List<PlayerID>();

        public static PlayerID LocalID { get; internal set; }
        public static IEnumerable<PlayerID> PlayerIDs { get { return _ids; } }

        public static PlayerID GetPlayerID(byte smallId) { return _ids.FirstOrDefault(p => p.SmallID == smallId); }

        public static bool HasPlayerID(ulong platformId) { return _ids.Any(p => p.PlatformID == platformId); }

        // The lowest small id no one holds.
        public static byte? GetUniquePlayerID()
        {
            for (int i = 0; i < 255; i++)
                if (GetPlayerID((byte)i) == null) return (byte)i;
            return null;
        }

        internal static void Add(PlayerID id)
        {
            _ids.RemoveAll(p => p.SmallID == id.SmallID);
            _ids.Add(id);
        }

        internal static void Remove(PlayerID id) { _ids.Remove(id); }
    }
}

namespace LabFusion.Data
{
    public class SerializedAvatarStats : INetSerializable
    {
        public float Height;

        public SerializedAvatarStats() { }
        public SerializedAvatarStats(Avatar avatar) { Height = avatar.height; }

        public int GetSize() { return 4; }
        public void Serialize(INetSerializer s) { s.SerializeValue(ref Height); }
    }

    public class ComponentHashData : INetSerializable
    {
        public int Hash;

        public int GetSize() { return 4; }
        public void Serialize(INetSerializer s) { s.SerializeValue(ref Hash); }
    }

    // Where the grip sits from the hand, then what was grabbed.
    public abstract class SerializedGrab : INetSerializable
    {
        public Vector3 Offset;

        public void WriteDefaultGrip(Hand hand, Grip grip) { Offset = grip.transform.position - hand.transform.position; }

        public int GetSize() { return 16; }

        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Offset);
            SerializeTarget(s);
        }

        protected abstract void SerializeTarget(INetSerializer s);
    }

    public class SerializedWorldGrab : SerializedGrab
    {
        public byte WorldId;

        public SerializedWorldGrab() { }
        public SerializedWorldGrab(byte worldId) { WorldId = worldId; }

        protected override void SerializeTarget(INetSerializer s) { s.SerializeValue(ref WorldId); }
        public override string ToString() { return "world of " + WorldId; }
    }

    public class SerializedStaticGrab : SerializedGrab
    {
        public ComponentHashData Data;

        public SerializedStaticGrab() { }
        public SerializedStaticGrab(ComponentHashData data) { Data = data; }

        protected override void SerializeTarget(INetSerializer s) { s.SerializeValue(ref Data); }
        public override string ToString() { return "static " + Data.Hash; }
    }

    public class SerializedEntityGrab : SerializedGrab
    {
        public ushort Index, EntityId;

        public SerializedEntityGrab() { }
        public SerializedEntityGrab(ushort index, ushort entityId) { Index = index; EntityId = entityId; }

        protected override void SerializeTarget(INetSerializer s) { s.SerializeValue(ref Index); s.SerializeValue(ref EntityId); }
        public override string ToString() { return "entity " + EntityId + " grip " + Index; }
    }
}

namespace LabFusion.Grabbables
{
    public enum GrabGroup { UNKNOWN, WORLD_GRIP, STATIC, ENTITY }

    public static class GrabHelper
    {
        // A grip on a body that is not networked is pulled into the hand locally.
        public static void SendObjectForcePull(Hand hand, Grip grip)
        {
            var rb = grip.GetComponentInParent<Rigidbody>();
            if (rb != null) rb.position = rb.position + (hand.transform.position - grip.transform.position);
        }
    }
}

namespace LabFusion.Marrow.Extenders
{
    public class GripCache
    {
        private readonly Dictionary<Grip, NetworkEntity> _map = new Dictionary<Grip, NetworkEntity>();

        public bool TryGet(Grip grip, out NetworkEntity entity) { return _map.TryGetValue(grip, out entity); }
        internal void Add(Grip grip, NetworkEntity entity) { _map[grip] = entity; }
    }

    public class GripExtender
    {
        private readonly List<Grip> _grips;

        public static GripCache Cache { get; } = new GripCache();

        private GripExtender(List<Grip> grips) { _grips = grips; }

        public ushort? GetIndex(Grip grip)
        {
            int i = _grips.IndexOf(grip);
            return i < 0 ? null : (ushort?)i;
        }

        // The host makes a body's grips one networked entity that it owns.
        public static NetworkEntity Register(IEnumerable<Grip> grips)
        {
            var list = grips.ToList();
            var entity = NetworkEntityManager.Register(PlayerIDManager.LocalID, new GripExtender(list));
            foreach (var g in list) Cache.Add(g, entity);
            return entity;
        }
    }
}

namespace LabFusion.Patching
{
    public class ComponentHashTable
    {
        // A static grip is known by a hash of its path in the level.
        public ComponentHashData GetDataFromComponent(Grip grip)
        {
            if (grip == null) return null;
            int hash = 17;
            for (var t = grip.transform; t != null; t = t.parent)
                foreach (char c in t.name) hash = hash * 31 + c;
            return new ComponentHashData { Hash = hash };
        }
    }

    public static class GripPatches
    {
        public static ComponentHashTable HashTable { get; } = new ComponentHashTable();
    }
}

namespace LabFusion.Extensions
{
    public static class RigManagerExtensions
    {
        public static void TeleportToPosition(this RigManager rig, Vector3 position, bool zeroVelocity)
        {
            rig.transform.position = position;
        }
    }
}

namespace LabFusion.Scene
{
    public static class NetworkSceneManager
    {
        public static bool IsLevelNetworked { get { return NetworkInfo.HasServer; } }

        public static event Action<PlayerID, string> OnPlayerLoadedIntoLevel;

        internal static void PlayerLoaded(PlayerID id, string barcode) { OnPlayerLoadedIntoLevel?.Invoke(id, barcode); }
    }

    public static class FusionSceneManager
    {
        internal static bool Loading;

        public static bool IsLoading() { return Loading; }
        public static string Barcode { get { return UnityEngine.SceneManagement.SceneManager.ActiveScene; } }
    }
}

namespace LabFusion.Utilities
{
    public static class MultiplayerHooking
    {
        public static event Action OnLoadingBegin;
        public static event Action OnDisconnected;
        public static event Action<PlayerID> OnPlayerLeft;

        internal static void LoadingBegin() { OnLoadingBegin?.Invoke(); }
        internal static void Disconnected() { OnDisconnected?.Invoke(); }
        internal static void PlayerLeft(PlayerID id) { OnPlayerLeft?.Invoke(id); }
    }
}

namespace LabFusion.Voice
{
    public class JawFlapper
    {
        public float Amplitude { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateJaw(float amplitude, float deltaTime) { Amplitude = amplitude; }
    }

    public class VoiceSpeaker
    {
        internal float TalkingUntil;

        public float Amplitude { get { return Time.time < TalkingUntil ? 0.5f : 0f; } }
    }

    public class VoiceManager
    {
        private readonly Dictionary<PlayerID, VoiceSpeaker> _speakers = new Dictionary<PlayerID, VoiceSpeaker>();

        public VoiceSpeaker GetSpeaker(PlayerID id)
        {
            if (id == null) return null;
            if (!_speakers.TryGetValue(id, out var s)) _speakers[id] = s = new VoiceSpeaker();
            return s;
        }
    }

    public static class VoiceInfo
    {
        internal static readonly VoiceSpeaker Local = new VoiceSpeaker();

        public static float VoiceAmplitude { get { return Local.Amplitude; } }
        public static VoiceManager VoiceManager { get; } = new VoiceManager();
    }

    // 16-bit samples as little-endian bytes.
    public static class VoiceConverter
    {
        public static byte[] Encode(short[] pcm)
        {
            var bytes = new byte[pcm.Length * 2];
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }
}

namespace LabFusion.UI
{
    public abstract class HeadUIElement
    {
    }
}

namespace LabFusion.Senders
{
    public static class PlayerSender
    {
        public static void SendPlayerPose(PlayerID id, RigManager rig)
        {
            var pose = new RigPose();
            pose.ReadSkeleton(new RigSkeleton(rig));
            Lobby.Broadcast(NativeMessageTag.PlayerPoseUpdate, PlayerPoseUpdateData.Create(pose), id.SmallID);
        }
    }
}

namespace LabFusion.Entities
{
    public class RigRefs
    {
        public RigManager RigManager;
        public Transform Head;
    }

    public class AvatarSetter
    {
        public string Barcode { get; private set; }
        public SerializedAvatarStats Stats { get; private set; }

        public void SwapAvatar(SerializedAvatarStats stats, string barcode) { Stats = stats; Barcode = barcode; }
    }

    public class NetworkEntity
    {
        private PlayerID _owner;
        internal readonly List<object> Extenders = new List<object>();

        internal NetworkEntity(ushort id, PlayerID owner) { ID = id; _owner = owner; }

        public ushort ID { get; }
        public bool IsRegistered { get; internal set; } = true;
        public bool IsOwner { get { return _owner != null && ReferenceEquals(_owner, PlayerIDManager.LocalID); } }
        public bool IsOwnerLocked { get; private set; }

        public void UnlockOwner() { IsOwnerLocked = false; }
        public void LockOwner() { IsOwnerLocked = true; }
        public void SetOwner(PlayerID owner) { _owner = owner; }
        public T GetExtender<T>() where T : class { return Extenders.OfType<T>().FirstOrDefault(); }
    }

    public static class NetworkEntityManager
    {
        private static ushort _next;

        internal static NetworkEntity Register(PlayerID owner, params object[] extenders)
        {
            var e = new NetworkEntity(++_next, owner);
            e.Extenders.AddRange(extenders);
            return e;
        }

        public static void TakeOwnership(NetworkEntity entity)
        {
            if (!entity.IsOwnerLocked) entity.SetOwner(PlayerIDManager.LocalID);
        }
    }

    public class NetworkPlayer
    {
        private static readonly List<NetworkPlayer> _players = new List<NetworkPlayer>();

        internal NetworkPlayer(PlayerID id)
        {
            PlayerID = id;
            NetworkEntity = NetworkEntityManager.Register(id);
            _players.Add(this);
        }

        public static IEnumerable<NetworkPlayer> Players { get { return _players; } }
        public PlayerID PlayerID { get; }
        public NetworkEntity NetworkEntity { get; }
        public RigRefs RigRefs { get; private set; }
        public bool HasRig { get { return RigRefs != null && RigRefs.RigManager != null; } }
        public AvatarSetter AvatarSetter { get; } = new AvatarSetter();
        public JawFlapper JawFlapper { get; } = new JawFlapper();

        // Looks for the rig of this player among the lobby's remote players.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindRigManager()
        {
            var rig = Lobby.RigOf(PlayerID);
            if (rig != null) OnFoundRigManager(rig);
        }

        private void OnFoundRigManager(RigManager rig)
        {
            RigRefs = new RigRefs { RigManager = rig, Head = rig.physicsRig.m_head };
        }

        // A player owned here sends its rig's pose to the others.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnOwnedUpdate()
        {
            if (HasRig) LabFusion.Senders.PlayerSender.SendPlayerPose(PlayerID, RigRefs.RigManager);
        }

        // The stand-in has no controller rig to drive from a received pose.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnOverrideControllerRig()
        {
        }

        internal static void RemoveFor(PlayerID id) { _players.RemoveAll(p => ReferenceEquals(p.PlayerID, id)); }

        // The game loop's part: each player updates, and its jaw follows its voice.
        public static void UpdateAll(float dt)
        {
            foreach (var p in _players.ToList())
            {
                if (p.NetworkEntity.IsOwner) p.OnOwnedUpdate();
                else p.OnOverrideControllerRig();
                p.JawFlapper.UpdateJaw(VoiceInfo.VoiceManager.GetSpeaker(p.PlayerID).Amplitude, dt);
            }
        }
    }

    public static class NetworkPlayerManager
    {
        public static NetworkPlayer CreateNetworkPlayer(PlayerID id)
        {
            var player = new NetworkPlayer(id);
            player.FindRigManager();
            return player;
        }
    }

    public class RigSkeleton
    {
        public RigManager RigManager { get; }

        public RigSkeleton(RigManager rig) { RigManager = rig; }
    }

    public class BodyPose
    {
        public Vector3 Position;
        public Vector3 Velocity;
    }

    public class RigPose : INetSerializable
    {
        public BodyPose PelvisPose { get; } = new BodyPose();
        public Vector3 HeadPosition;
        public float Health, MaxHealth;

        // The pelvis sits at half the avatar's height.
        public void ReadSkeleton(RigSkeleton skeleton)
        {
            var rig = skeleton.RigManager;
            float h = rig.avatar != null ? rig.avatar.height : 1.8f;
            PelvisPose.Position = rig.transform.position + Vector3.up * (h * 0.5f);
            HeadPosition = rig.physicsRig.m_head.position;
        }

        public int GetSize() { return 44; }

        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref PelvisPose.Position);
            s.SerializeValue(ref PelvisPose.Velocity);
            s.SerializeValue(ref HeadPosition);
            s.SerializeValue(ref Health);
            s.SerializeValue(ref MaxHealth);
        }
    }

    public class RigNameTag : HeadUIElement
    {
        public string Username { get; set; }
        public Color Color { get; set; } = Color.white;
    }

    // A popup above a rig's head; its layout object is scaled by the avatar's height.
    public class RigHeadUI
    {
        private static readonly List<RigHeadUI> _spawned = new List<RigHeadUI>();
        private readonly List<HeadUIElement> _elements = new List<HeadUIElement>();
        private Transform _layoutTransform;

        public static IReadOnlyList<RigHeadUI> Spawned { get { return _spawned; } }
        public IReadOnlyList<HeadUIElement> Elements { get { return _elements; } }
        public bool Visible { get; set; } = true;
        public RigManager Rig { get; private set; }
        public Vector3 Scale { get { return _layoutTransform != null ? _layoutTransform.localScale : Vector3.zero; } }

        public void RegisterElement(HeadUIElement element) { _elements.Add(element); }

        public void Spawn()
        {
            _layoutTransform = new GameObject("RigHeadUI").transform;
            _spawned.Add(this);
        }

        public void Despawn()
        {
            if (_layoutTransform != null) UnityEngine.Object.Destroy(_layoutTransform.gameObject);
            _spawned.Remove(this);
        }

        public void UpdateScale(RigManager rig)
        {
            float s = rig.avatar != null ? rig.avatar.height / 1.8f : 1f;
            _layoutTransform.localScale = new Vector3(s, s, s);
        }

        public void UpdateTransform(RigManager rig)
        {
            Rig = rig;
            _layoutTransform.position = rig.physicsRig.m_head.position + Vector3.up * (0.3f * _layoutTransform.localScale.y);
        }
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; internal set; }
        public static bool IsHost { get; internal set; }
    }

    public enum NetworkChannel : byte { Reliable, Unreliable }

    public enum RelayType : byte { None, ToServer, ToClients, ToOtherClients }

    public struct MessageRoute
    {
        public RelayType Type;
        public NetworkChannel Channel;

        public MessageRoute(RelayType type, NetworkChannel channel) { Type = type; Channel = channel; }
    }

    public static class CommonMessageRoutes
    {
        public static MessageRoute None { get { return new MessageRoute(RelayType.None, NetworkChannel.Reliable); } }
    }

    public class MessagePrefix : INetSerializable
    {
        public byte Tag;
        public byte? Sender;
        public MessageRoute Route;

        public int GetSize() { return 5; }

        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Tag);
            s.SerializeOptional(ref Sender);
            s.SerializeEnum(ref Route.Type);
            s.SerializeEnum(ref Route.Channel);
        }
    }

    public sealed class NetMessage : IDisposable
    {
        private byte[] _bytes;

        public static NetMessage Create(byte tag, NetWriter writer, MessageRoute route, byte? sender)
        {
            using var head = NetWriter.Create(5);
            var prefix = new MessagePrefix { Tag = tag, Sender = sender, Route = route };
            head.SerializeValue(ref prefix);
            return new NetMessage { _bytes = head.ToArray().Concat(writer.ToArray()).ToArray() };
        }

        public byte[] ToByteArray() { return _bytes; }
        public void Dispose() { }
    }

    public class ReceivedMessage
    {
        public MessageRoute Route;
        public byte? Sender;
        public byte[] Bytes;
        public bool IsServerHandled;

        public T ReadData<T>() where T : INetSerializable, new()
        {
            using var reader = NetReader.Create(Bytes);
            T data = default;
            reader.SerializeValue(ref data);
            return data;
        }
    }

    public static class NativeMessageTag
    {
        public const byte ConnectionResponse = 1, Disconnect = 2, PlayerMetadataResponse = 3, PlayerPoseUpdate = 4,
            PlayerRepAvatar = 5, PlayerRepGrab = 6, PlayerRepRelease = 7, PhysicsRigState = 8, PlayerRepDamage = 9,
            PlayerRepTeleport = 10, EntityDataRequest = 11, Module = 12, PlayerVoiceChat = 13;

        public static string Name(byte tag)
        {
            return typeof(NativeMessageTag).GetFields().FirstOrDefault(f => (byte)f.GetValue(null) == tag)?.Name ?? "Tag" + tag;
        }
    }

    public class MessageHandler
    {
        public int Handled { get; private set; }

        public virtual void Handle(ReceivedMessage received) { Handled++; }
    }

    public static class NativeMessageHandler
    {
        public static readonly MessageHandler[] Handlers = new MessageHandler[256];

        static NativeMessageHandler()
        {
            Handlers[NativeMessageTag.EntityDataRequest] = new MessageHandler();
            Handlers[NativeMessageTag.Module] = new MessageHandler();
        }
    }

    public static class MessageSender
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendFromServer(byte userId, NetworkChannel channel, NetMessage message)
        {
            Lobby.Deliver(PlayerIDManager.GetPlayerID(userId), message.ToByteArray());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendFromServer(ulong userId, NetworkChannel channel, NetMessage message)
        {
            Lobby.Deliver(PlayerIDManager.PlayerIDs.FirstOrDefault(p => p.PlatformID == userId), message.ToByteArray());
        }
    }

    public static class LobbyInfoManager
    {
        public static int Updates { get; private set; }

        public static void PushLobbyUpdate() { Updates++; }
    }

    public enum PhysicsRigStateType : byte { RAGDOLL, PHYSICAL, LEG_SHUTOFF }

    public enum BodyPart : byte { HEAD, CHEST, ARM, LEG }

    public class PlayerRepReleaseData : INetSerializable
    {
        public Handedness Handedness;

        public int GetSize() { return 1; }
        public void Serialize(INetSerializer s) { s.SerializeEnum(ref Handedness); }
        public override string ToString() { return "release " + Handedness; }
    }

    public class PlayerRepGrabData : INetSerializable
    {
        public Handedness Handedness;
        public GrabGroup Group;
        public SerializedGrab SerializedGrab;

        public int GetSize() { return 2 + SerializedGrab.GetSize(); }

        public void Serialize(INetSerializer s)
        {
            s.SerializeEnum(ref Handedness);
            s.SerializeEnum(ref Group);
            if (SerializedGrab == null)
                SerializedGrab = Group == GrabGroup.WORLD_GRIP ? new SerializedWorldGrab() : Group == GrabGroup.STATIC ? new SerializedStaticGrab() : new SerializedEntityGrab();
            SerializedGrab.Serialize(s);
        }

        public override string ToString() { return "grab " + Handedness + " " + Group + " " + SerializedGrab; }
    }

    public class PlayerMetadataData : INetSerializable
    {
        public PlayerReference Player;
        public string Key, Value;

        public int GetSize() { return 1 + Encoding.UTF8.GetByteCount(Key + Value) + 2; }

        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Player.SmallID);
            s.SerializeValue(ref Key);
            s.SerializeValue(ref Value);
        }

        public override string ToString() { return "player " + Player.SmallID + " " + Key + " = " + Value; }
    }

    public class ConnectionResponseData : INetSerializable
    {
        public ulong PlatformID;
        public byte SmallID;
        public Dictionary<string, string> Metadata = new Dictionary<string, string>();
        public string AvatarBarcode;
        public SerializedAvatarStats AvatarStats;
        public bool IsInitialJoin;

        public static ConnectionResponseData Create(PlayerID id, string avatarBarcode, SerializedAvatarStats stats, bool isInitialJoin)
        {
            return new ConnectionResponseData
            {
                PlatformID = id.PlatformID, SmallID = id.SmallID, Metadata = new Dictionary<string, string>(id.Metadata.Metadata.LocalDictionary),
                AvatarBarcode = avatarBarcode, AvatarStats = stats, IsInitialJoin = isInitialJoin,
            };
        }

        public int GetSize() { return 64; }

        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref PlatformID);
            s.SerializeValue(ref SmallID);
            int count = Metadata.Count;
            s.SerializeValue(ref count);
            var pairs = Metadata.ToList();
            for (int i = 0; i < count; i++)
            {
                string k = i < pairs.Count ? pairs[i].Key : null, v = i < pairs.Count ? pairs[i].Value : null;
                s.SerializeValue(ref k);
                s.SerializeValue(ref v);
                Metadata[k] = v;
            }
            s.SerializeValue(ref AvatarBarcode);
            s.SerializeValue(ref AvatarStats);
            s.SerializeValue(ref IsInitialJoin);
        }

        public override string ToString()
        {
            return "player " + SmallID + " (" + PlatformID.ToString("X16") + ") " + string.Join(", ", Metadata.Select(kv => kv.Key + "=" + kv.Value)) + " avatar " + AvatarBarcode;
        }
    }

    public class PhysicsRigStateData : INetSerializable
    {
        public PhysicsRigStateType Type;
        public bool Value, Immediate;

        public static PhysicsRigStateData Create(PhysicsRigStateType type, bool value, bool immediate)
        {
            return new PhysicsRigStateData { Type = type, Value = value, Immediate = immediate };
        }

        public int GetSize() { return 3; }

        public void Serialize(INetSerializer s)
        {
            s.SerializeEnum(ref Type);
            s.SerializeValue(ref Value);
            s.SerializeValue(ref Immediate);
        }

        public override string ToString() { return Type + " " + (Value ? "on" : "off"); }
    }

    public class PlayerVoiceChatData : INetSerializable
    {
        public byte[] Bytes;

        public int GetSize() { return 4 + Bytes.Length; }
        public void Serialize(INetSerializer s) { s.SerializeValue(ref Bytes); }
        public override string ToString() { return Bytes.Length / 2 + " samples"; }
    }

    public class DisconnectMessageData : INetSerializable
    {
        public ulong PlatformID;
        public string Reason;

        public static DisconnectMessageData Create(ulong platformId, string reason) { return new DisconnectMessageData { PlatformID = platformId, Reason = reason }; }

        public int GetSize() { return 12; }

        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref PlatformID);
            s.SerializeValue(ref Reason);
        }

        public override string ToString() { return "player " + PlatformID.ToString("X16") + " left " + Reason; }
    }

    public class SerializedAttack : INetSerializable
    {
        public Attack Attack = new Attack();

        public int GetSize() { return 5; }

        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Attack.damage);
            s.SerializeEnum(ref Attack.attackType);
        }
    }

    public class PlayerRepDamageData : INetSerializable
    {
        public SerializedAttack Attack = new SerializedAttack();
        public BodyPart Part;

        public int GetSize() { return 6; }

        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Attack);
            s.SerializeEnum(ref Part);
        }

        public override string ToString() { return Attack.Attack.damage + " " + Attack.Attack.attackType + " to " + Part; }
    }

    public class PlayerRepTeleportData : INetSerializable
    {
        public Vector3 Position;

        public int GetSize() { return 12; }
        public void Serialize(INetSerializer s) { s.SerializeValue(ref Position); }
        public override string ToString() { return "to " + Position; }
    }

    public class PlayerPoseUpdateData : INetSerializable
    {
        public RigPose Pose;

        public static PlayerPoseUpdateData Create(RigPose pose) { return new PlayerPoseUpdateData { Pose = pose }; }

        public int GetSize() { return Pose.GetSize(); }
        public void Serialize(INetSerializer s) { s.SerializeValue(ref Pose); }

        public override string ToString()
        {
            return "pelvis " + Pose.PelvisPose.Position + " vel " + Pose.PelvisPose.Velocity + " health " + Pose.Health + "/" + Pose.MaxHealth;
        }
    }

    public class PlayerRepAvatarData : INetSerializable
    {
        public SerializedAvatarStats Stats;
        public string Barcode;

        public int GetSize() { return 4 + Encoding.UTF8.GetByteCount(Barcode ?? "") + 1; }

        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Stats);
            s.SerializeValue(ref Barcode);
        }

        public override string ToString() { return Barcode + " height " + Stats.Height.ToString("0.00"); }
    }

    // A remote player in the lobby, and what it has received.
    public class RemotePlayer
    {
        public string Name;
        public PlayerID ID;
        public RigManager Rig;
        public int VoiceSamples;
        public readonly Dictionary<string, KeyValuePair<int, string>> Inbox = new Dictionary<string, KeyValuePair<int, string>>();

        internal void Receive(string tag, string summary)
        {
            int n = Inbox.TryGetValue(tag, out var had) ? had.Key : 0;
            Inbox[tag] = new KeyValuePair<int, string>(n + 1, summary);
        }
    }

    // The lobby and its server: who is in it, and where each message goes.
    public static class Lobby
    {
        private static readonly Dictionary<byte, Func<INetSerializable>> _types = new Dictionary<byte, Func<INetSerializable>>
        {
            { NativeMessageTag.ConnectionResponse, () => new ConnectionResponseData() },
            { NativeMessageTag.Disconnect, () => new DisconnectMessageData() },
            { NativeMessageTag.PlayerMetadataResponse, () => new PlayerMetadataData() },
            { NativeMessageTag.PlayerPoseUpdate, () => new PlayerPoseUpdateData() },
            { NativeMessageTag.PlayerRepAvatar, () => new PlayerRepAvatarData() },
            { NativeMessageTag.PlayerRepGrab, () => new PlayerRepGrabData() },
            { NativeMessageTag.PlayerRepRelease, () => new PlayerRepReleaseData() },
            { NativeMessageTag.PhysicsRigState, () => new PhysicsRigStateData() },
            { NativeMessageTag.PlayerRepDamage, () => new PlayerRepDamageData() },
            { NativeMessageTag.PlayerRepTeleport, () => new PlayerRepTeleportData() },
            { NativeMessageTag.PlayerVoiceChat, () => new PlayerVoiceChatData() },
        };

        public static readonly List<RemotePlayer> Remotes = new List<RemotePlayer>();

        private static void Reset()
        {
            foreach (var r in Remotes) UnityEngine.Object.Destroy(r.Rig.gameObject);
            Remotes.Clear();
            foreach (var id in PlayerIDManager.PlayerIDs.ToList()) id.Cleanup();
            PlayerIDManager.LocalID = null;
            NetworkInfo.HasServer = false;
            NetworkInfo.IsHost = false;
        }

        private static PlayerID Local(byte smallId, string permission)
        {
            var meta = new Dictionary<string, string> { ["Username"] = "You", ["PermissionLevel"] = permission };
            var id = new PlayerID(0x0110000100000001UL, smallId, meta, new List<string>());
            id.Insert();
            PlayerIDManager.LocalID = id;
            NetworkInfo.HasServer = true;
            return id;
        }

        public static void Host()
        {
            Offline();
            Local(0, "OWNER");
            NetworkInfo.IsHost = true;
        }

        // A client in another's lobby: the host is somebody else, and this player has that permission.
        public static void Client(string permission)
        {
            Offline();
            Local(1, permission.ToUpperInvariant());
        }

        public static void Offline()
        {
            bool was = NetworkInfo.HasServer;
            Reset();
            if (was) MultiplayerHooking.Disconnected();
        }

        public static RemotePlayer Find(string name) { return Remotes.FirstOrDefault(r => r.Name == name); }

        public static RigManager RigOf(PlayerID id) { return Remotes.FirstOrDefault(r => ReferenceEquals(r.ID, id))?.Rig; }

        // A player joins with its rig standing at feet and loads into the host's level.
        public static RemotePlayer Join(string name, Vector3 feet)
        {
            byte small = PlayerIDManager.GetUniquePlayerID().Value;
            var meta = new Dictionary<string, string> { ["Username"] = name, ["Nickname"] = name, ["Description"] = "", ["PermissionLevel"] = "DEFAULT" };
            var id = new PlayerID(0x0110000100000100UL + small, small, meta, new List<string>());
            id.Insert();
            var rig = RigManager.Build(name, feet, 0f, "Fusion.Avatar.PolyBlank", 1.76f, 1f);
            rig.gameObject.KeepOnLoad = true;
            var remote = new RemotePlayer { Name = name, ID = id, Rig = rig };
            Remotes.Add(remote);
            // The server tells the newcomer of every player already in the lobby.
            foreach (var other in PlayerIDManager.PlayerIDs.Where(p => !ReferenceEquals(p, id)).ToList())
            {
                var avatar = NetworkPlayer.Players.FirstOrDefault(p => ReferenceEquals(p.PlayerID, other))?.AvatarSetter;
                var data = ConnectionResponseData.Create(other, avatar?.Barcode, avatar?.Stats ?? new SerializedAvatarStats(), false);
                MessageSender.SendFromServer(small, NetworkChannel.Reliable, Message(NativeMessageTag.ConnectionResponse, data, null));
            }
            NetworkPlayerManager.CreateNetworkPlayer(id);
            NetworkSceneManager.PlayerLoaded(id, FusionSceneManager.Barcode);
            return remote;
        }

        public static void Leave(RemotePlayer remote)
        {
            Remotes.Remove(remote);
            UnityEngine.Object.Destroy(remote.Rig.gameObject);
            remote.ID.Cleanup();
            MultiplayerHooking.PlayerLeft(remote.ID);
        }

        // Every remote player loads the host's new level.
        public static void LevelLoaded()
        {
            foreach (var r in Remotes.ToList()) NetworkSceneManager.PlayerLoaded(r.ID, FusionSceneManager.Barcode);
        }

        public static void Talk(RemotePlayer remote, float seconds)
        {
            var speaker = remote == null ? VoiceInfo.Local : VoiceInfo.VoiceManager.GetSpeaker(remote.ID);
            speaker.TalkingUntil = Time.time + seconds;
        }

        public static PlayerID Named(string username)
        {
            return PlayerIDManager.PlayerIDs.FirstOrDefault(p => p.Metadata.Metadata.LocalDictionary.TryGetValue("Username", out var n) && n == username);
        }

        private static NetMessage Message(byte tag, INetSerializable data, byte? sender)
        {
            using var writer = NetWriter.Create(data.GetSize());
            data.Serialize(writer);
            return NetMessage.Create(tag, writer, new MessageRoute(RelayType.ToClients, NetworkChannel.Reliable), sender);
        }

        // What a player sends to another player, the server relays to that player's id.
        public static void Relay(byte sender, PlayerID target, byte tag, INetSerializable data)
        {
            MessageSender.SendFromServer(target.SmallID, NetworkChannel.Reliable, Message(tag, data, sender));
        }

        public static void Hit(RemotePlayer from, PlayerID bot, float damage, AttackType type, BodyPart part)
        {
            var data = new PlayerRepDamageData { Part = part };
            data.Attack.Attack.damage = damage;
            data.Attack.Attack.attackType = type;
            Relay(from.ID.SmallID, bot, NativeMessageTag.PlayerRepDamage, data);
        }

        public static void Broadcast(byte tag, INetSerializable data, byte? sender)
        {
            var message = Message(tag, data, sender);
            foreach (var r in Remotes.ToList()) MessageSender.SendFromServer(r.ID.PlatformID, NetworkChannel.Unreliable, message);
        }

        // Doppel's own packets reach the other players as they are.
        public static void SendRaw(byte[] bytes, bool reliable)
        {
            if (!NetworkInfo.HasServer || bytes == null || bytes.Length == 0) return;
            string text = "[" + string.Join(", ", bytes.Take(8)) + (bytes.Length > 8 ? ", ..." : "") + "] " + (reliable ? "reliable" : "unreliable");
            foreach (var r in Remotes) r.Receive("Doppel type " + bytes[0], text);
        }

        public static void Deliver(PlayerID to, byte[] bytes)
        {
            var remote = Remotes.FirstOrDefault(r => ReferenceEquals(r.ID, to));
            if (remote == null) return;
            using var reader = NetReader.Create(bytes);
            MessagePrefix prefix = null;
            reader.SerializeValue(ref prefix);
            string summary = "from " + (prefix.Sender.HasValue ? prefix.Sender.Value.ToString() : "server");
            if (_types.TryGetValue(prefix.Tag, out var make))
            {
                var data = make();
                data.Serialize(reader);
                summary += ": " + data;
                if (data is PlayerVoiceChatData voice) remote.VoiceSamples += voice.Bytes.Length / 2;
            }
            remote.Receive(NativeMessageTag.Name(prefix.Tag), summary);
        }
    }
}
