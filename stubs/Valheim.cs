// Stand-in for the game Valheim (its global types): not the game, only the members that the plug-in
// calls, following the plain rules of ../JOBS.md: hands, equip and unequip, hidden hand items,
// attacks with their chain, the pose, the visible equipment and its back holders, input, a door,
// and a small table of stock items with placeholder box meshes. Nothing is drawn or sent over a
// network. Game.Start and Game.Frame play the game's start and its frames for a host.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using Pose = ItemDrop.ItemData.AnimationState;
using SkillType = Skills.SkillType;

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, Pickaxes, Crossbows }
}

public struct ZDOID { }

public class EffectList
{
    public string m_name = "";
    /// <summary>Nothing is drawn: no effect object is made.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID owner) => new GameObject[0];
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, Area }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackChainLevels = 1;
    public bool m_consumeItem, m_bowDraw, m_requiresReload;
    public float m_drawDurationMin, m_reloadTime;
    public float m_damageMultiplier = 1f, m_forceMultiplier = 1f, m_staggerMultiplier = 1f, m_attackStamina;
    public EffectList m_hitEffect = new EffectList(), m_hitTerrainEffect = new EffectList(), m_startEffect = new EffectList(),
        m_triggerEffect = new EffectList(), m_trailStartEffect = new EffectList(), m_burstEffect = new EffectList();
    public GameObject m_spawnOnHit, m_spawnOnTrigger;
    public float m_spawnOnHitChance, m_attackEitr, m_attackHealth, m_attackHealthPercentage, m_attackHealthReturnHit, m_attackEitrAdd,
        m_selfDamage, m_damageMultiplierPerMissingHP, m_damageMultiplierByTotalHealthMissing, m_staminaReturnPerMissingHP,
        m_attackAdrenaline, m_attackUseAdrenaline, m_raiseSkillAmount, m_snowShovelRadius, m_snowShovelStrength;
    public bool m_attackHealthLowBlockUse, m_attackKillsSelf, m_isHomeItem, m_hitFriendly, m_snowShovel, m_snowShovelStrong;
    public SkillType m_skillHitType, m_specialHitSkill;
    public int m_specialHitType, m_resetChainIfHit;

    // Set by Start: who attacks, with which weapon, at which level of the chain.
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public int m_currentAttackChainLevel;
    private int m_nextAttackChainLevel;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// The chain goes on from the previous attack of the same animation if it ended at most 0.2 s
    /// ago, and wraps after the last level.
    /// </summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack)
    {
        m_character = character;
        m_weapon = weapon;
        int level = m_attackChainLevels > 1 && previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation
            ? previousAttack.m_nextAttackChainLevel : 0;
        m_currentAttackChainLevel = level < m_attackChainLevels && timeSinceLastAttack <= 0.2f ? level : 0;
        m_nextAttackChainLevel = (m_currentAttackChainLevel + 1) % Math.Max(1, m_attackChainLevels);
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, Bow, Shield, TwoHandedWeapon, Torch, Tool }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, Crossbow, Knives, Greatsword, DualAxes, DualKnives }

        public class SharedData
        {
            public ItemType m_itemType;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public bool m_tamedOnly, m_useDurability = true;
            public SkillType m_skillType;
            public AnimationState m_animationState;
            public string m_dlc = "";
            public float m_maxDurability = 100f;
            public EffectList m_equipEffect = new EffectList();
        }

        /// <summary>Shared by every item made from the same prefab, as in the game.</summary>
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_equipped;
        public float m_durability;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>The weapon's own reload time.</summary>
        public float GetWeaponLoadingTime() => m_shared.m_attack.m_requiresReload ? m_shared.m_attack.m_reloadTime : 1f;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>A new item made from the prefab, with full durability.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_durability = item.m_shared.m_maxDurability;
        m_inventory.Add(item);
        return item;
    }
}

public class ZDO
{
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();
    /// <summary>
    /// This is always true here, because m_zdo is set once and never cleared. In the game it turns
    /// false once the object's ZDO is gone.
    /// </summary>
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZNet
{
    public static ZNet instance;
    /// <summary>False while this machine is a client of another server.</summary>
    public bool m_isServer = true;
    public bool IsServer() => m_isServer;
}

public static class ZSyncAnimation
{
    /// <summary>A hash of the name that is the same on every run.</summary>
    public static int GetHash(string name)
    {
        unchecked
        {
            int h = (int)2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return h;
        }
    }
}

public static class ZInput
{
    // The host's input for this frame.
    public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
    public static readonly HashSet<string> ButtonsDown = new HashSet<string>(), ButtonsHeld = new HashSet<string>();
    public static bool GamepadActive;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => KeysDown.Contains(key);
    public static bool GetButtonDown(string name) => ButtonsDown.Contains(name);
    public static bool GetButton(string name) => ButtonsDown.Contains(name) || ButtonsHeld.Contains(name);
    public static bool IsGamepadActive() => GamepadActive;
}

public static class Hud
{
    public static bool m_radial, m_pieceSelection;
    public static bool InRadial() => m_radial;
    public static bool IsPieceSelectionVisible() => m_pieceSelection;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

/// <summary>Answers "not installed" for every DLC; only a test's own call may add one.</summary>
public class DLCMan
{
    public static DLCMan instance = new DLCMan();
    public readonly HashSet<string> m_installed = new HashSet<string>();
    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}

public class FejdStartup
{
    public static FejdStartup instance;
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Door : MonoBehaviour, Interactable
{
    public bool m_open;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        m_open = !m_open;
        Console.WriteLine($"[door] {gameObject.name} {(m_open ? "opens" : "closes")} (hold={hold}, alt={alt})");
        return true;
    }
}

public class MeleeWeaponTrail : MonoBehaviour
{
    public bool Emit { get; set; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();

    private const ItemType One = ItemType.OneHandedWeapon, Two = ItemType.TwoHandedWeapon;

    // name, type, skill, pose, animation, chain levels, damage, stamina, stagger, length in metres
    private static readonly (string, ItemType, SkillType, Pose, string, int, float, float, float, float)[] Stock =
    {
        ("SwordIron", One, SkillType.Swords, Pose.OneHanded, "swing_sword", 3, 1.0f, 10, 1.0f, 0.9f),
        ("AxeIron", One, SkillType.Axes, Pose.OneHanded, "swing_axe", 3, 1.1f, 12, 1.1f, 0.8f),
        ("MaceIron", One, SkillType.Clubs, Pose.OneHanded, "swing_mace", 3, 1.2f, 13, 1.5f, 0.8f),
        ("SpearBronze", One, SkillType.Spears, Pose.OneHanded, "spear_poke", 1, 1.0f, 9, 0.8f, 1.6f),
        ("SpearChitin", One, SkillType.Spears, Pose.OneHanded, "spear_poke", 1, 0.9f, 8, 0.8f, 1.5f),
        ("KnifeCopper", One, SkillType.Knives, Pose.Knives, "knife_stab", 3, 0.8f, 6, 0.5f, 0.4f),
        ("SwordDLC", One, SkillType.Swords, Pose.OneHanded, "swing_sword", 3, 1.3f, 11, 1.1f, 0.9f),
        ("THSwordKrom", Two, SkillType.Swords, Pose.Greatsword, "greatsword", 3, 1.6f, 18, 1.4f, 1.5f),
        ("Battleaxe", Two, SkillType.Axes, Pose.TwoHandedAxe, "battleaxe", 3, 1.5f, 20, 1.6f, 1.4f),
        ("SledgeIron", Two, SkillType.Clubs, Pose.TwoHandedClub, "swing_sledge", 1, 1.8f, 22, 2.0f, 1.3f),
        ("AtgeirIron", Two, SkillType.Polearms, Pose.Atgeir, "atgeir", 3, 1.3f, 16, 1.2f, 2.0f),
        ("AxeBerzerkr", Two, SkillType.Axes, Pose.DualAxes, "dual_axes", 3, 1.4f, 17, 1.3f, 0.8f),
        ("KnifeSkollAndHati", One, SkillType.Knives, Pose.DualKnives, "dual_knives", 3, 1.2f, 9, 0.7f, 0.4f),
        ("PickaxeIron", Two, SkillType.Pickaxes, Pose.TwoHandedClub, "swing_pickaxe", 1, 1.0f, 10, 1.0f, 1.0f),
        ("ShieldWood", ItemType.Shield, SkillType.None, Pose.Shield, "", 1, 1, 0, 1, 0.8f),
        ("Torch", ItemType.Torch, SkillType.Clubs, Pose.Torch, "swing_torch", 1, 0.5f, 5, 0.5f, 0.5f),
        ("BombOoze", One, SkillType.None, Pose.OneHanded, "throw_bomb", 1, 1.0f, 5, 1.0f, 0.2f),
        ("BowFineWood", ItemType.Bow, SkillType.Bows, Pose.Bow, "bow_fire", 1, 1.0f, 8, 1.0f, 1.2f),
        ("CrossbowArbalest", Two, SkillType.Crossbows, Pose.Crossbow, "crossbow_fire", 1, 1.0f, 8, 1.0f, 1.0f),
        ("Hammer", ItemType.Tool, SkillType.None, Pose.OneHanded, "swing_hammer", 1, 1.0f, 5, 1.0f, 0.5f),
    };

    private void Awake()
    {
        instance = this;
        foreach (var (name, type, skill, pose, anim, chain, damage, stamina, stagger, length) in Stock)
        {
            var prefab = new GameObject(name);
            var s = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            s.m_itemType = type; s.m_skillType = skill; s.m_animationState = pose;
            s.m_attack = new Attack
            {
                m_attackAnimation = anim, m_attackChainLevels = chain, m_damageMultiplier = damage, m_attackStamina = stamina,
                m_staggerMultiplier = stagger, m_attackType = skill == SkillType.Clubs && type == Two ? Attack.AttackType.Area : Attack.AttackType.Horizontal,
                m_hitEffect = new EffectList { m_name = "vfx_" + name + "_hit" },
            };
            if (type == One || type == Two)
            {
                s.m_secondaryAttack = s.m_attack.Clone();
                s.m_secondaryAttack.m_attackAnimation = anim + "_secondary";
                s.m_secondaryAttack.m_attackChainLevels = 1;
                s.m_secondaryAttack.m_damageMultiplier = damage * 1.5f;
            }
            var ranged = s.m_attack;
            switch (name)
            {
                case "BombOoze": ranged.m_consumeItem = true; s.m_secondaryAttack = new Attack(); break;
                case "BowFineWood": ranged.m_bowDraw = true; ranged.m_drawDurationMin = 2.5f; break;
                case "CrossbowArbalest": ranged.m_requiresReload = true; ranged.m_reloadTime = 3.4f; s.m_secondaryAttack = new Attack(); break;
                case "SwordDLC": s.m_dlc = "dlc_beta"; break;
            }
            if (ranged.m_consumeItem || ranged.m_bowDraw || ranged.m_requiresReload) ranged.m_attackType = Attack.AttackType.Projectile;

            // The model: one thin box along y, its grip 0.2 m below the middle.
            var attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            attach.AddComponent<MeshFilter>().sharedMesh = Box(name, new Vector3(0, 0.2f, 0), new Vector3(0.03f, length, 0.04f));
            attach.AddComponent<MeshRenderer>();
            if (type == One || type == Two) attach.AddComponent<MeleeWeaponTrail>();
            m_items.Add(prefab);
        }
    }

    private static Mesh Box(string name, Vector3 centre, Vector3 size)
    {
        var v = new Vector3[8];
        for (int c = 0; c < 8; c++)
            v[c] = centre + Vector3.Scale(size / 2f, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
        return new Mesh { name = name + "_mesh", vertices = v };
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(p => ZSyncAnimation.GetHash(p.name) == hash);
}

public class VisEquipment : MonoBehaviour
{
    public static readonly List<VisEquipment> Instances = new List<VisEquipment>();

    public bool m_isPlayer, m_useAllTrails;
    public Transform m_leftHand, m_rightHand, m_backMelee, m_backTwohandedMelee, m_backAtgeir, m_backTool, m_backShield, m_backBow;
    public GameObject m_leftItemInstance, m_rightItemInstance, m_rightBackItemInstance, m_leftBackItemInstance;
    public int m_currentRightItemHash, m_currentLeftItemHash, m_currentRightBackItemHash, m_currentLeftBackItemHash;
    private ZNetView m_nview;

    /// <summary>The body: two hands, the spine with the back holders, and the hips with the tool holder.</summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_isPlayer = GetComponent<Player>() != null;
        var spine = Joint(transform, "Spine", new Vector3(0, 1.4f, 0));
        var hips = Joint(transform, "Hips", new Vector3(0, 1.0f, 0));
        m_rightHand = Joint(transform, "RightHand", new Vector3(0.35f, 1.0f, 0.2f));
        m_leftHand = Joint(transform, "LeftHand", new Vector3(-0.35f, 1.0f, 0.2f));
        m_backMelee = Joint(spine, "BackMelee", new Vector3(0.1f, 0.1f, -0.15f), 30, 90);
        m_backTwohandedMelee = Joint(spine, "BackTwohandedMelee", new Vector3(0.05f, 0.2f, -0.18f), 20, 90);
        m_backAtgeir = Joint(spine, "BackAtgeir", new Vector3(0.05f, 0.1f, -0.2f), 15, 90);
        m_backShield = Joint(spine, "BackShield", new Vector3(0, 0, -0.22f));
        m_backBow = Joint(spine, "BackBow", new Vector3(-0.05f, 0.1f, -0.2f), -20);
        m_backTool = Joint(hips, "BackTool", new Vector3(0.2f, 0, -0.05f), 10);
        Instances.Add(this);
    }

    /// <summary>A joint leaned by tilt about forward; the weapon holders are turned flat against the back first.</summary>
    private static Transform Joint(Transform parent, string name, Vector3 at, float tilt = 0, float turn = 0)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = at;
        t.localRotation = Quaternion.AngleAxis(tilt, Vector3.forward) * Quaternion.AngleAxis(turn, Vector3.up);
        return t;
    }

    private void OnDestroy() => Instances.Remove(this);

    /// <summary>Called by the game each frame.</summary>
    public void CustomUpdate() { }

    public void SetRightItem(string name) => Swap(ref m_rightItemInstance, ref m_currentRightItemHash, name, h => AttachItem(h, m_rightHand));
    public void SetLeftItem(string name) => Swap(ref m_leftItemInstance, ref m_currentLeftItemHash, name, h => AttachItem(h, m_leftHand));

    /// <summary>The hidden hand items, shown on the back.</summary>
    public void SetBackItems(string right, string left)
    {
        Swap(ref m_rightBackItemInstance, ref m_currentRightBackItemHash, right, h => AttachBackItem(h, true));
        Swap(ref m_leftBackItemInstance, ref m_currentLeftBackItemHash, left, h => AttachBackItem(h, false));
    }

    private static void Swap(ref GameObject instance, ref int current, string name, Func<int, GameObject> attach)
    {
        int hash = string.IsNullOrEmpty(name) ? 0 : ZSyncAnimation.GetHash(name);
        if (hash == current) return;
        if (instance) Destroy(instance);
        instance = hash == 0 ? null : attach(hash);
        current = hash;
    }

    /// <summary>An instance of the prefab's attach child, at the joint.</summary>
    private GameObject AttachItem(int hash, Transform joint)
    {
        var attach = ObjectDB.instance.GetItemPrefab(hash)?.transform.Find("attach");
        if (attach == null) return null;
        var instance = Instantiate(attach.gameObject, joint);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        return instance;
    }

    /// <summary>The holder follows the item's type; rightHand tells which hand the item came from.</summary>
    private GameObject AttachBackItem(int hash, bool rightHand)
    {
        var s = ObjectDB.instance.GetItemPrefab(hash)?.GetComponent<ItemDrop>().m_itemData.m_shared;
        if (s == null) return null;
        var holder = s.m_itemType switch
        {
            ItemType.TwoHandedWeapon => s.m_skillType == SkillType.Polearms ? m_backAtgeir : m_backTwohandedMelee,
            ItemType.OneHandedWeapon when s.m_skillType != SkillType.Knives => m_backMelee,
            ItemType.Shield => m_backShield,
            ItemType.Bow => m_backBow,
            _ => m_backTool,
        };
        return AttachItem(hash, holder);
    }

    /// <summary>The right item's trails, or every item's with m_useAllTrails.</summary>
    public void SetWeaponTrails(bool enabled)
    {
        var items = m_useAllTrails ? new[] { m_rightItemInstance, m_leftItemInstance } : new[] { m_rightItemInstance };
        foreach (var item in items.Where(i => i))
            foreach (var trail in item.GetComponentsInChildren<MeleeWeaponTrail>())
                trail.Emit = enabled;
    }
}

public class Character : MonoBehaviour
{
    // The host's view of the body.
    public bool m_dead, m_swimming, m_dodging;

    public bool IsDead() => m_dead;
    public bool IsSwimming() => m_swimming;
    /// <summary>
    /// Here ground contact is only the opposite of m_swimming. The game tracks it from the body's
    /// movement, so it can also be false on land, as in a jump or a fall.
    /// </summary>
    public bool IsOnGround() => !m_swimming;
    public bool InDodge() => m_dodging;
    public ZDOID GetZDOID() => default;
}

public class Humanoid : Character
{
    /// <summary>How long an attack runs.</summary>
    public const float AttackTime = 0.3f;

    public ItemDrop.ItemData m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem;
    public Attack m_currentAttack, m_previousAttack;
    public float m_attackDrawTime, m_skillLevel = 50f;
    protected float m_attackEnd, m_lastAttackEnd = -100f;
    protected readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
    public VisEquipment GetVisEquipment() => GetComponent<VisEquipment>();
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem);
    public bool InAttack() => m_currentAttack != null;
    /// <summary>
    /// The skill argument is ignored: every skill reads the one m_skillLevel. The game looks up the
    /// level of the skill asked for.
    /// </summary>
    public float GetSkillFactor(SkillType skill) => m_skillLevel / 100f;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    /// <summary>
    /// Two-handed weapons and bows go right and empty the left hand; shields go left (a two-hander
    /// leaves); a torch goes left beside a one-handed right item, else right; one-handed weapons
    /// and tools go right.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return false;
        var type = item.m_shared.m_itemType;
        bool rightTwoHanded = m_rightItem != null && (m_rightItem.m_shared.m_itemType == ItemType.TwoHandedWeapon || m_rightItem.m_shared.m_itemType == ItemType.Bow);
        bool rightOneHanded = m_rightItem != null && !rightTwoHanded && m_rightItem.m_shared.m_itemType != ItemType.Torch;
        if (type == ItemType.TwoHandedWeapon || type == ItemType.Bow)
        { UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_rightItem = item; }
        else if (type == ItemType.Shield || (type == ItemType.Torch && rightOneHanded))
        { if (rightTwoHanded) UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_leftItem = item; }
        else if (type == ItemType.OneHandedWeapon || type == ItemType.Tool || type == ItemType.Torch)
        { UnequipItem(m_rightItem, false); m_rightItem = item; }
        else return false;
        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects) TriggerEquipEffect(item);
        return true;
    }

    /// <summary>
    /// triggerEquipEffects is ignored here and no unequip effect is played. The game plays the
    /// item's unequip effects when the argument asks for them.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void HideHandItems()
    {
        ItemDrop.ItemData right = m_rightItem, left = m_leftItem;
        if (right == null && left == null) return;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
        SetupEquipment();
    }

    public void ShowHandItems()
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = m_hiddenLeftItem;
        m_hiddenRightItem = m_hiddenLeftItem = null;
        if (right != null) EquipItem(right, false);
        if (left != null) EquipItem(left, false);
        SetupEquipment();
    }

    protected void SetupEquipment()
    {
        var vis = GetVisEquipment();
        if (vis)
        {
            vis.SetRightItem(m_rightItem?.m_dropPrefab.name);
            vis.SetLeftItem(m_leftItem?.m_dropPrefab.name);
            vis.SetBackItems(m_hiddenRightItem?.m_dropPrefab.name, m_hiddenLeftItem?.m_dropPrefab.name);
        }
        SetupAnimationState();
    }

    protected void TriggerEquipEffect(ItemDrop.ItemData item) =>
        item.m_shared.m_equipEffect.Create(transform.position, transform.rotation, null, 1f, -1, GetZDOID());

    /// <summary>The right item's pose, else the left's.</summary>
    protected void SetupAnimationState() =>
        SetAnimationState((m_rightItem ?? m_leftItem)?.m_shared.m_animationState ?? Pose.Unarmed);

    protected void SetAnimationState(Pose state) =>
        GetComponent<ZNetView>().GetZDO().Set(438569 + ZSyncAnimation.GetHash("statei"), (int)state);

    /// <summary>A clone of the weapon's attack runs for AttackTime, trails on.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (InAttack() || weapon == null) return false;
        var attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (attack.m_attackAnimation.Length == 0 || !attack.Start(this, weapon, m_previousAttack, Time.time - m_lastAttackEnd)) return false;
        m_currentAttack = attack;
        m_attackEnd = Time.time + AttackTime;
        GetVisEquipment().SetWeaponTrails(true);
        return true;
    }

    /// <summary>Without the skill, the draw is full after the bow's minimum draw time.</summary>
    public float GetAttackDrawPercentage()
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        return Mathf.Clamp01(m_attackDrawTime / weapon.m_shared.m_attack.m_drawDurationMin);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>What the player aims at, and the messages shown to the player.</summary>
    public GameObject m_hovering;
    public readonly List<string> m_messages = new List<string>();

    private void Update()
    {
        if (m_currentAttack == null || Time.time < m_attackEnd) return;
        m_previousAttack = m_currentAttack;
        m_currentAttack = null;
        m_lastAttackEnd = Time.time;
        GetVisEquipment().SetWeaponTrails(false);
    }

    /// <summary>As at a new login: empty hands, then the saved equipment put back.</summary>
    public void Load()
    {
        m_rightItem = m_leftItem = m_hiddenRightItem = m_hiddenLeftItem = null;
        SetupEquipment();
        EquipInventoryItems();
    }

    private void EquipInventoryItems()
    {
        foreach (var item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList())
            if (!EquipItem(item, false)) item.m_equipped = false;
    }

    /// <summary>
    /// This is fixed at true here. The game's version turns false while menus, chat or the console
    /// hold the input.
    /// </summary>
    private bool TakeInput() => true;
    public object GetDoodadController() => null;
    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemType.Tool;
    public void Message(MessageHud.MessageType type, string msg) => m_messages.Add($"{type}: {msg}");

    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = m_hovering;
        hoverCreature = hover ? hover.GetComponent<Character>() : null;
    }

    private void Interact(GameObject go, bool hold, bool alt) => go.GetComponentInParent<Interactable>()?.Interact(this, hold, alt);
}

/// <summary>The game's start and frames, for a host.</summary>
public static class Game
{
    public static readonly List<GameObject> World = new List<GameObject>();

    /// <summary>The server, ObjectDB, the local player, and a door and a rock to aim at.</summary>
    public static Player Start()
    {
        ZNet.instance = new ZNet();
        new GameObject("_GameMain").AddComponent<ObjectDB>();
        var body = new GameObject("Player");
        body.AddComponent<ZNetView>();
        Player.m_localPlayer = body.AddComponent<Player>();
        body.AddComponent<VisEquipment>();
        var door = new GameObject("Door");
        door.AddComponent<Door>();
        World.Add(door);
        World.Add(new GameObject("Rock"));
        return Player.m_localPlayer;
    }

    /// <summary>Update on every live behaviour, then each VisEquipment's CustomUpdate.</summary>
    public static void Frame(float deltaTime)
    {
        Engine.Frame(deltaTime);
        foreach (var vis in VisEquipment.Instances.ToArray()) vis.CustomUpdate();
    }
}
