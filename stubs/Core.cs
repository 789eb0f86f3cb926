// Stand-in for the game's TaleWorlds.Core, only what DeflectiveArmor and its example host call; it is not the game.
using System.Collections.Generic;

namespace TaleWorlds.Core
{
    // Weapon slots first, then the armour that SubModule reads as slots 5 to 9
    public enum EquipmentIndex
    {
        Weapon0,
        Weapon1,
        Weapon2,
        Weapon3,
        Weapon4,
        Head,
        Body,
        Leg,
        Gloves,
        Cape
    }

    public enum WeaponClass
    {
        OneHandedSword,
        Arrow,
        Bolt,
        Bow,
        Crossbow,
        ThrowingAxe,
        ThrowingKnife,
        Javelin
    }

    public enum DamageTypes
    {
        Invalid
    }

    public enum StrikeType
    {
        Invalid
    }

    public enum AgentState
    {
        Active,
        Killed
    }

    public class ItemObject
    {
        // The game's list of items
        public static List<ItemObject> All { get; set; } = new List<ItemObject>();

        /// <summary>
        /// Name is a plain string in this stub, whereas the game's ItemObject.Name is a TextObject.
        /// </summary>
        public string Name { get; private set; }

        public ItemObject(string name)
        {
            Name = name;
        }
    }

    public class WeaponComponentData
    {
        public WeaponClass WeaponClass { get; private set; }

        public WeaponComponentData(WeaponClass weaponClass)
        {
            WeaponClass = weaponClass;
        }
    }

    public struct EquipmentElement
    {
        public ItemObject Item { get; private set; }

        public bool IsEmpty
        {
            get { return Item == null; }
        }

        public EquipmentElement(ItemObject item)
            : this()
        {
            Item = item;
        }
    }

    public class Equipment
    {
        private readonly EquipmentElement[] _slots = new EquipmentElement[(int)EquipmentIndex.Cape + 1];

        public EquipmentElement this[EquipmentIndex index]
        {
            get { return _slots[(int)index]; }
            set { _slots[(int)index] = value; }
        }

        public EquipmentElement GetEquipmentFromSlot(EquipmentIndex index)
        {
            return this[index];
        }
    }

    public class Monster
    {
        public sbyte HeadLookDirectionBoneIndex { get; set; }
        public sbyte MainHandItemBoneIndex { get; set; }
        public float StandingEyeHeight { get; set; }
    }

    public class Game
    {
        public static Game Current { get; set; }

        public Monster HumanMonster { get; set; }
    }
}
