// Stand-in for the game's TaleWorlds.CampaignSystem, only what DeflectiveArmor and its example host call; it is not the game.
using System.Collections;
using System.Collections.Generic;
using TaleWorlds.Core;

namespace TaleWorlds.CampaignSystem
{
    public struct ItemRosterElement
    {
        public EquipmentElement EquipmentElement { get; private set; }
        public int Amount { get; private set; }

        public ItemRosterElement(ItemObject item, int amount)
            : this()
        {
            EquipmentElement = new EquipmentElement(item);
            Amount = amount;
        }
    }

    public class ItemRoster : IEnumerable<ItemRosterElement>
    {
        private readonly List<ItemRosterElement> _elements = new List<ItemRosterElement>();

        /// <summary>
        /// In this stub removeDepleted is ignored, so an entry whose amount falls to zero or less
        /// stays listed; the game's roster drops depleted entries when it is set.
        /// </summary>
        public void AddToCounts(ItemObject item, int number, bool removeDepleted)
        {
            int index = _elements.FindIndex(element => element.EquipmentElement.Item == item);
            if (index < 0)
                _elements.Add(new ItemRosterElement(item, number));
            else
                _elements[index] = new ItemRosterElement(item, _elements[index].Amount + number);
        }

        public IEnumerator<ItemRosterElement> GetEnumerator()
        {
            return _elements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class MobileParty
    {
        public ItemRoster ItemRoster { get; } = new ItemRoster();
    }

    public class Hero
    {
        public static Hero MainHero { get; set; }

        public MobileParty PartyBelongedTo { get; } = new MobileParty();
        public Equipment BattleEquipment { get; } = new Equipment();
    }
}
