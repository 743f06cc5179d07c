// Stand-in for the game's Il2CppSLZ.Marrow and Il2CppSLZ.VRMK assemblies (rigs, hands, grips,
// avatars, the asset warehouse and attacks), which cannot be had here. A rig is a plain object tree:
// feet at the root, the head at the avatar's height, two hands and a mouth audio source.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Il2CppSLZ.VRMK
{
    public class Avatar : Component
    {
        public float height;
        internal string Barcode;
        internal float BaseHeight;
    }
}

namespace Il2CppSLZ.Marrow
{
    using Il2CppSLZ.VRMK;

    public class RigManager : Component
    {
        public PhysicsRig physicsRig;
        public Avatar _avatar;
        public Avatar avatar { get { return _avatar; } }

        // Builds a rig standing at feet, facing yaw degrees, wearing the given avatar.
        public static RigManager Build(string name, Vector3 feet, float yaw, string barcode, float baseHeight, float scale)
        {
            var go = new GameObject(name);
            go.transform.position = feet;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            var rig = go.AddComponent<RigManager>();
            var head = new GameObject("Head").transform;
            head.SetParent(go.transform, false);
            var sfx = new GameObject("HeadSFX");
            sfx.transform.SetParent(head, false);
            rig.physicsRig = new PhysicsRig
            {
                m_head = head,
                headSfx = new HeadSFX { mouthSrc = sfx.AddComponent<AudioSource>() },
                leftHand = rig.MakeHand("Hand (left)", Handedness.LEFT),
                rightHand = rig.MakeHand("Hand (right)", Handedness.RIGHT),
            };
            rig.SetAvatar(barcode, baseHeight, scale);
            return rig;
        }

        private Hand MakeHand(string name, Handedness side)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var hand = go.AddComponent<Hand>();
            hand.handedness = side;
            return hand;
        }

        // A new avatar instance at a new size; the head and hands follow its height.
        public void SetAvatar(string barcode, float baseHeight, float scale)
        {
            if (_avatar != null) UnityEngine.Object.Destroy(_avatar.gameObject);
            var go = new GameObject("Avatar " + barcode);
            go.transform.SetParent(transform, false);
            go.transform.localScale = new Vector3(scale, scale, scale);
            _avatar = go.AddComponent<Avatar>();
            _avatar.Barcode = barcode;
            _avatar.BaseHeight = baseHeight;
            _avatar.height = baseHeight * scale;
            physicsRig.m_head.localPosition = new Vector3(0f, _avatar.height, 0f);
            physicsRig.leftHand.transform.localPosition = new Vector3(-0.25f, _avatar.height * 0.55f, 0.3f);
            physicsRig.rightHand.transform.localPosition = new Vector3(0.25f, _avatar.height * 0.55f, 0.3f);
        }
    }

    public class PhysicsRig
    {
        public Transform m_head;
        public HeadSFX headSfx;
        public Hand leftHand, rightHand;
    }

    public class HeadSFX
    {
        public AudioSource mouthSrc;
    }

    public enum Handedness { UNDEFINED, LEFT, RIGHT }

    public class Hand : Component
    {
        public Handedness handedness;
        public HandReciever AttachedReceiver { get; private set; }

        public void AttachObject(Grip grip)
        {
            DetachObject();
            AttachedReceiver = grip;
            grip.Hands.Add(this);
        }

        public void DetachObject()
        {
            if (AttachedReceiver is Grip held) held.Hands.Remove(this);
            AttachedReceiver = null;
        }
    }

    public class HandReciever : Behaviour
    {
        // A grip on something fixed to the world rather than on a loose body.
        public bool IsStatic;
    }

    public class Grip : HandReciever
    {
        internal readonly List<Hand> Hands = new List<Hand>();
        public bool IsInteractionDisabled;

        public bool HasAttachedHands() { return Hands.Any(h => h != null && h.AttachedReceiver == this); }
    }

    public class WorldGrip : Grip
    {
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : Component
    {
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public enum AttackType { None, Piercing, Blunt, Slicing, Stabbing }

    public class Attack
    {
        public float damage;
        public AttackType attackType;
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public string ID;
    }

    public class Pallet
    {
        public Barcode Barcode;
    }

    public class Crate
    {
        public Barcode Barcode;
        public Pallet Pallet;
    }

    public class AvatarCrate : Crate
    {
        public float Height;
    }

    public class AssetWarehouse
    {
        private readonly List<Crate> _crates = new List<Crate>();
        public static AssetWarehouse Instance { get; } = new AssetWarehouse();

        public void AddCrate(Crate crate) { _crates.Add(crate); }

        public IEnumerable<T> GetCrates<T>(Predicate<T> filter) where T : Crate
        {
            return _crates.OfType<T>().Where(c => filter == null || filter(c)).ToList();
        }
    }
}
