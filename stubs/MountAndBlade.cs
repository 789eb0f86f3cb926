// Stand-in for the game's TaleWorlds.MountAndBlade, only what DeflectiveArmor and its example host call; it is not the game.
using System.Collections.Generic;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    public enum AgentAttackType
    {
        Standard
    }

    public struct KillingBlow
    {
    }

    public static class GameNetwork
    {
        // Single player: neither a client nor a replay
        public static bool IsClientOrReplay
        {
            get { return false; }
        }
    }

    public abstract class MBSubModuleBase
    {
        // The game calls it when it loads the module
        protected internal virtual void OnSubModuleLoad()
        {
        }

        public virtual void OnMissionBehaviourInitialize(Mission mission)
        {
        }
    }

    public abstract class MissionBehaviour
    {
        public virtual void OnMissionTick(float dt)
        {
        }

        public virtual void OnAgentShootMissile(Agent shooterAgent, EquipmentIndex weaponIndex, Vec3 position, Vec3 velocity, Mat3 orientation, bool hasRigidBody, int forcedMissileIndex)
        {
        }

        public virtual void OnMissileCollisionReaction(Mission.MissileCollisionReaction collisionReaction, Agent attackerAgent, Agent attachedAgent, sbyte attachedBoneIndex)
        {
        }

        public virtual void OnMissileHit(Agent attacker, Agent victim, bool isCanceled)
        {
        }

        public virtual void OnEarlyAgentRemoved(Agent affectedAgent, Agent affectorAgent, AgentState agentState, KillingBlow blow)
        {
        }

        public virtual void OnScoreHit(Agent affectedAgent, Agent affectorAgent, int affectorWeaponKind, bool isBlocked, float damage, float movementSpeedDamageModifier, float hitDistance, AgentAttackType attackType, float shotDifficulty, int weaponCurrentUsageIndex)
        {
        }

        public virtual void OnRemoveBehaviour()
        {
        }
    }

    public abstract class MissionLogic : MissionBehaviour
    {
    }

    public class InputContext
    {
        // No keyboard here: no game key is ever down
        public bool IsGameKeyDown(int gameKey)
        {
            return false;
        }
    }

    public class Mission
    {
        public enum MissionTeamAITypeEnum
        {
            NoTeamAI,
            FieldBattle,
            Siege
        }

        public enum MissileCollisionReaction
        {
            Stick,
            BounceBack
        }

        public class Missile
        {
            public int Index { get; private set; }
            public Agent ShooterAgent { get; private set; }
            public GameEntity Entity { get; private set; }

            public Missile(int index, Agent shooterAgent, GameEntity entity)
            {
                Index = index;
                ShooterAgent = shooterAgent;
                Entity = entity;
            }

            public Vec3 GetPosition()
            {
                return Entity.GetGlobalFrame().origin;
            }
        }

        public static Mission Current { get; set; }

        public Scene Scene { get; set; }
        public MissionTeamAITypeEnum MissionTeamAIType { get; set; }
        public InputContext InputManager { get; } = new InputContext();
        public List<Missile> Missiles { get; } = new List<Missile>();
        public List<Agent> Agents { get; } = new List<Agent>();
        public List<MissionBehaviour> MissionBehaviours { get; } = new List<MissionBehaviour>();

        public void AddMissionBehaviour(MissionBehaviour missionBehaviour)
        {
            MissionBehaviours.Add(missionBehaviour);
        }

        public Agent SpawnAgent(string name, int team)
        {
            Agent agent = new Agent(Agents.Count, name, team);
            Agents.Add(agent);
            return agent;
        }

        public void HandleMissileCollisionReaction(int missileIndex, MissileCollisionReaction collisionReaction, MatrixFrame attachLocalFrame, Agent attackerAgent, Agent attachedAgent, bool attachedToShield, sbyte attachedBoneIndex, GameEntity attachedEntity, Vec3 bounceBackVelocity, Vec3 bounceBackAngularVelocity, int forcedSpawnIndex)
        {
            // In this stub the reaction is only forwarded to the behaviours; the game also sticks
            // or bounces the missile itself.
            foreach (MissionBehaviour behaviour in MissionBehaviours)
                behaviour.OnMissileCollisionReaction(collisionReaction, attackerAgent, attachedAgent, attachedBoneIndex);
        }

        public void RemoveMissileAsClient(int missileIndex)
        {
            Missiles.RemoveAll(missile => missile.Index == missileIndex);
        }
    }

    public struct MissionWeapon
    {
        public ItemObject Item { get; private set; }
        public WeaponComponentData CurrentUsageItem { get; private set; }

        public bool IsEmpty
        {
            get { return Item == null; }
        }

        public MissionWeapon(ItemObject item, WeaponClass weaponClass)
            : this()
        {
            Item = item;
            CurrentUsageItem = new WeaponComponentData(weaponClass);
        }

        public string GetModifiedItemName()
        {
            return Item.Name;
        }
    }

    public class MissionEquipment
    {
        private readonly MissionWeapon[] _weapons = new MissionWeapon[(int)EquipmentIndex.Weapon4 + 1];

        public MissionWeapon this[EquipmentIndex index]
        {
            get { return _weapons[(int)index]; }
            set { _weapons[(int)index] = value; }
        }
    }

    public class AgentVisuals
    {
        private readonly Skeleton _skeleton = new Skeleton();

        public Skeleton GetSkeleton()
        {
            return _skeleton;
        }
    }

    public struct BlowWeaponRecord
    {
        public WeaponComponentData Weapon;
        public int AffectorWeaponSlot;
        public int WeaponAttachBoneIndex;

        public void FillWith(WeaponComponentData weapon, int affectorWeaponSlot, int weaponAttachBoneIndex)
        {
            Weapon = weapon;
            AffectorWeaponSlot = affectorWeaponSlot;
            WeaponAttachBoneIndex = weaponAttachBoneIndex;
        }
    }

    public class Blow
    {
        public int OwnerId;
        public DamageTypes DamageType;
        public StrikeType StrikeType;
        public sbyte BoneIndex;
        public Vec3 Position;
        public float BaseMagnitude;
        public BlowWeaponRecord WeaponRecord;
        public int InflictedDamage;
        public Vec3 SwingDirection;
        public Vec3 Direction;
        public bool DamageCalculated;

        public Blow(int ownerId)
        {
            OwnerId = ownerId;
        }
    }

    public class Agent
    {
        public delegate void OnMainAgentWieldedItemChangeDelegate();

        public static Agent Main { get; set; }

        public OnMainAgentWieldedItemChangeDelegate OnMainAgentWieldedItemChange;
        private MissionWeapon _wieldedWeapon;

        public int Index { get; private set; }
        public string Name { get; private set; }
        public int Team { get; private set; }
        public float Health { get; set; }
        public float HealthLimit { get; set; }
        public MatrixFrame Frame { get; set; } = new MatrixFrame(Mat3.Identity, Vec3.Zero);
        public bool IsHuman { get; set; } = true;
        public bool IsAIControlled { get; set; }
        public bool HasMount { get; set; }
        public Monster Monster { get; set; }
        public AgentVisuals AgentVisuals { get; } = new AgentVisuals();
        public MissionEquipment Equipment { get; } = new MissionEquipment();

        internal Agent(int index, string name, int team)
        {
            Index = index;
            Name = name;
            Team = team;
        }

        public Vec3 Position
        {
            get { return Frame.origin; }
        }

        // Setting the main agent's weapon raises OnMainAgentWieldedItemChange, as the game does
        public MissionWeapon WieldedWeapon
        {
            get { return _wieldedWeapon; }
            set
            {
                _wieldedWeapon = value;
                if (this == Main && OnMainAgentWieldedItemChange != null)
                    OnMainAgentWieldedItemChange();
            }
        }

        public bool IsActive()
        {
            return Health > 0f;
        }

        public bool IsEnemyOf(Agent otherAgent)
        {
            return Team != otherAgent.Team;
        }

        public float GetEyeGlobalHeight()
        {
            return Monster.StandingEyeHeight;
        }

        public void TeleportToPosition(Vec3 position)
        {
            Frame = new MatrixFrame(Frame.rotation, position);
        }

        // The blow costs its damage and is scored to the mission's behaviours, its owner as the affector
        public void RegisterBlow(Blow blow)
        {
            // Health drops by the full damage with no floor at zero, and the agent stays in the
            // mission; the game kills an agent whose health runs out.
            Health -= blow.InflictedDamage;
            Agent affector = Mission.Current.Agents.Find(agent => agent.Index == blow.OwnerId);
            foreach (MissionBehaviour behaviour in Mission.Current.MissionBehaviours)
                behaviour.OnScoreHit(this, affector, 0, false, blow.InflictedDamage, 1f, 0f, AgentAttackType.Standard, 0f, 0);
        }
    }
}
