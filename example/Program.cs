// The start: loads the mod into the stand-in game as MelonLoader would, then reads what a player
// does from standard input, one command per line ('#' starts a comment; quote names with spaces).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using Host;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using ThirdEyeBonelabMod.Bots;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Loads the assembly that holds DoppelExtras.Extras before any command runs, then takes
        /// commands until a line starting with quit or the end of input, and calls Game.Quit in
        /// both cases.
        /// </summary>
        public static void Main()
        {
            Game.Load(typeof(DoppelExtras.Extras).Assembly);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Text after the first '#' is dropped, then each match is either a quoted run
                // (group 1, quotes removed, possibly empty) or a run of non-space characters; for
                // example bot "Bot 1" kill # note gives [bot, Bot 1, kill].
                var args = Regex.Matches(line.Split('#')[0], "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
                // Blank and comment-only lines are skipped without an echo.
                if (args.Count == 0) continue;
                // The command is echoed before it runs, so its output follows it.
                Console.WriteLine("> " + line.Trim());
                if (args[0] == "quit") break;
                // A failing command is reported and the loop goes on; a missing argument fails at
                // the list index (ArgumentOutOfRangeException) and a bad number fails in parsing
                // (FormatException).
                try { Run(args); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
            Game.Quit();
        }

        /// <summary>
        /// Parses with the invariant culture, so '.' is the decimal point whatever the machine's
        /// locale.
        /// </summary>
        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads a[i], a[i + 1] and a[i + 2] as x, y and z; fewer arguments throw.
        /// </summary>
        private static Vector3 V(List<string> a, int i) { return new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2])); }

        /// <summary>
        /// a[0] picks the command and positional arguments follow; an optional argument is used
        /// only when the count reaches its index.
        /// </summary>
        private static void Run(List<string> a)
        {
            switch (a[0])
            {
                case "menu":
                    // menu alone prints the whole tree. menu PATH VALUE sets the element found by
                    // its '/' path and prints the value after clamping. With no VALUE an empty
                    // string is passed: a function element ignores it, but a bool, int or float
                    // element fails to parse it.
                    if (a.Count == 1) { PrintPage(Page.Root, ""); break; }
                    var element = Page.Root.Find(a[1]) ?? throw new ArgumentException("no menu element " + a[1]);
                    element.Set(a.Count > 2 ? a[2] : "");
                    Console.WriteLine(a[1] + " = " + element.Value);
                    break;
                case "level": Game.Level(a[1]); break;
                case "point": Game.Point(a[1], V(a, 2)); break;
                case "avatar":
                    // avatar BARCODE PALLET HEIGHT registers a crate; BotRig.UseAvatar later looks
                    // it up by barcode to take its height.
                    AssetWarehouse.Instance.AddCrate(new AvatarCrate { Barcode = new Barcode { ID = a[1] }, Pallet = new Pallet { Barcode = new Barcode { ID = a[2] } }, Height = F(a[3]) });
                    break;
                // player X Y Z [YAW]; the yaw is 0 when the fifth argument is absent.
                case "player": Game.MovePlayer(V(a, 1), a.Count > 4 ? F(a[4]) : 0f); break;
                // item NAME X Y Z [melee]; only the exact word melee in the sixth place sets the
                // flag.
                case "item": Game.Item(a[1], V(a, 2), a.Count > 5 && a[5] == "melee"); break;
                case "wait": Game.Wait(F(a[1])); break;
                case "bots": foreach (var b in BotManager.All) Console.WriteLine(Describe(b)); break;
                // bot NAME SUB ...; RunBot reads the subcommand from a[2] and its arguments after
                // it.
                case "bot": RunBot(Game.FindBot(a[1]) ?? throw new ArgumentException("no bot " + a[1]), a); break;
                case "host": Lobby.Host(); break;
                case "client": Lobby.Client(a[1]); break;
                case "offline": Lobby.Offline(); break;
                // join NAME [X Y Z]; the position is read only when all three coordinates are
                // given, so one or two are ignored and the rig stands at (0, 0, 3).
                case "join": Lobby.Join(a[1], a.Count > 4 ? V(a, 2) : new Vector3(0f, 0f, 3f)); break;
                case "leave": Lobby.Leave(Remote(a[1])); break;
                // talk me SECONDS makes the local player speak; any other name must belong to a
                // remote player.
                case "talk": Lobby.Talk(a[1] == "me" ? null : Remote(a[1]), F(a[2])); break;
                // hit REMOTE BOT DAMAGE always sends a blunt hit to the chest. The target is
                // matched by Username among all player ids.
                case "hit": Lobby.Hit(Remote(a[1]), BotPlayer(a[2]), F(a[3]), AttackType.Blunt, BodyPart.CHEST); break;
                case "teleport":
                    // The host teleports, unless a remote player is named last.
                    byte from = a.Count > 5 ? Remote(a[5]).ID.SmallID : PlayerIDManager.LocalID.SmallID;
                    // The sender byte is the local small id when no remote player is named: 0 as
                    // host and 1 as client, as Lobby.Local assigns them.
                    Lobby.Relay(from, BotPlayer(a[1]), NativeMessageTag.PlayerRepTeleport, new PlayerRepTeleportData { Position = V(a, 2) });
                    break;
                case "players": PrintPlayers(); break;
                case "net":
                    // With no name every remote player is listed. With a name only the matching
                    // ones are listed, and a name that matches none prints nothing and raises no
                    // error.
                    foreach (var r in Lobby.Remotes.Where(r => a.Count == 1 || r.Name == a[1]))
                    {
                        // Each inbox entry maps a tag name to a count and the latest summary.
                        Console.WriteLine(r.Name + ":" + (r.Inbox.Count == 0 ? " nothing" : "") + (r.VoiceSamples > 0 ? " (" + r.VoiceSamples + " voice samples)" : ""));
                        // The voice count and the inbox are cleared after printing, so each net
                        // shows only what arrived since the previous one.
                        r.VoiceSamples = 0;
                        foreach (var kv in r.Inbox.OrderBy(kv => kv.Key)) Console.WriteLine("  " + kv.Key + " x" + kv.Value.Key + ", last " + kv.Value.Value);
                        r.Inbox.Clear();
                    }
                    break;
                // Tuning.Peek rereads tuning.txt first, and a value from the file wins over a
                // known default. The format 0.#### drops trailing zeros, so 2 prints as 2 and 1.25
                // as 1.25.
                case "tuning": Console.WriteLine(a[1] + " = " + (Tuning.Peek(a[1])?.ToString("0.####", CultureInfo.InvariantCulture) ?? "(not set)")); break;
                default: throw new ArgumentException("unknown command " + a[0]);
            }
        }

        /// <summary>
        /// Matches a remote player's Name, not its metadata.
        /// </summary>
        private static RemotePlayer Remote(string name) { return Lobby.Find(name) ?? throw new ArgumentException("no player " + name); }
        /// <summary>
        /// Matches the Username metadata of any player id, so the local player ("You") also
        /// qualifies.
        /// </summary>
        private static PlayerID BotPlayer(string name) { return Lobby.Named(name) ?? throw new ArgumentException(name + " is not a player in the lobby"); }

        private static void RunBot(Bot bot, List<string> a)
        {
            switch (a[2])
            {
                // The mode name is parsed ignoring case, so fight and Fight both work; an unknown
                // name throws ArgumentException.
                case "mode": bot.SetMode((Bot.Mode)Enum.Parse(typeof(Bot.Mode), a[3], true)); break;
                // Sets the rig's position directly; if it is above the floor, Bot.Tick then lets
                // it fall from there.
                case "move": bot.rig.transform.position = V(a, 3); break;
                case "kill": bot.Kill(); break;
                // on sets the flag and any other word clears it; a down bot does not walk toward
                // its nav goal.
                case "down": bot.Down = a[3] == "on"; break;
                case "grab":
                    var body = Game.FindItem(a[3]) ?? throw new ArgumentException("no item " + a[3]);
                    // Always grabs with the right hand, at the item's grip nearest that hand; an
                    // item with no grips gives null, and Grab then does nothing.
                    bot.Grab(bot.rig.physicsRig.rightHand, bot.HandleOf(body), null);
                    break;
                case "drop": bot.Drop(); break;
                default: throw new ArgumentException("unknown bot command " + a[2]);
            }
        }

        /// <summary>
        /// Recursive: a sub-page prints as [Name] and its elements are indented two more spaces per
        /// level.
        /// </summary>
        private static void PrintPage(Page page, string indent)
        {
            foreach (var e in page.Elements)
            {
                if (e is Page p) { Console.WriteLine(indent + "[" + p.Name + "]"); PrintPage(p, indent + "  "); }
                else Console.WriteLine(indent + e.Name + " = " + e.Value);
            }
        }

        private static string Describe(Bot b)
        {
            // The tag comes from the first head UI bound to this bot's rig, and from the first
            // RigNameTag in it.
            var ui = RigHeadUI.Spawned.FirstOrDefault(u => u.Rig == b.rig);
            var tag = ui?.Elements.OfType<RigNameTag>().FirstOrDefault();
            // Newlines in the username print as \n so each bot stays on one output line.
            string tagText = tag == null ? "none" : "\"" + tag.Username.Replace("\n", "\\n") + "\" " + tag.Color + (ui.Visible ? " shown" : " hidden") + " scale " + ui.Scale.y.ToString("0.00", CultureInfo.InvariantCulture);
            // Only sources under the head that are playing right now count; a bot with no head
            // shows "-".
            var voices = b.Head == null ? new AudioSource[0] : b.Head.GetComponentsInChildren<AudioSource>().Where(s => s.isPlaying).ToArray();
            string voice = voices.Length == 0 ? "-" : string.Join(", ", voices.Select(s => s.clip.name + " pitch " + s.pitch.ToString("0.00", CultureInfo.InvariantCulture)));
            // A hand counts only when its attached receiver is a Grip. blade prints the up
            // direction of the held body's transform.
            var held = new[] { b.rig.physicsRig.leftHand, b.rig.physicsRig.rightHand }.Select(h => h.AttachedReceiver as Grip).Where(g => g != null)
                .Select(g => g.name + " of " + g.GetComponentInParent<Rigidbody>().name + " blade " + g.GetComponentInParent<Rigidbody>().transform.up);
            return b.Name + " | tag " + tagText + " | " + (b.enemy ? "enemy " : "") + "mode " + b.mode + " goal " + b.goal
                + " | height " + b.rig.avatar.height.ToString("0.00", CultureInfo.InvariantCulture) + " head " + (b.Head != null ? b.Head.position.ToString() : "-")
                + " | " + (b.Alive ? "alive" : "dead") + " health " + b.Health + (b.Down ? " down" : "") + " | nav " + (b.Nav.Goal?.ToString() ?? "-")
                + " | voice " + voice + " vocal " + (b.LastVocal ?? "-") + " | waves " + b.Waves + " | climb " + (b.Climb?.ToString() ?? "-")
                + " | holds " + (held.Any() ? string.Join(", ", held) : "-");
        }

        /// <summary>
        /// Prints one line per player id, with its platform id as 16 hex digits. A missing metadata
        /// key prints as empty, and jaw is 0 when no NetworkPlayer exists for the id.
        /// </summary>
        private static void PrintPlayers()
        {
            Console.WriteLine("lobby updates: " + LobbyInfoManager.Updates);
            foreach (var id in PlayerIDManager.PlayerIDs)
            {
                var d = id.Metadata.Metadata.LocalDictionary;
                var np = NetworkPlayer.Players.FirstOrDefault(p => p.PlayerID == id);
                Console.WriteLine(id.SmallID + " " + id.PlatformID.ToString("X16") + (id.IsMe ? " (me)" : "") + " Username=" + d.GetValueOrDefault("Username")
                    + " Nickname=" + d.GetValueOrDefault("Nickname") + " Description=" + d.GetValueOrDefault("Description")
                    + " jaw " + (np?.JawFlapper.Amplitude ?? 0f).ToString("0.00", CultureInfo.InvariantCulture));
            }
        }
    }
}
