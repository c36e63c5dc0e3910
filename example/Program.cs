// The host: loads the plug-in as BepInEx would, starts the game stand-in, then turns each command
// read from standard input into the game's own call and prints what results. One frame runs after
// each command. The commands are listed in the README.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

// Every frame advances the game by this fixed 0.02 s, and the wait command steps by it too, so
// "wait 1" runs about 50 frames and sleeps 20 ms of real time after each.
const float FrameTime = 0.02f;
// Lists and creates every plug-in class of the plug-in's assembly and of any DLL in
// BepInEx/plugins, each on its own GameObject, so their Awake runs here, before the game starts.
var plugins = Chainloader.Start(typeof(StabbyMcStabface.Plugin).Assembly);
Console.WriteLine($"methods patched by the plug-in: {Patched()}");
var player = Game.Start();
var vis = player.GetVisEquipment();
Frame();

for (string line; (line = Console.ReadLine()) != null;)
{
    // Splits into at most two parts, the command and the rest of the line as one argument, so "key
    // LeftAlt G" gives "key" and "LeftAlt G". A blank line yields no parts and is skipped.
    var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string arg = words.Length > 1 ? words[1] : "";
    Console.WriteLine("> " + line.Trim());
    // Bad arguments, unparsable numbers or key names, and config file errors are printed, and the
    // loop goes on; any other exception ends the program.
    try { Run(words[0], arg); }
    catch (Exception e) when (e is ArgumentException || e is FormatException || e is IOException) { Console.WriteLine("error: " + e.Message); }
    // A frame runs after every command, even a refused one. The messages the player collected are
    // then printed once and cleared.
    Frame();
    foreach (var message in player.m_messages) Console.WriteLine("message: " + message);
    player.m_messages.Clear();
}

// Destroying each plug-in's GameObject runs its OnDestroy, and the second count shows whether its
// Harmony patches were removed.
foreach (var plugin in plugins) UnityEngine.Object.Destroy(plugin.gameObject);
Console.WriteLine($"plug-ins destroyed; methods patched by the plug-in: {Patched()}");

void Run(string command, string arg)
{
    switch (command)
    {
        // Equips a copy that is neither equipped nor hidden, and adds a new one to the inventory
        // when every copy is in use.
        case "equip": Console.WriteLine(player.EquipItem(Item(arg, free: true)) ? "equipped " + arg : "not equipped: " + arg); break;
        case "unequip": player.UnequipItem(player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == arg && player.IsItemEquiped(i))); break;
        case "break": Item(arg, free: false).m_durability = 0f; break;
        case "key":
            // Each name is parsed case-insensitively as a KeyCode, and all of them are down
            // together for this one frame only; they are released before the frame that follows
            // the command.
            foreach (var key in arg.Split(' ')) ZInput.KeysDown.Add(Enum.Parse<KeyCode>(key, true));
            Frame();
            ZInput.KeysDown.Clear();
            break;
        case "attack":
        case "secondary":
            while (player.InAttack()) Frame();
            if (!player.StartAttack(null, command == "secondary")) { Console.WriteLine("attack refused"); break; }
            var a = player.m_currentAttack;
            Console.WriteLine($"attack: {a.m_attackAnimation} struck by {a.m_weapon.m_dropPrefab.name}, level {a.m_currentAttackChainLevel}, damage x{a.m_damageMultiplier:0.###}, " +
                              $"stamina {a.m_attackStamina:0.###}, stagger x{a.m_staggerMultiplier:0.###}, hit effect {a.m_hitEffect.m_name}");
            break;
        case "wait":
            for (float t = 0; t < float.Parse(arg, CultureInfo.InvariantCulture); t += FrameTime) { Frame(); Thread.Sleep((int)(FrameTime * 1000)); }
            break;
        case "hide": player.HideHandItems(); break;
        case "show": player.ShowHandItems(); break;
        case "relog": player.Load(); break;
        case "block": Console.WriteLine("blocks with: " + Name(player.GetCurrentBlocker())); break;
        case "draw":
            player.m_attackDrawTime = float.Parse(arg, CultureInfo.InvariantCulture);
            Console.WriteLine($"draw: {player.GetAttackDrawPercentage():0.###}");
            break;
        // With no right-hand item the value is null and prints as empty, giving "loading time:
        // s".
        case "reload": Console.WriteLine($"loading time: {player.m_rightItem?.GetWeaponLoadingTime():0.###} s"); break;
        case "aim": player.m_hovering = Game.World.FirstOrDefault(o => o.name == arg); break;
        case "use":
            (arg == "hold" ? ZInput.ButtonsHeld : ZInput.ButtonsDown).Add("Use");
            ZInput.GamepadActive = arg == "pad";
            Hud.m_pieceSelection = arg == "menu";
            Frame();
            ZInput.ButtonsHeld.Clear(); ZInput.ButtonsDown.Clear();
            ZInput.GamepadActive = Hud.m_pieceSelection = false;
            break;
        case "set": Set(arg.Split('|')); break;
        case "client": ZNet.instance.m_isServer = arg != "on"; break;
        case "state": State(); break;
        default: Console.WriteLine("unknown command: " + command); break;
    }
}

void Frame() => Game.Frame(FrameTime);

// Counts only the patched methods whose Harmony owners include the plug-in's Guid, so patches made
// by others are left out.
int Patched() => HarmonyLib.Harmony.GetAllPatchedMethods()
    .Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(StabbyMcStabface.Plugin.Guid));

// The first item of that name not held (with free), else the first; a new one if there is none.
ItemData Item(string name, bool free)
{
    var prefab = ObjectDB.instance.GetItemPrefab(name) ?? throw new ArgumentException("no item " + name);
    var items = player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab == prefab);
    // With free false the predicate always holds, so the first copy is taken. With free true,
    // equipped items and the items hidden by hiding the hands are skipped.
    return items.FirstOrDefault(i => !free || !(player.IsItemEquiped(i) || i == player.m_hiddenRightItem || i == player.m_hiddenLeftItem))
           ?? player.GetInventory().AddItem(prefab);
}

// Edits the line "KEY = ..." of [SECTION] in the cfg on disk, as a user would.
void Set(string[] parts)
{
    if (parts.Length != 3) throw new ArgumentException("set SECTION|KEY|VALUE");
    var path = Path.Combine(Paths.ConfigPath, StabbyMcStabface.Plugin.Guid + ".cfg");
    var lines = File.ReadAllLines(path);
    int section = Array.IndexOf(lines, $"[{parts[0]}]");
    // Searches from the header downwards for a line beginning "KEY =", the form that Save writes.
    int at = section < 0 ? -1 : Array.FindIndex(lines, section, l => l.StartsWith(parts[1] + " ="));
    if (at < 0) throw new ArgumentException($"no line {parts[1]} in [{parts[0]}]");
    lines[at] = $"{parts[1]} = {parts[2]}";
    File.WriteAllLines(path, lines);
}

// Null gives "-". Otherwise the result is the prefab name, then any custom data as " {key=value,
// ...}", then " (broken)" when the item uses durability and its durability is at or below zero.
string Name(ItemData item) => item == null ? "-" : item.m_dropPrefab.name
    + (item.m_customData.Count > 0 ? " {" + string.Join(", ", item.m_customData.Select(kv => kv.Key + "=" + kv.Value)) + "}" : "")
    + (item.m_shared.m_useDurability && item.m_durability <= 0f ? " (broken)" : "");

void State()
{
    Console.WriteLine($"hands: right {Name(player.m_rightItem)} | left {Name(player.m_leftItem)}");
    Console.WriteLine($"hidden: right {Name(player.m_hiddenRightItem)} | left {Name(player.m_hiddenLeftItem)}");
    // The pose is the int stored in the player's ZDO under 438569 plus the hash of "statei", and
    // it is printed as an AnimationState name.
    var pose = player.GetComponent<ZNetView>().GetZDO().GetInt(438569 + ZSyncAnimation.GetHash("statei"));
    Console.WriteLine($"pose: {(ItemData.AnimationState)pose}");
    Show("right item", vis.m_rightItemInstance);
    Show("left item", vis.m_leftItemInstance);
    Show("back right", vis.m_rightBackItemInstance);
    Show("back left", vis.m_leftBackItemInstance);
    if (player.InAttack()) Console.WriteLine("attacking: " + player.m_currentAttack.m_attackAnimation);
}

// Where an item instance hangs: its holder, its long axis and the centre of its mesh in the holder's
// space, its place and long axis in the world, and whether its trails emit.
void Show(string what, GameObject item)
{
    if (!item) return;
    var t = item.transform;
    var centre = t.parent.InverseTransformPoint(item.GetComponentsInChildren<MeshRenderer>()[0].bounds.center);
    var trails = item.GetComponentsInChildren<MeleeWeaponTrail>();
    // The axis is the item's up direction in its holder's space. The trails part appears only when
    // the item has trails, and it says on if any of them emits.
    Console.WriteLine($"{what}: on {t.parent.name}, axis {t.localRotation * Vector3.up}, centre {centre}, world {t.position}, world axis {t.up}"
                      + (trails.Length > 0 ? ", trails " + (trails.Any(x => x.Emit) ? "on" : "off") : ""));
}
