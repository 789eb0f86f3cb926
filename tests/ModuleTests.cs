/*
 * Drives the DeflectiveArmor module through the example host's Program helpers under xUnit, each
 * test on a freshly loaded module and a new campaign set up by the constructor. The constructor
 * points Console at _messages, so assertions can search everything written there, and deletes the
 * log file so later reads see only lines written since. A test starts a battle, raises callbacks
 * through Program.Raise and waits for deferred or timed effects with Program.WaitFor, which ticks
 * the mission while it waits. Plain Thread.Sleep shows what does not happen without ticks. Dispose
 * ends an open mission the way the host does and restores the console.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ExampleHost;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.DotNet;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace DeflectiveArmor.Tests
{
    // Through the module as the example host joins it. The game's state is static, so the tests of this one class run one at a time.
    public class ModuleTests : IDisposable
    {
        /// <summary>
        /// The writer Console used before the redirect; Dispose puts it back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _messages = new StringWriter();
        private readonly MBSubModuleBase _module;

        public ModuleTests()
        {
            // Redirected before the module loads, so its load-time output is captured too;
            // Console.SetOut affects the whole process.
            Console.SetOut(_messages);
            File.Delete(Program.LogFile);
            // Each test gets its own module instance, loaded and initialised through
            // OnSubModuleLoad.
            _module = Program.LoadModule("DeflectiveArmor");
            Program.NewCampaign();
        }

        public void Dispose()
        {
            // Only a test that started a battle has a mission. Killing the main agent and then
            // removing the behaviours stops the module's aura and poison before the next test, and
            // clearing Current makes a later Dispose skip this block.
            if (Mission.Current != null)
            {
                // The affector is null here, unlike in the host's Main, which passes the enemy.
                Program.Raise(behaviour => behaviour.OnEarlyAgentRemoved(Agent.Main, null, AgentState.Killed, new KillingBlow()));
                Program.Raise(behaviour => behaviour.OnRemoveBehaviour());
                Mission.Current = null;
            }
            // An aborted aura thread writes its last log line
            Thread.Sleep(100);
            Console.SetOut(_console);
        }

        /// <summary>
        /// The second agent that StartBattle spawns, the enemy archer.
        /// </summary>
        private static Agent Enemy
        {
            get { return Mission.Current.Agents[1]; }
        }

        /// <summary>
        /// Waits, ticking, up to that long for a light and returns whatever is there at the end, or
        /// null if none. Tests pair a short wait with Assert.Null to show that no aura appears.
        /// </summary>
        private static Light AuraLight(int milliseconds)
        {
            Program.WaitFor(() => Program.LightOn(Agent.Main) != null, milliseconds);
            return Program.LightOn(Agent.Main);
        }

        private static Vec3 ShootAndLand(EquipmentIndex weaponIndex)
        {
            // Returns the main agent's position after landing: (30, 12, 0) when the bolt
            // teleported him, and Vec3.Zero, his spawn point, when it did not.
            Program.Land(Program.Shoot(Agent.Main, weaponIndex), new Vec3(30f, 12f, 0f));
            return Agent.Main.Position;
        }

        private void StartFieldBattleAndTick(float timeOfDay)
        {
            Program.StartBattle(_module, Mission.MissionTeamAITypeEnum.FieldBattle, timeOfDay);
            // One tick after the start, which in a field battle or siege applies the armour bonus.
            Program.Raise(behaviour => behaviour.OnMissionTick(0.02f));
        }

        [Fact]
        public void LoadReadsConfigXmlAndLogsUnderTheModule()
        {
            // Reached through dynamic binding because the module's type is unknown at compile
            // time; binding throws RuntimeBinderException if no accessible member named config
            // exists.
            dynamic config = ((dynamic)_module).config;
            Assert.Equal("Viper Grapple", (string)config.Grapple);
            Assert.True((bool)config.Effect);
            // Read from the file the constructor deleted, so this line was written by this load.
            Assert.Contains("Viper set Effect : True", File.ReadAllText(Program.LogFile));
        }

        [Fact]
        public void LoadWithoutConfigXmlKeepsADefaultConfigWithDebugOutput()
        {
            string configFile = BasePath.Name + "Modules/DeflectiveArmor/config.xml";
            // Moved aside rather than deleted, and moved back in finally, so even a failing load
            // leaves config.xml in place for the other tests.
            File.Move(configFile, configFile + ".away");
            MBSubModuleBase module;
            try
            {
                module = Program.LoadModule("DeflectiveArmor");
            }
            finally
            {
                File.Move(configFile + ".away", configFile);
            }
            dynamic config = ((dynamic)module).config;
            // Without config.xml the module keeps a default config with debug output on and no
            // armour name, and it logs a "General opening error".
            Assert.True((bool)config.DebugOutput);
            Assert.Null((string)config.Armor);
            Assert.Contains("General opening error", File.ReadAllText(Program.LogFile));
        }

        [Fact]
        public void MissionStartAddsOnlyTheVipersMissingFromInventoryAndEquipment()
        {
            Program.StartBattle(_module, Mission.MissionTeamAITypeEnum.FieldBattle, 12f);

            ItemRosterElement[] roster = Hero.MainHero.PartyBelongedTo.ItemRoster.ToArray();
            // The roster keeps insertion order: the three items from NewCampaign, then the two
            // Vipers that were neither owned nor worn. Worn pieces such as Viper Armor, and the
            // carried Viper Bow and Sword, are not added again.
            Assert.Equal(new[] { "Linen Tunic", "Viper Bow", "Viper Sword", "Viper Arrows", "Viper Dagger" }, roster.Select(element => element.EquipmentElement.Item.Name));
            // Each amount is 1, so no item already present was counted twice.
            Assert.All(roster, element => Assert.Equal(1, element.Amount));
            Assert.Contains("Armor added : Viper Dagger", _messages.ToString());
        }

        [Fact]
        public void FirstTickOfAFieldBattleAddsFiveHealthForEachWornPiece()
        {
            StartFieldBattleAndTick(12f);
            // A second tick leaves health at 125, so the bonus is applied once, not on every tick.
            Program.Raise(behaviour => behaviour.OnMissionTick(0.02f));

            // Five worn pieces at 5 each give 100 + 25 = 125, for both the limit and current
            // health.
            Assert.Equal(125f, Agent.Main.HealthLimit);
            Assert.Equal(125f, Agent.Main.Health);
            Assert.Contains("Viper armor bonus : Activated", _messages.ToString());
        }

        [Fact]
        public void BonusOnlyInFieldBattleOrSiegeAndAuraOnlyWithTheFullSet()
        {
            Program.StartBattle(_module, Mission.MissionTeamAITypeEnum.NoTeamAI, 12f);
            Program.Raise(behaviour => behaviour.OnMissionTick(0.02f));
            // With NoTeamAI there is no bonus, and health stays at 100.
            Assert.Equal(100f, Agent.Main.Health);

            // Emptying the cape and gloves leaves three pieces, and the new siege battle spawns a
            // fresh agent at 100: 100 + 3 × 5 = 115.
            Hero.MainHero.BattleEquipment[EquipmentIndex.Cape] = new EquipmentElement();
            Hero.MainHero.BattleEquipment[EquipmentIndex.Gloves] = new EquipmentElement();
            Program.StartBattle(_module, Mission.MissionTeamAITypeEnum.Siege, 12f);
            Program.Raise(behaviour => behaviour.OnMissionTick(0.02f));
            Assert.Equal(115f, Agent.Main.HealthLimit);
            Assert.Equal(115f, Agent.Main.Health);

            Program.Raise(behaviour => behaviour.OnMissileHit(Enemy, Agent.Main, false));
            // There is no aura without the full set: no light after 300 ms of ticks, and no text
            // containing Activated, not even the bonus message the full set prints, although the
            // three pieces did raise health.
            Assert.Null(AuraLight(300));
            Assert.DoesNotContain("Activated", _messages.ToString());
        }

        [Fact]
        public void GrappleBoltTeleportsTheMainAgentWhereItLands()
        {
            StartFieldBattleAndTick(12f);
            // The grapple must be wielded, not only fired, for the landing to move him.
            Agent.Main.WieldedWeapon = Agent.Main.Equipment[EquipmentIndex.Weapon0];

            Assert.Equal(new Vec3(30f, 12f, 0f), ShootAndLand(EquipmentIndex.Weapon0));
        }

        [Fact]
        public void TeleportNeedsGrappleOrDaggerABoltOrKnifeAndNoMount()
        {
            StartFieldBattleAndTick(12f);
            Agent main = Agent.Main;
            // Arrows get a slot of their own to test a missile that is not a bolt.
            main.Equipment[EquipmentIndex.Weapon3] = new MissionWeapon(Program.Item("Viper Arrows"), WeaponClass.Arrow);

            main.WieldedWeapon = main.Equipment[EquipmentIndex.Weapon1];
            // With the sword wielded while the grapple fires, there is no teleport.
            Assert.Equal(Vec3.Zero, ShootAndLand(EquipmentIndex.Weapon0));

            main.WieldedWeapon = main.Equipment[EquipmentIndex.Weapon0];
            // With the grapple wielded but an arrow fired from Weapon3, there is no teleport.
            Assert.Equal(Vec3.Zero, ShootAndLand(EquipmentIndex.Weapon3));

            main.HasMount = true;
            // When mounted, there is no teleport even with the grapple and a bolt.
            Assert.Equal(Vec3.Zero, ShootAndLand(EquipmentIndex.Weapon0));

            main.HasMount = false;
            main.WieldedWeapon = main.Equipment[EquipmentIndex.Weapon2];
            // The dagger, wielded and thrown as a throwing knife, teleports him like the grapple
            // does.
            Assert.Equal(new Vec3(30f, 12f, 0f), ShootAndLand(EquipmentIndex.Weapon2));
        }

        [Fact]
        public void UncanceledHitStartsTheAuraThatRemovesEnemyMissilesWithinEightMetres()
        {
            StartFieldBattleAndTick(12f);
            Program.Raise(behaviour => behaviour.OnMissileHit(Enemy, Agent.Main, false));
            // Two enemy missiles, at 5 m and 9 m from the main agent, and one of his own at 5 m;
            // only the first should go.
            Mission.Missile near = Program.MissileNear(Enemy, Agent.Main, 5f);
            Mission.Missile far = Program.MissileNear(Enemy, Agent.Main, 9f);
            Mission.Missile own = Program.MissileNear(Agent.Main, Agent.Main, 5f);

            // The aura's engine calls wait for the game thread's tick
            Thread.Sleep(300);
            Assert.Null(Program.LightOn(Agent.Main));
            Assert.Contains(near, Mission.Current.Missiles);

            Light light = AuraLight(1000);
            // By day (12 h) the light has radius 5 and intensity 7, and it sits on bone 13, the
            // HeadLookDirectionBoneIndex that NewCampaign gives every agent.
            Assert.Equal(5f, light.Radius);
            Assert.Equal(7f, light.Intensity);
            Assert.Equal(13, Agent.Main.AgentVisuals.GetSkeleton().Components[light]);
            // The missile inside 8 m leaves the list, and its entity is marked removed.
            Assert.True(Program.WaitFor(() => !Mission.Current.Missiles.Contains(near), 1000));
            Assert.True(near.Entity.IsRemoved);
            // Five more ticks show that the rest stay: the enemy missile at 9 m is out of reach,
            // and the main agent's own missile is never taken.
            Program.WaitFor(() => false, 100);
            Assert.Equal(new[] { far, own }, Mission.Current.Missiles);
        }

        [Fact]
        public void AuraNeedsAnUncanceledHitAndIsSmallerAtNight()
        {
            // The battle starts at 22 h, which is night.
            StartFieldBattleAndTick(22f);

            Program.Raise(behaviour => behaviour.OnMissileHit(Enemy, Agent.Main, true));
            // A canceled hit starts no aura within 300 ms.
            Assert.Null(AuraLight(300));

            Program.Raise(behaviour => behaviour.OnMissileHit(Enemy, Agent.Main, false));
            Light light = AuraLight(1000);
            // At night the light is smaller: radius 3 and intensity 4 instead of 5 and 7.
            Assert.Equal(3f, light.Radius);
            Assert.Equal(4f, light.Intensity);
        }

        [Fact]
        public void SwordHitPoisonsAHumanEnemyForTenEveryTwoSeconds()
        {
            StartFieldBattleAndTick(12f);
            Program.Hit(Enemy, EquipmentIndex.Weapon1);

            // The poison's blow waits for the game thread's tick
            Thread.Sleep(2500);
            // Only the sword's 20 damage has landed (100 - 20 = 80), since no tick ran during the
            // sleep.
            Assert.Equal(80f, Enemy.Health);

            // With ticks, the first poison blow arrives: one dose of 10 takes 80 to 70 and is
            // logged with the enemy's name.
            Assert.True(Program.WaitFor(() => Enemy.Health < 80f, 3000));
            Assert.Equal(70f, Enemy.Health);
            Assert.Contains("Looter Dot damage : 10", _messages.ToString());
        }

        [Fact]
        public void PoisonOnlyFromTheSwordOrBowAndOnlyOnHumans()
        {
            StartFieldBattleAndTick(12f);
            // On the enemy team but not human, so the sword should not poison it.
            Agent horse = Program.Spawn("Horse", 1, new Vec3(2f, 0f, 0f));
            horse.IsHuman = false;
            horse.IsAIControlled = true;

            // The dagger hits the human enemy and the sword hits the horse; each takes only the
            // 20.
            Program.Hit(Enemy, EquipmentIndex.Weapon2);
            Program.Hit(horse, EquipmentIndex.Weapon1);

            // 2.5 s of ticks, longer than one poison period, show that no poison follows.
            Program.WaitFor(() => false, 2500);
            Assert.Equal(80f, Enemy.Health);
            Assert.Equal(80f, horse.Health);
        }

        [Fact]
        public void FallTurnsOffAuraAndTeleportAndClearsThePoison()
        {
            StartFieldBattleAndTick(12f);
            Program.Hit(Enemy, EquipmentIndex.Weapon1);
            Agent.Main.WieldedWeapon = Agent.Main.Equipment[EquipmentIndex.Weapon0];

            // The main agent falls before anything else is tried.
            Program.Raise(behaviour => behaviour.OnEarlyAgentRemoved(Agent.Main, Enemy, AgentState.Killed, new KillingBlow()));

            // After the fall there is no teleport, no aura within 2.5 s and no poison from the
            // earlier sword hit, so the enemy stays at 80.
            Assert.Equal(Vec3.Zero, ShootAndLand(EquipmentIndex.Weapon0));
            Program.Raise(behaviour => behaviour.OnMissileHit(Enemy, Agent.Main, false));
            Assert.Null(AuraLight(2500));
            Assert.Equal(80f, Enemy.Health);
        }

        [Fact]
        public void MissionEndStopsTheAuraThreadAndThePoisonTimer()
        {
            StartFieldBattleAndTick(12f);
            Program.Raise(behaviour => behaviour.OnMissileHit(Enemy, Agent.Main, false));
            Assert.NotNull(AuraLight(1000));
            Program.Hit(Enemy, EquipmentIndex.Weapon1);
            // The aura's work waiting for a tick goes with the mission
            Thread.Sleep(50);

            // Removing the behaviours ends the mission for the module, while Mission.Current stays
            // set.
            Program.Raise(behaviour => behaviour.OnRemoveBehaviour());
            // A fresh enemy missile is placed inside the aura's 8 m after the end.
            Mission.Missile near = Program.MissileNear(Enemy, Agent.Main, 5f);

            Program.WaitFor(() => false, 2500);
            // After 2.5 s of ticks the missile is still there and the enemy is still at 80, so
            // neither the aura nor the poison outlived the mission.
            Assert.Contains(near, Mission.Current.Missiles);
            Assert.Equal(80f, Enemy.Health);
        }
    }
}
