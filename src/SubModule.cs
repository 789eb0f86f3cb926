/*
 * Loads settings from config.xml in the module folder when the submodule loads, and on any failure
 * falls back to a fresh settings object with debug logging turned on. For each mission it adds an
 * ArmorLogic that shares those settings, then makes sure the player's party holds every configured
 * item. It marks names found in the party roster first, then in the battle equipment, and finally
 * adds one of each item still missing, taken from all item objects.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.DotNet;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using System.Xml.Serialization;
using System.IO;

namespace DeflectiveArmor
{
    public class SubModule : MBSubModuleBase
    {
        public ConfigParam config;

        protected override void OnSubModuleLoad()
        {
            try
            {
                // This first log call passes the module log folder, which fixes where every later
                // log line goes.
                LogHelper.WriteToFile("Reading Xml params dir:" + BasePath.Name + "Modules/DeflectiveArmor/Log/", "Viper set start", BasePath.Name + "Modules/DeflectiveArmor/Log/");

                var serializer = new XmlSerializer(typeof(ConfigParam));
                var reader = new StreamReader(BasePath.Name + "Modules/DeflectiveArmor/config.xml");
                config = (ConfigParam)serializer.Deserialize(reader);
                reader.Close();

                if (config.DebugOutput) LogHelper.WriteToFile("Viper set Effect : " + config.Effect.ToString(), "Fin lecture ", "*");

            }
            catch (Exception e)
            {
                LogHelper.WriteToFile(e.Message, "General opening error", "*");
                // A fresh settings object has null item names, and a null name never equals an
                // item's name, so no item matches.
                if (config == null)
                    config = new ConfigParam();
                config.DebugOutput = true;
            }
        }

        public override void OnMissionBehaviourInitialize(Mission mission)
        {
            // A new ArmorLogic is added to each mission, and all of them share this one settings
            // object.
            mission.AddMissionBehaviour(new ArmorLogic(config));
            CheckInvotory();
            if (config.DebugOutput) LogHelper.WriteToFile("Enjoy !!", "<< Mission start >>", "*");
        }

        private class InvItemInfo
        {
            public string name;
            public ItemRosterElement item;
            public InvItemInfo(string name, ItemRosterElement item)
            {
                this.name = name;
                this.item = item;
            }
        }

        private class AllItemInfo
        {
            public string name;
            public ItemObject item;
            public AllItemInfo(string name, ItemObject item)
            {
                this.name = name;
                this.item = item;
            }
            public override string ToString()
            {
                return name;
            }
        }


        class ArmorPieces
        {
            public string Name { get; set; }
            public bool GotIt { get; set; }
        }

        private void CheckInvotory()
        {
            AllItemInfo aII = null;
            int itemequip = 0;

            // Eleven names, each satisfied at most once through GotIt; duplicate names in the
            // settings count as separate pieces.
            List<ArmorPieces> ListArmor = new List<ArmorPieces>()
            {
                new ArmorPieces{Name=config.Armor,GotIt = false},
                new ArmorPieces{Name=config.Head,GotIt = false},
                new ArmorPieces{Name=config.Legs,GotIt = false},
                new ArmorPieces{Name=config.Gloves,GotIt = false},
                new ArmorPieces{Name=config.Cape,GotIt = false},
                new ArmorPieces{Name=config.Bow,GotIt = false},
                new ArmorPieces{Name=config.Arrows,GotIt = false},
                new ArmorPieces{Name=config.Grapple,GotIt = false},
                new ArmorPieces{Name=config.Bolt,GotIt = false},
                new ArmorPieces{Name=config.Sword,GotIt = false},
                new ArmorPieces{Name=config.Dagger,GotIt = false}
            };

            bool stop = false;
            // We look into player inventory first and then BattleEquipment

            // Inventory
            try
            {
                // The party roster is checked first, so items already owned there are not added
                // again.
                foreach (ItemRosterElement rosterElement in Hero.MainHero.PartyBelongedTo.ItemRoster)
                {
                    InvItemInfo InvII = new InvItemInfo(rosterElement.EquipmentElement.Item.Name.ToString(), rosterElement);

                    foreach (ArmorPieces pieces in ListArmor)
                    {
                        // Each roster entry satisfies at most one piece, because of the break.
                        if (InvII.name == pieces.Name && !pieces.GotIt)
                        {
                            if (config.DebugOutput) LogHelper.WriteToFile("Found : " + InvII.name, "Player", "*");
                            pieces.GotIt = true;
                            itemequip += 1;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteToFile(e.Message, "Erreur Player", "*");
            }

            // all found ?
            stop = itemequip > (ListArmor.Count - 1);

            //BattleEquipement
            try
            {
                // The scan is skipped once all 11 pieces are found, that is, once itemequip is
                // above 10.
                if (!stop)
                {

                    Equipment myEquipment = Hero.MainHero.BattleEquipment;
                    // Looks at equipment slots 0 to 9 by casting the index.
                    for (int i = 0; i < 10; i++)
                    {
                        EquipmentElement equipmentElement = myEquipment.GetEquipmentFromSlot((EquipmentIndex)i);
                        if (!equipmentElement.IsEmpty)
                        {
                            foreach (ArmorPieces pieces in ListArmor)
                                if (equipmentElement.Item.Name.ToString() == pieces.Name && !pieces.GotIt)
                                {
                                    if (config.DebugOutput) LogHelper.WriteToFile("Found : " + pieces.Name, "Battle equipment", "*");
                                    pieces.GotIt = true;
                                    itemequip += 1;
                                    break;
                                }
                        }

                    }
                }
            }
            catch (Exception e)
            {

                LogHelper.WriteToFile(e.Message, "Erreur BatteEquipment", "*");

            }

            // all found ?
            stop = itemequip > (ListArmor.Count - 1);

            //Find any missing items and addit to invotory
            try
            {
                if (!stop)
                {
                    // Scans every item object; the first object whose name matches a missing piece
                    // is added once with count 1.
                    foreach (ItemObject itemObject in ItemObject.All)
                    {
                        aII = new AllItemInfo(itemObject.Name.ToString(), itemObject);
                        foreach (ArmorPieces pieces in ListArmor)
                            if (aII.name == pieces.Name && !pieces.GotIt)
                            {
                                if (config.DebugOutput) LogHelper.WriteToFile(">>" + aII.name, "Add Armor", "*");
                                Hero.MainHero.PartyBelongedTo.ItemRoster.AddToCounts(aII.item, 1, true);
                                InformationManager.DisplayMessage(new InformationMessage(string.Format("Armor added : " + aII.name)));
                                pieces.GotIt = true;
                                itemequip += 1;
                                break;
                            }
                    }
                }
            }
            catch (Exception e)
            {

                LogHelper.WriteToFile(e.Message, "Erreur inventory", "*");

            }


        }
    }
}
