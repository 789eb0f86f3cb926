// Stand-in for the game's TaleWorlds.Engine, only what DeflectiveArmor and its example host call; it is not the game.
using System.Collections.Generic;
using TaleWorlds.Library;

namespace TaleWorlds.Engine
{
    public class GameEntityComponent
    {
    }

    public class Scene
    {
        public float TimeOfDay { get; set; }
    }

    public class Light : GameEntityComponent
    {
        public float Radius { get; private set; }
        public float Intensity { get; set; }
        public Vec3 LightColor { get; set; }

        public static Light CreatePointLight(float lightRadius)
        {
            return new Light { Radius = lightRadius };
        }
    }

    public class ParticleSystem : GameEntityComponent
    {
        public string Name { get; private set; }

        /// <summary>
        /// The boneLocalFrame argument is ignored in this stub, whereas the game places the
        /// particle system at that local frame.
        /// </summary>
        public static ParticleSystem CreateParticleSystemAttachedToEntity(string systemName, GameEntity parentEntity, ref MatrixFrame boneLocalFrame)
        {
            ParticleSystem particleSystem = new ParticleSystem { Name = systemName };
            parentEntity.AddComponent(particleSystem);
            return particleSystem;
        }

        public static ParticleSystem CreateParticleSystemAttachedToBone(string systemName, Skeleton skeleton, sbyte boneIndex, ref MatrixFrame boneLocalFrame)
        {
            ParticleSystem particleSystem = new ParticleSystem { Name = systemName };
            skeleton.AddComponentToBone(boneIndex, particleSystem);
            return particleSystem;
        }
    }

    public class Skeleton
    {
        // Each attached component with the bone that holds it
        public Dictionary<GameEntityComponent, int> Components { get; } = new Dictionary<GameEntityComponent, int>();

        public void AddComponentToBone(int boneIndex, GameEntityComponent component)
        {
            Components[component] = boneIndex;
        }

        public void RemoveComponent(GameEntityComponent component)
        {
            Components.Remove(component);
        }
    }

    public class GameEntity
    {
        public enum Mobility
        {
            stationary,
            dynamic
        }

        private MatrixFrame _globalFrame;

        public List<GameEntityComponent> Components { get; } = new List<GameEntityComponent>();
        public Mobility EntityMobility { get; private set; } = Mobility.dynamic;
        public bool IsRemoved { get; private set; }

        public GameEntity(MatrixFrame globalFrame)
        {
            _globalFrame = globalFrame;
        }

        public void AddComponent(GameEntityComponent component)
        {
            Components.Add(component);
        }

        public MatrixFrame GetGlobalFrame()
        {
            return _globalFrame;
        }

        public void SetGlobalFrame(MatrixFrame frame)
        {
            _globalFrame = frame;
        }

        public void SetMobility(Mobility mobility)
        {
            EntityMobility = mobility;
        }

        /// <summary>
        /// This stub ignores the interval and sets the removal flag at once, whereas the game fades
        /// the entity out over that interval.
        /// </summary>
        public void FadeOut(float interval, bool isRemovingFromScene)
        {
            IsRemoved = isRemovingFromScene;
        }
    }
}
