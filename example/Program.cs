// Example host: the game's part, over the stand-in in stubs/. It loads DeflectiveArmor by its SubModule.xml,
// as Bannerlord does, and plays one battle that raises each callback that ArmorLogic answers.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.DotNet;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace ExampleHost
{
    public static class Program
    {
        /// <summary>
        /// Static counter that gives each missile its Index. It is never reset, so indices keep
        /// rising across battles and tests, and Land and RemoveMissileAsClient find a missile only
        /// by this number.
        /// </summary>
        private static int _missileIndex;

        // Reads the module's SubModule.xml, creates the class that it names and calls OnSubModuleLoad
        public static MBSubModuleBase LoadModule(string moduleName)
        {
            // BasePath.Name already ends in '/', so plain concatenation yields paths such as
            // <root>Modules/DeflectiveArmor/SubModule.xml.
            string modulePath = BasePath.Name + "Modules/" + moduleName + "/";
            XmlDocument manifest = new XmlDocument();
            manifest.Load(modulePath + "SubModule.xml");
            // SelectSingleNode returns only the first SubModule under /Module/SubModules, so a
            // manifest naming several loads just the first; with none, the next line throws a
            // NullReferenceException.
            XmlNode subModule = manifest.SelectSingleNode("/Module/SubModules/SubModule");
            // DLLName and SubModuleClassType are child elements whose value attribute carries the
            // name, and the DLL is looked for under bin/Win64_Shipping_Client in the module's
            // folder.
            Assembly assembly = Assembly.LoadFrom(modulePath + "bin/Win64_Shipping_Client/" + subModule["DLLName"].GetAttribute("value"));
            // With throwOnError true, GetType throws instead of returning null when the type is
            // absent, and the cast throws when the class does not derive from MBSubModuleBase.
            MBSubModuleBase module = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(subModule["SubModuleClassType"].GetAttribute("value"), true));
            // OnSubModuleLoad is protected internal, so the host reaches it only by reflection
            // with BindingFlags.NonPublic; it runs once here, before any campaign or mission
            // exists.
            typeof(MBSubModuleBase).GetMethod("OnSubModuleLoad", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(module, null);
            return module;
        }

        // Where the module's LogHelper writes today
        public static string LogFile
        {
            // The date is read on each access, so a run that crosses local midnight looks for a
            // different file than the one written before it.
            get { return BasePath.Name + "Modules/DeflectiveArmor/Log/MW_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"; }
        }

        public static ItemObject Item(string name)
        {
            // First throws InvalidOperationException when no item has that exact name, so
            // NewCampaign must have filled ItemObject.All beforehand.
            return ItemObject.All.First(item => item.Name == name);
        }

        // The game's items and the player's hero: the bow and the sword in the party's inventory, the grapple, its bolts and the armour worn
        public static void NewCampaign()
        {
            // Replaces the whole list on each call, so items made by an earlier campaign are no
            // longer the ones Item returns.
            ItemObject.All = new[] { "Linen Tunic", "Hunting Bow", "Viper Armor", "Viper Helmet", "Viper Boots", "Viper Gloves", "Viper Cape", "Viper Bow", "Viper Arrows", "Viper Grapple", "Viper Bolts", "Viper Sword", "Viper Dagger" }.Select(name => new ItemObject(name)).ToList();
            // The tests expect the aura's light on bone 13, this HeadLookDirectionBoneIndex, and
            // Spawn gives every agent this monster.
            Game.Current = new Game { HumanMonster = new Monster { HeadLookDirectionBoneIndex = 13, MainHandItemBoneIndex = 27, StandingEyeHeight = 1.6f } };
            Hero.MainHero = new Hero();
            // Viper Arrows and Viper Dagger are neither in this inventory nor worn; the
            // mission-start test expects exactly those two to be added.
            foreach (string name in new[] { "Linen Tunic", "Viper Bow", "Viper Sword" })
                Hero.MainHero.PartyBelongedTo.ItemRoster.AddToCounts(Item(name), 1, true);
            // Array position is the EquipmentIndex value: 0 and 1 are Weapon0 and Weapon1, 2 to 4
            // stay empty, and 5 to 9 are Head, Body, Leg, Gloves and Cape. These five worn armour
            // pieces are what the tests turn into 100 + 5 × 5 = 125 health.
            string[] worn = { "Viper Grapple", "Viper Bolts", null, null, null, "Viper Helmet", "Viper Armor", "Viper Boots", "Viper Gloves", "Viper Cape" };
            for (int slot = 0; slot < worn.Length; slot++)
                if (worn[slot] != null)
                    Hero.MainHero.BattleEquipment[(EquipmentIndex)slot] = new EquipmentElement(Item(worn[slot]));
        }

        public static Agent Spawn(string name, int team, Vec3 position)
        {
            // The index is the agent's position in Mission.Agents, so the first agent spawned in a
            // battle is 0 and the second is 1.
            Agent agent = Mission.Current.SpawnAgent(name, team);
            // The chained assignment sets HealthLimit to 100 and then Health to the same value, so
            // every agent starts at full health.
            agent.Health = agent.HealthLimit = 100f;
            // Game.Current must already exist, so NewCampaign has to run before any spawn.
            agent.Monster = Game.Current.HumanMonster;
            agent.Frame = new MatrixFrame(Mat3.Identity, position);
            return agent;
        }

        // A mission on a scene at that time of day, the main agent with the Viper weapons and an enemy archer; then the module's turn
        public static Mission StartBattle(MBSubModuleBase module, Mission.MissionTeamAITypeEnum teamAIType, float timeOfDay)
        {
            // A new Mission replaces the current one with empty missile, agent and behaviour
            // lists, so behaviours of an earlier battle no longer get callbacks through Raise.
            Mission.Current = new Mission { Scene = new Scene { TimeOfDay = timeOfDay }, MissionTeamAIType = teamAIType };
            // Main is spawned first and gets index 0, and the enemy gets index 1, which Main and
            // the tests' Enemy read as mission.Agents[1].
            Agent.Main = Spawn("Viper", 0, Vec3.Zero);
            // Weapon0 holds the grapple that MissileNear always fires, Weapon1 holds the sword
            // that Hit uses for poison, and Weapon2 holds the dagger, classed as a throwing knife.
            Agent.Main.Equipment[EquipmentIndex.Weapon0] = new MissionWeapon(Item("Viper Grapple"), WeaponClass.Crossbow);
            Agent.Main.Equipment[EquipmentIndex.Weapon1] = new MissionWeapon(Item("Viper Sword"), WeaponClass.OneHandedSword);
            Agent.Main.Equipment[EquipmentIndex.Weapon2] = new MissionWeapon(Item("Viper Dagger"), WeaponClass.ThrowingKnife);
            // Team 1 against the main agent's team 0 makes IsEnemyOf true both ways; the enemy
            // stands 20 m away along x.
            Agent enemy = Spawn("Looter", 1, new Vec3(20f, 0f, 0f));
            enemy.IsAIControlled = true;
            enemy.Equipment[EquipmentIndex.Weapon0] = new MissionWeapon(Item("Hunting Bow"), WeaponClass.Bow);
            // The module adds its behaviours only here, after both agents and their weapons exist,
            // so Raise reaches nothing before this call.
            module.OnMissionBehaviourInitialize(Mission.Current);
            return Mission.Current;
        }

        public static void Raise(Action<MissionBehaviour> callback)
        {
            // Iterates the live list, so a callback that adds or removes a behaviour while it runs
            // makes List<T> throw InvalidOperationException. Behaviours are called in the order
            // they were added.
            foreach (MissionBehaviour behaviour in Mission.Current.MissionBehaviours)
                callback(behaviour);
        }

        // The missile leaves the weapon in that slot, where its shooter stands
        public static Mission.Missile Shoot(Agent shooter, EquipmentIndex weaponIndex)
        {
            // The entity starts at the shooter's frame, and the missile joins Mission.Missiles
            // before the callback so that behaviours already find it there.
            Mission.Missile missile = new Mission.Missile(_missileIndex++, shooter, new GameEntity(shooter.Frame));
            Mission.Current.Missiles.Add(missile);
            // Velocity is fixed at 40 along y, with no rigid body and no forced index.
            Raise(behaviour => behaviour.OnAgentShootMissile(shooter, weaponIndex, shooter.Position, new Vec3(0f, 40f, 0f), Mat3.Identity, false, -1));
            return missile;
        }

        // A missile of the shooter's, in flight that far from the target
        public static Mission.Missile MissileNear(Agent shooter, Agent target, float distance)
        {
            // Always fired from Weapon0, whatever that slot holds for this shooter: the bow for
            // the enemy, the grapple for the main agent.
            Mission.Missile missile = Shoot(shooter, EquipmentIndex.Weapon0);
            // Placed distance metres along x from the target: with the main agent at the origin
            // and a distance of 5, the missile sits at (5, 0, 0). The tests expect 5 to fall
            // inside the aura and 9 outside.
            missile.Entity.SetGlobalFrame(new MatrixFrame(Mat3.Identity, new Vec3(target.Position.x + distance, target.Position.y, target.Position.z)));
            return missile;
        }

        public static void Land(Mission.Missile missile, Vec3 position)
        {
            MatrixFrame frame = new MatrixFrame(Mat3.Identity, position);
            missile.Entity.SetGlobalFrame(frame);
            // The stick reaction is reported while the missile is still in Mission.Missiles; the
            // mission forwards it to every behaviour's OnMissileCollisionReaction with no attached
            // agent.
            Mission.Current.HandleMissileCollisionReaction(missile.Index, Mission.MissileCollisionReaction.Stick, frame, missile.ShooterAgent, null, false, -1, null, Vec3.Zero, Vec3.Zero, -1);
            // Removal comes only after the collision report, and only then does the landed missile
            // leave the list.
            Mission.Current.RemoveMissileAsClient(missile.Index);
        }

        // The main agent wields the weapon in that slot and hits the target with it
        public static void Hit(Agent target, EquipmentIndex weaponIndex)
        {
            // Setting the main agent's wielded weapon also raises OnMainAgentWieldedItemChange.
            Agent.Main.WieldedWeapon = Agent.Main.Equipment[weaponIndex];
            // The blow is owned by the main agent's index, so RegisterBlow finds him as the
            // affector; 20 damage takes a 100-health target to 80.
            target.RegisterBlow(new Blow(Agent.Main.Index) { InflictedDamage = 20 });
        }

        public static Light LightOn(Agent agent)
        {
            // Null when no Light has been attached to the agent's skeleton; the component's value
            // is the bone it sits on.
            return agent.AgentVisuals.GetSkeleton().Components.Keys.OfType<Light>().FirstOrDefault();
        }

        // The game ticks the mission every 20 ms until the condition holds, for at most that long
        public static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            // The condition is checked before every wait and once more after the last tick. With
            // 40 ms it is tested three times and the mission ticks twice; with a condition that
            // never holds and 100 ms, the call simply ticks five times.
            for (int waited = 0; !condition(); waited += 20)
            {
                if (waited >= milliseconds)
                    return false;
                Thread.Sleep(20);
                // Ticks run on the calling thread, one 0.02 s tick per 20 ms slept, so whatever
                // the module leaves for the game's tick runs here.
                Raise(behaviour => behaviour.OnMissionTick(0.02f));
            }
            return true;
        }

        public static void Main()
        {
            MBSubModuleBase module = LoadModule("DeflectiveArmor");
            Console.WriteLine("[host] Loaded " + module.GetType().FullName + " by " + BasePath.Name + "Modules/DeflectiveArmor/SubModule.xml");

            NewCampaign();
            Mission mission = StartBattle(module, Mission.MissionTeamAITypeEnum.FieldBattle, 12f);
            Agent main = Agent.Main;
            // Index 1 is the enemy archer that StartBattle spawns second.
            Agent enemy = mission.Agents[1];
            Console.WriteLine("[host] Field battle; inventory: " + string.Join(", ", Hero.MainHero.PartyBelongedTo.ItemRoster.Select(element => element.EquipmentElement.Item.Name)));

            // The tests expect this first tick to raise health and its limit to 125 for the five
            // worn pieces.
            Raise(behaviour => behaviour.OnMissionTick(0.02f));
            Console.WriteLine("[host] First tick: health " + main.Health + " of " + main.HealthLimit);

            // The grapple must be wielded for its bolt to teleport the main agent where it lands.
            main.WieldedWeapon = main.Equipment[EquipmentIndex.Weapon0];
            Land(Shoot(main, EquipmentIndex.Weapon0), new Vec3(30f, 12f, 0f));
            Console.WriteLine("[host] Grapple bolt landed at (30, 12, 0): he stands at " + main.Position);

            // An uncanceled hit on the main agent starts the aura, and the enemy arrow then sits 5
            // m away, inside its 8 m reach.
            Raise(behaviour => behaviour.OnMissileHit(enemy, main, false));
            Mission.Missile arrow = MissileNear(enemy, main, 5f);
            // Allows up to 2 s of ticks for the aura to remove the arrow; the result is not
            // checked here, and the printout shows it.
            WaitFor(() => !mission.Missiles.Contains(arrow), 2000);
            Light light = LightOn(main);
            Console.WriteLine("[host] Hit by an arrow: " + (light == null ? "no light" : "light of radius " + light.Radius + " and intensity " + light.Intensity + " on bone " + main.AgentVisuals.GetSkeleton().Components[light])
                + "; an enemy arrow 5 m away, missiles left: " + mission.Missiles.Count + (arrow.Entity.IsRemoved ? " (deflected, faded out)" : ""));

            // The sword's 20 damage leaves the enemy at 80 and, per the tests, poisons it for 10
            // every two seconds.
            Hit(enemy, EquipmentIndex.Weapon1);
            Console.WriteLine("[host] Sword hit: enemy health " + enemy.Health);
            // From 80, two poison ticks reach 60 (80 → 70 → 60), within up to 5 s of mission
            // ticks.
            WaitFor(() => enemy.Health <= 60f, 5000);
            Console.WriteLine("[host] Two poison ticks later: enemy health " + enemy.Health);

            // A blow as large as his health takes it to 0, so IsActive turns false before the
            // removal callback.
            main.RegisterBlow(new Blow(enemy.Index) { InflictedDamage = (int)main.Health });
            Raise(behaviour => behaviour.OnEarlyAgentRemoved(main, enemy, AgentState.Killed, new KillingBlow()));
            Console.WriteLine("[host] He falls: health " + main.Health);

            // Ends the mission for every behaviour before the log is read.
            Raise(behaviour => behaviour.OnRemoveBehaviour());
            // Shared for reading: an aborted aura thread may still write its last line
            using (StreamReader reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Console.WriteLine("[host] Mission ended; the module's log " + LogFile + " ends with: " + reader.ReadToEnd().TrimEnd().Split('\n').Last());
        }
    }
}
