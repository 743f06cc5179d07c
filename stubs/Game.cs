// Stand-in for the game itself and MelonLoader's loading of a mod, which cannot be had here. It
// loads the mod from its assembly's [MelonInfo], gives the local player a rig, and runs frames at
// 60 per second: the clock, Doppel's bots, Fusion's players, then the mod's updates. The floor is
// the plane y = 0. What a player does in the game (levels, points, items, moving) is a call here.
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Scene;
using LabFusion.Utilities;
using MelonLoader;
using ThirdEyeBonelabMod.Bots;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Game
    {
        public const float Step = 1f / 60f;
        private static int _levels;
        private static float _fall;

        public static MelonMod Mod { get; private set; }

        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.HarmonyInstance = new Harmony(info.Name);
            var rig = RigManager.Build("[RigManager (Blank)]", Vector3.zero, 0f, "You.Avatar", 1.8f, 1f);
            rig.gameObject.KeepOnLoad = true;
            rig.physicsRig.m_head.gameObject.AddComponent<Camera>();
            BoneLib.Player.RigManager = rig;
            Mod.OnInitializeMelon();
            return Mod;
        }

        public static void Level(string name)
        {
            FusionSceneManager.Loading = true;
            MultiplayerHooking.LoadingBegin();
            BotManager.Clear();
            SceneManager.LoadScene(name);
            FusionSceneManager.Loading = false;
            Mod.OnSceneWasLoaded(++_levels, name);
            if (NetworkInfo.IsHost) Lobby.LevelLoaded();
        }

        public static void Frame()
        {
            Time.Advance(Step);
            BotManager.Tick(Step);
            var me = BoneLib.Player.RigManager.transform;
            if (me.position.y > 0f || _fall != 0f)
            {
                _fall -= 9.81f * Step;
                me.position = new Vector3(me.position.x, Math.Max(0f, me.position.y + _fall * Step), me.position.z);
                if (me.position.y <= 0f) _fall = 0f;
            }
            NetworkPlayer.UpdateAll(Step);
            Mod.OnUpdate();
            Mod.OnLateUpdate();
            UnityEngine.Object.DestroyDue();
        }

        public static void Wait(float seconds)
        {
            for (int i = 0; i < Math.Round(seconds / Step); i++) Frame();
        }

        public static void Quit() { Mod.OnApplicationQuit(); }

        // The head goes to the point; a height gives the player's avatar that height.
        public static void MovePlayer(Vector3 head, float height)
        {
            var rig = BoneLib.Player.RigManager;
            if (height > 0f) rig.SetAvatar(rig._avatar.Barcode, height, 1f);
            rig.transform.position = head - Vector3.up * rig._avatar.height;
            _fall = 0f;
        }

        public static GameObject Point(string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            return go;
        }

        // A body with a handle grip and a blade grip; a melee one is a 1 m blade and hilt lying flat.
        public static Rigidbody Item(string name, Vector3 at, bool melee)
        {
            var go = Point(name, at);
            if (melee) go.transform.rotation = Quaternion.Euler(0f, 0f, -90f);
            var body = go.AddComponent<Rigidbody>();
            go.AddComponent<Poolee>();
            Part(go, "Hilt", melee ? -0.375f : 0f, melee ? new Vector3(0.04f, 0.25f, 0.04f) : new Vector3(0.1f, 0.3f, 0.1f));
            if (melee) Part(go, "Blade", 0.125f, new Vector3(0.06f, 0.75f, 0.02f));
            var grips = new[] { GripAt(go, "HandleGrip", melee ? -0.4f : -0.1f), GripAt(go, "BladeGrip", melee ? 0.3f : 0.1f) };
            if (NetworkInfo.IsHost) GripExtender.Register(grips);
            return body;
        }

        private static void Part(GameObject item, string name, float y, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(item.transform, false);
            go.transform.localPosition = new Vector3(0f, y, 0f);
            go.AddComponent<Collider>().Size = size;
        }

        private static Grip GripAt(GameObject item, string name, float y)
        {
            var go = new GameObject(name);
            go.transform.SetParent(item.transform, false);
            go.transform.localPosition = new Vector3(0f, y, 0f);
            return go.AddComponent<Grip>();
        }

        public static Rigidbody FindItem(string name)
        {
            return UnityEngine.Object.FindObjectsOfType<Rigidbody>().FirstOrDefault(r => r.name == name);
        }

        public static Bot FindBot(string name)
        {
            return BotManager.All.FirstOrDefault(b => b.Name == name);
        }
    }
}
