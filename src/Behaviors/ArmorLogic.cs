/*
 * Adds mission effects for the main agent that depend on which configured armor pieces and wielded
 * items the player has. On the first field-battle or siege tick with a main agent, it counts
 * matching armor slots as a bit mask, adds health for each piece and, when all five match, arms an
 * aura that a missile hit then starts on a background thread. Wield changes switch two effects:
 * teleporting to a fired missile when it lands, or a poison that a two-second timer applies to
 * struck humans. Engine work for the aura light, missile deflection and poison blows goes into a
 * shared static queue, which OnMissionTick drains on the game thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.DotNet;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace DeflectiveArmor
{
    internal class ArmorLogic : MissionLogic
    {

        /// <summary>
        /// Item names compared against equipment and the wielded weapon, shared with the submodule
        /// that builds this logic.
        /// </summary>
        private readonly ConfigParam config;
        private Thread _AuraThread;
        /// <summary>
        /// Poison ticker, created in Initialize and disposed on removal.
        /// </summary>
        private System.Threading.Timer _TimerDot;

        // Deflect arrow parameters
        private static float _Intensity;
        /// <summary>
        /// Both values are static so the static aura code can read them when it creates the light.
        /// </summary>
        private static float _Radius;
        /// <summary>
        /// Guards the one-time setup in OnMissionTick and lets OnRemoveBehaviour skip teardown when
        /// setup never ran.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Set only when all five armor pieces match, and cleared when the main agent is removed.
        /// </summary>
        private bool _AuraEnable = false;
        /// <summary>
        /// Set once an aura thread has been started, so removal knows to abort it.
        /// </summary>
        private bool _ThreadEnable = false;
        /// <summary>
        /// Both effect flags are recomputed on each wield change.
        /// </summary>
        private bool _TPEnable = false;
        private bool _PoisonDot = false;
        /// <summary>
        /// Missile from the main agent's latest qualifying shot, used once by the collision handler
        /// and then cleared.
        /// </summary>
        private Mission.Missile _Missile = null;

        /// <summary>
        /// Humans hit by the main agent while poison is on, unique by agent Index; DotApply drops
        /// agents that die, are not AI-controlled or fail a blow.
        /// </summary>
        private static List<Agent> _Poisonned = new List<Agent>();

        // Engine calls of the aura thread and the poison timer, run on the game thread at its next mission tick
        private static ConcurrentQueue<Action> _GameThreadActions = new ConcurrentQueue<Action>();

        public ArmorLogic(ConfigParam config)
        {
            this.config = config;
        }
        public void Initialize()
        {
            if (config.DebugOutput) LogHelper.WriteToFile("Mission Initialized", "ArmorLogic", "*");
            // Strictly between hours 6 and 20 gives the larger, brighter light: 12 gives intensity
            // 7 and radius 5, while 6 or 22 give 4 and 3.
            float tod = Mission.Current.Scene.TimeOfDay;
            if (tod > 6 && tod < 20)
            {
                _Intensity = 7f;
                _Radius = 5f;
            }
            else
            {
                _Intensity = 4f;
                _Radius = 3f;
            }

            // The callback runs on a timer thread every 2000 ms after a 2000 ms delay and only
            // enqueues DotApply, so the blow itself runs on the next battle tick.
            _TimerDot = new System.Threading.Timer(state => _GameThreadActions.Enqueue(() => DotApply(state)), null, 2000, 2000);

            // Reads the weapon already in hand, because the event subscribed below only fires on
            // later changes.
            OnMainAgentWieldedItemChange();
            Agent.Main.OnMainAgentWieldedItemChange += OnMainAgentWieldedItemChange;
        }

        public override void OnRemoveBehaviour()
        {
            LogHelper.WriteToFile("", "OnEndMissionDeactivate", "*");

            // Without setup no timer or thread exists, so there is nothing to release.
            if (!_initialized)
                return;

            if (_ThreadEnable)
                CleanAllThread();

            if (_TimerDot != null)
                _TimerDot.Dispose();

            // The queue is static and outlives this instance, so actions still pending are dropped
            // instead of running in a later mission.
            _GameThreadActions = new ConcurrentQueue<Action>();

            base.OnRemoveBehaviour();
        }

        public void OnMainAgentWieldedItemChange()
        {
            try
            {
                if (config.DebugOutput) LogHelper.WriteToFile("in OnMainAgentWieldedItemChange", "OnMainAgentWieldedItemChange", "*");
                // Resetting first means an empty hand turns both effects off.
                _TPEnable = false;
                _PoisonDot = false;

                if (!Agent.Main.WieldedWeapon.IsEmpty)
                {
                    // The modified item name must equal a configured string exactly.
                    string item = Agent.Main.WieldedWeapon.GetModifiedItemName().ToString();
                    _TPEnable = (item == config.Grapple || item == config.Dagger);
                    _PoisonDot = (item == config.Sword || item == config.Bow);
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteToFile(e.Message, "MissionTick", "*");
            }
        }

        public override void OnMissionTick(float dt)
        {
            // Other mission types skip everything, including draining the queue and the one-time
            // setup.
            bool isValidTeam = Mission.Current.MissionTeamAIType == Mission.MissionTeamAITypeEnum.FieldBattle || Mission.Current.MissionTeamAIType == Mission.MissionTeamAITypeEnum.Siege;
            if (!isValidTeam)
                return;
            try
            {
                Action action;
                // Runs all work queued by the aura thread and the poison timer; anything enqueued
                // during the drain is also run this tick.
                while (_GameThreadActions.TryDequeue(out action))
                    action();

                // Setup waits for the main agent and hero; the flag is set before Initialize, so
                // an exception in setup is not retried every tick.
                if (!_initialized && Mission.Current != null && Agent.Main != null && Hero.MainHero != null)
                {
                    _initialized = true;
                    Initialize();

                    Equipment myEquipment = Hero.MainHero.BattleEquipment;
                    // Bit mask with body 1, head 2, cape 4, legs 8 and gloves 16: matching body
                    // and legs gives 9, logged as binary 1001.
                    int bEquipPiece = 0;

                    if (myEquipment != null)
                    {
                        // Check only for armor, no need to look further
                        EquipmentElement bodyArmor = myEquipment.GetEquipmentFromSlot(EquipmentIndex.Body);
                        EquipmentElement headCover = myEquipment.GetEquipmentFromSlot(EquipmentIndex.Head);
                        EquipmentElement capeArmor = myEquipment.GetEquipmentFromSlot(EquipmentIndex.Cape);
                        EquipmentElement legArmor = myEquipment.GetEquipmentFromSlot(EquipmentIndex.Leg);
                        EquipmentElement gloves = myEquipment.GetEquipmentFromSlot(EquipmentIndex.Gloves);

                        if (!bodyArmor.IsEmpty) if (bodyArmor.Item.Name.ToString() == config.Armor) bEquipPiece += 1;
                        if (!headCover.IsEmpty) if (headCover.Item.Name.ToString() == config.Head) bEquipPiece += 2;
                        if (!capeArmor.IsEmpty) if (capeArmor.Item.Name.ToString() == config.Cape) bEquipPiece += 4;
                        if (!legArmor.IsEmpty) if (legArmor.Item.Name.ToString() == config.Legs) bEquipPiece += 8;
                        if (!gloves.IsEmpty) if (gloves.Item.Name.ToString() == config.Gloves) bEquipPiece += 16;

                    }
                    // With no matching piece, health and aura stay unchanged.
                    if (bEquipPiece > 0)
                    {
                        if (config.DebugOutput) LogHelper.WriteToFile("Binary bEquipPiece : " + Convert.ToString(bEquipPiece, 2), "OnMissionTick", "*");
                        SetArmorEnable(bEquipPiece);
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteToFile(e.Message, "MissionTick", "*");
            }
        }

        private void SetArmorEnable(int Pieces)
        {
            if (config.DebugOutput) LogHelper.WriteToFile("in SetArmorEnable : " + Pieces.ToString(), "ArmorLogic", "*");
            try
            {
                if (Agent.Main != null)
                {
                    // Each set bit adds 5 to both the health limit and the current health, so five
                    // pieces add 25.
                    int bEquipment = (1 & Pieces);
                    if (bEquipment > 0)
                    {
                        Agent.Main.HealthLimit += 5;
                        Agent.Main.Health += 5;
                    }
                    bEquipment = (2 & Pieces);
                    if (bEquipment > 0)
                    {
                        Agent.Main.HealthLimit += 5;
                        Agent.Main.Health += 5;
                    }
                    bEquipment = (4 & Pieces);
                    if (bEquipment > 0)
                    {
                        Agent.Main.HealthLimit += 5;
                        Agent.Main.Health += 5;
                    }
                    bEquipment = (8 & Pieces);
                    if (bEquipment > 0)
                    {
                        Agent.Main.HealthLimit += 5;
                        Agent.Main.Health += 5;
                    }
                    bEquipment = (16 & Pieces);
                    if (bEquipment > 0)
                    {
                        Agent.Main.HealthLimit += 5;
                        Agent.Main.Health += 5;
                    }

                    // 31 is 1+2+4+8+16, so every slot matched.
                    if (Pieces == 31)
                    {
                        // We have all pieces, so we turn on the healing aura :p
                        InformationManager.DisplayMessage(new InformationMessage(string.Format("Viper armor bonus : Activated Mission : " + Mission.Current.MissionTeamAIType.ToString()), Color.FromUint(16711680U)));
                        _AuraEnable = true;
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteToFile(e.Message, "Armor error", "*");
            }

        }

        public override void OnAgentShootMissile(Agent shooterAgent, EquipmentIndex weaponIndex, Vec3 position, Vec3 velocity, Mat3 orientation, bool hasRigidBody, int forcedMissileIndex)
        {
            base.OnAgentShootMissile(shooterAgent, weaponIndex, position, velocity, orientation, hasRigidBody, forcedMissileIndex);
            try
            {
                if (shooterAgent == null) return;
                if (Mission.Current.Missiles == null) return;
                if (shooterAgent != Agent.Main) return;

                // Cleared on every main-agent shot, so a shot that is not a teleport shot discards
                // a missile kept from an earlier one.
                _Missile = null;
                if (!_TPEnable) return;

                bool isValidMissile = false;
                // Only bolts, bows, crossbows and throwing knives qualify; arrows, throwing axes,
                // javelins and any class not listed leave it false.
                switch (shooterAgent.Equipment[weaponIndex].CurrentUsageItem.WeaponClass)
                {

                    case WeaponClass.Arrow:
                        break;
                    case WeaponClass.Bolt:
                        isValidMissile = true;
                        break;
                    case WeaponClass.Bow:
                    case WeaponClass.Crossbow:
                        isValidMissile = true;
                        break;
                    case WeaponClass.ThrowingAxe:
                        break;
                    case WeaponClass.ThrowingKnife:
                        isValidMissile = true;
                        break;
                    case WeaponClass.Javelin:
                        break;

                }

                if (!isValidMissile)
                    return;

                // Takes the first missile in the list that belongs to the shooter, which can be an
                // older one if several are in flight.
                foreach (Mission.Missile item in Mission.Current.Missiles)
                {
                    if (item.ShooterAgent == shooterAgent)
                    {
                        _Missile = item;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteToFile(e.Message, "OnAgentShootMissile error", "*");
            }
        }
        public override void OnMissileCollisionReaction(Mission.MissileCollisionReaction collisionReaction, Agent attackerAgent, Agent attachedAgent, sbyte attachedBoneIndex)
        {
            base.OnMissileCollisionReaction(collisionReaction, attackerAgent, attachedAgent, attachedBoneIndex);
            try
            {
                if (Agent.Main == null)
                {
                    _Missile = null;
                    return;
                }
                if (attackerAgent == null) return;
                // Teleports only when on foot; a mounted main agent just discards the kept
                // missile.
                if ((attackerAgent == Agent.Main) && (!attackerAgent.HasMount))
                {
                    if (_Missile != null)
                    {
                        if (config.DebugOutput) LogHelper.WriteToFile($"Missile position : {_Missile.GetPosition()} ", "OnAgentShootMissile", "*");
                        // Moves the agent to where the missile is at collision and marks the spot
                        // with a particle effect on the missile.
                        attackerAgent.TeleportToPosition(_Missile.GetPosition());
                        MatrixFrame identity = new MatrixFrame(Mat3.Identity, new Vec3(0f, 0f, 0f)).Elevate(0.1f);
                        ParticleSystem.CreateParticleSystemAttachedToEntity("psys_game_burning_boulder_coll", _Missile.Entity, ref identity);
                        // Cleared so that one missile teleports the agent at most once.
                        _Missile = null;
                    }
                }
                else if (attackerAgent == Agent.Main) _Missile = null;
            }
            catch (Exception e)
            {
                LogHelper.WriteToFile(e.Message, "OnMissileCollisionReaction error", "*");
            }
        }
        public override void OnMissileHit(Agent attacker, Agent victim, bool isCanceled)
        {
            base.OnMissileHit(attacker, victim, isCanceled);
            if ((victim == null) || (Agent.Main == null)) return;

            // A missile hit on the main agent that is not cancelled starts the aura, if armed;
            // StartAura ignores it while a thread is alive.
            if (victim == Agent.Main)
            {
                //if arrow don't fall
                if (!isCanceled)
                    StartAura();

            }
        }
        public override void OnEarlyAgentRemoved(Agent affectedAgent, Agent affectorAgent, AgentState agentState, KillingBlow blow)
        {
            base.OnEarlyAgentRemoved(affectedAgent, affectorAgent, agentState, blow);
            if (affectedAgent == Agent.Main)
            {
                // Aura and teleport stop and poison tracking is emptied; the poison flag keeps its
                // last value.
                _AuraEnable = false;
                _TPEnable = false;

                if(_Poisonned != null)
                    _Poisonned.Clear();
            }
        }

        public override void OnScoreHit(Agent affectedAgent, Agent affectorAgent, int affectorWeaponKind, bool isBlocked, float damage, float movementSpeedDamageModifier, float hitDistance, AgentAttackType attackType, float shotDifficulty, int weaponCurrentUsageIndex)
        {
            base.OnScoreHit(affectedAgent, affectorAgent, affectorWeaponKind, isBlocked, damage, movementSpeedDamageModifier, hitDistance, attackType, shotDifficulty, weaponCurrentUsageIndex);
            if (!((affectedAgent != null) && (affectorAgent != null)) || Agent.Main == null)
                return;

            if (_PoisonDot)
            {
                // Only humans hit by the main agent are tracked, with duplicates detected by
                // Index.
                if ((affectorAgent == Agent.Main) && (affectedAgent.IsHuman))
                {
                    bool alreadyPoisoned = false;
                    foreach (Agent item in _Poisonned)
                    {
                        if (item.Index == affectedAgent.Index)
                        {
                            alreadyPoisoned = true;
                            break;
                        }
                    }
                    if (!alreadyPoisoned)
                        _Poisonned.Add(affectedAgent);
                }
            }

            // Hits where affector and victim are the same agent are shown on screen with their
            // damage.
            if (affectedAgent == affectorAgent)
            {
                InformationManager.DisplayMessage(new InformationMessage(affectedAgent.Name + " Dot damage : " + damage.ToString(), Color.ConvertStringToColor("#D65252FF")));

            }


        }

        public static void DotApply(object stateInfo)
        {
            try
            {
                // Iterates a copy so that Remove inside the loop does not break the enumeration.
                foreach (Agent agent in _Poisonned.ToList())
                {
                    if (agent == null) continue;
                    lock (agent)
                    {
                        // Only AI-controlled agents above 1 health take blows; any others are
                        // dropped from the list.
                        if (agent.Health > 1 && agent.IsAIControlled)
                        {
                            // False means no blow was registered, on a network client or replay or
                            // after an exception, so the agent stops being poisoned.
                            if (DotAgent(agent))
                            {
                                Skeleton skeleton = agent.AgentVisuals.GetSkeleton();
                                if (skeleton != null)
                                {
                                    MatrixFrame identity = new MatrixFrame(Mat3.Identity, new Vec3(0f, 0f, 0f)).Elevate(0.1f);
                                    // Blood particles are attached at the main-hand bone of the
                                    // victim's skeleton.
                                    ParticleSystem.CreateParticleSystemAttachedToBone("psys_game_blood_1", skeleton, Game.Current.HumanMonster.MainHandItemBoneIndex, ref identity);
                                }
                            }
                            else
                                _Poisonned.Remove(agent);
                        }
                        else
                        {
                            _Poisonned.Remove(agent);
                        }
                    }





                }

            }
            catch
            {
                // Any failure ends poison on every tracked agent.
                _Poisonned.Clear();
            }




        }

        private static bool DotAgent(Agent agent)
        {
            bool agentdot = false;

            // Blows are built and registered only when not a network client or replay; otherwise
            // the method returns false.
            bool clientOrReplay = GameNetwork.IsClientOrReplay;
            try
            {
                if (!clientOrReplay)
                {
                    // A fixed 10 inflicted damage at the head-look bone, positioned at eye height
                    // above the agent and marked as already calculated.
                    Blow b = new Blow(agent.Index);
                    b.DamageType = DamageTypes.Invalid;
                    b.StrikeType = StrikeType.Invalid;
                    b.BoneIndex = agent.Monster.HeadLookDirectionBoneIndex;
                    b.Position = agent.Position;
                    b.Position.z += agent.GetEyeGlobalHeight();
                    b.BaseMagnitude = 10f;
                    b.WeaponRecord.FillWith(null, -1, -1);
                    b.InflictedDamage = 10;

                    // Direction defaults to local +x; a held movement key of the local player, not
                    // of the victim, picks another axis, checked in the order shown.
                    Vec3 dial = new Vec3(1, 0, 0);
                    if (Mission.Current.InputManager.IsGameKeyDown(2))
                    {
                        // Backwards
                        dial = new Vec3(-1, 0, 0);
                    }
                    else if (Mission.Current.InputManager.IsGameKeyDown(3))
                    {
                        // Forwards
                        dial = new Vec3(1, 0, 0);
                    }
                    else if (Mission.Current.InputManager.IsGameKeyDown(1))
                    {
                        // Strafe left
                        dial = new Vec3(0, -1, 0);
                    }
                    else if (Mission.Current.InputManager.IsGameKeyDown(0))
                    {
                        // Strafe right
                        dial = new Vec3(0, 1, 0);
                    }

                    // The local axis is rotated into world space by the victim's frame, normalized
                    // and used as both swing and blow direction.
                    b.SwingDirection = agent.Frame.rotation.TransformToParent(dial);
                    b.SwingDirection.Normalize();
                    b.Direction = b.SwingDirection;
                    b.DamageCalculated = true;
                    agent.RegisterBlow(b);
                    agentdot = true;
                }

            }
            catch
            {
                agentdot = false;
            }
            return agentdot;

        }

        private void StartAura()
        {
            // Does nothing until all five armor pieces have matched.
            if(_AuraEnable)
            {
                // At most one aura thread runs at a time.
                if (_AuraThread != null)
                    if (_AuraThread.IsAlive)
                        return;

                _AuraThread = new Thread(ThreadProc);
                _AuraThread.Start();
                _ThreadEnable = true;
            }
        }
        private void CleanAllThread()
        {
            // Reached only after _ThreadEnable was set, which follows assigning _AuraThread; a
            // thread that has already finished is left alone.
            if (_AuraThread.IsAlive)
            {
                LogHelper.WriteToFile("Normal aborting : " + _AuraThread.Name, "CleanAllThread", "*");
                _AuraThread.Abort();
            }
        }

        // Thread execution code
        public static void ThreadProc()
        {
            try
            {
                InformationManager.DisplayMessage(new InformationMessage("<< Aura Active >>", Color.ConvertStringToColor("#D65252FF")));
                int i = 0;

                // Captured by the queued lambdas and set only when the game thread runs the first
                // action.
                Light light = null;
                Skeleton skeleton = null;
                _GameThreadActions.Enqueue(() =>
                {
                    // We create the point light with the radius chosen for the time of day
                    light = Light.CreatePointLight(_Radius);
                    // With the intensity chosen for the time of day
                    light.Intensity = _Intensity;
                    // With color green
                    light.LightColor = new Vec3(0f, 127f, 14f);

                    // We attach Light to Player HEAD
                    skeleton = Agent.Main.AgentVisuals.GetSkeleton();
                    skeleton.AddComponentToBone(Game.Current.HumanMonster.HeadLookDirectionBoneIndex, light);
                });

                // Each pass queues one deflection sweep, then sleeps 10 ms.
                while (i < 3000)
                {
                    // Leave Thread if no player found
                    if (Agent.Main == null)
                        return;

                    // Stops the aura early when the main agent is gone or inactive.
                    if (!Agent.Main.IsActive())
                        return;

                    // Around 30sec
                    _GameThreadActions.Enqueue(() =>
                    {
                        // Copies the missile list because missiles are removed inside the loop.
                        foreach (Mission.Missile missile in Mission.Current.Missiles.ToList())
                        {
                            if (missile == null) continue;

                            if (missile.ShooterAgent == null) { continue; }

                            lock (missile)
                            {
                                Agent shooter = missile.ShooterAgent;

                                // Get only Ennemy, no need to have his arrow
                                if (shooter.IsEnemyOf(Agent.Main))
                                {
                                    float distance = missile.GetPosition().Distance(Agent.Main.Position);
                                    // Enemy missiles strictly between 0 and 8 units from the main
                                    // agent get a particle effect, are frozen, bounced back,
                                    // removed and faded out.
                                    if (distance < 8f && distance > 0)
                                    {
                                        MatrixFrame identity = new MatrixFrame(Mat3.Identity, new Vec3(0f, 0f, 0f)).Elevate(0.1f);
                                        ParticleSystem particleSystem = ParticleSystem.CreateParticleSystemAttachedToEntity("psys_game_ballista_water_coll", missile.Entity, ref identity);
                                        missile.Entity.AddComponent(particleSystem);

                                        MatrixFrame globalFrame = missile.Entity.GetGlobalFrame();
                                        missile.Entity.SetMobility(GameEntity.Mobility.stationary);
                                        Mission.Current.HandleMissileCollisionReaction(missile.Index, Mission.MissileCollisionReaction.BounceBack, globalFrame, missile.ShooterAgent, null, false, -1, null, Vec3.Zero, Vec3.Zero, -1);
                                        Mission.Current.RemoveMissileAsClient(missile.Index);
                                        missile.Entity.FadeOut(0, true);
                                    }
                                }
                            }
                        }
                    });
                    i++;
                    Thread.Sleep(10);
                }

                // Remove light now
                _GameThreadActions.Enqueue(() => skeleton.RemoveComponent(light));
                InformationManager.DisplayMessage(new InformationMessage("<< Aura Ended >>", Color.ConvertStringToColor("#D65252FF")));

                // The thread stays alive through this 10 s wait, and StartAura refuses while it is
                // alive, so this wait is the aura's cooldown.
                Thread.Sleep(10000);
                InformationManager.DisplayMessage(new InformationMessage("<< Aura ready >>", Color.ConvertStringToColor("#D65252FF")));
            }
            catch (Exception e)
            {
                LogHelper.WriteToFile(e.Message, "Thead error", "*");
            }

        }
    }
}
