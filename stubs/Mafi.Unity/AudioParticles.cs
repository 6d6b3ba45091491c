// Stand-in for the host game (not the game's code): entity sounds and machine/vehicle particle controllers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mafi.Unity.Audio
{
    /// <summary>What the sound manager asks of an entity sound.</summary>
    public partial interface IEntitySoundFriend
    {
        float ListenerDistance { get; }
    }

    /// <summary>A looping sound of one entity; its volume falls off with the listener's distance.</summary>
    public partial class EntitySoundMb : MonoBehaviour, IEntitySoundFriend
    {
        private AudioSource m_audioSource = null!;
        private string m_desc = "";
        private int m_maxDistance = 100;
        private float m_volumeMultiplier = 1f;
        private float m_listenerDistance;

        /// <summary>Sets the sound up for an entity (the sound's asset path and its audible range).</summary>
        public void Initialize(string desc, int maxDistance) // host-only
        {
            m_desc = desc;
            m_maxDistance = maxDistance;
            m_audioSource = gameObject.AddComponent<AudioSource>();
            m_audioSource.maxDistance = maxDistance;
            m_audioSource.loop = true;
            m_audioSource.Play();
        }

        private string Desc => m_desc;
        private int MaxDistance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => m_maxDistance;
        }

        float IEntitySoundFriend.ListenerDistance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => m_listenerDistance;
        }

        public float Volume => m_audioSource != null ? m_audioSource.volume : 0f;

        public void SetVolumeMultiplier(float multiplier) => m_volumeMultiplier = multiplier;

        private void Update()
        {
            if (m_audioSource == null) return;
            UnityEngine.Camera? listener = UnityEngine.Camera.main;
            m_listenerDistance = listener != null ? Vector3.Distance(listener.transform.position, transform.position) : 0f;
            float distance = ((IEntitySoundFriend)this).ListenerDistance;
            int max = MaxDistance;
            float falloff = max <= 0 || distance >= max ? 0f : 1f - distance / max;
            m_audioSource.volume = Mathf.Clamp01(falloff * m_volumeMultiplier);
        }
    }
}

namespace Mafi.Unity.Particles
{
    /// <summary>A particle system and how it is driven.</summary>
    public partial class ParticleSystemData
    {
        public ParticleSystem System;
        public readonly float EmissionRate;

        public ParticleSystemData(ParticleSystem system, float emissionRate)
        {
            System = system;
            EmissionRate = emissionRate;
        }
    }

    /// <summary>The smoke and steam of one working machine.</summary>
    public partial class MachineParticlesController
    {
        private readonly ParticleSystemData[] m_particleSystems;

        public MachineParticlesController(ParticleSystemData[] particleSystems)
        {
            m_particleSystems = particleSystems;
        }

        public bool IsWorking { get; private set; }

        /// <summary>Turns emission on while the machine works.</summary>
        public void SetWorking(bool isWorking)
        {
            IsWorking = isWorking;
            foreach (ParticleSystemData d in m_particleSystems)
            {
                if (isWorking) d.System.Play();
                else d.System.Stop();
            }
        }

        /// <summary>One render frame: working systems emit (host-only frame step).</summary>
        public void RenderUpdate(float deltaTime) // host-only
        {
            foreach (ParticleSystemData d in m_particleSystems)
                d.System.HostEmit((int)(d.EmissionRate * deltaTime + 0.5f));
        }
    }

    /// <summary>Dust and exhaust behind driving vehicles, shown only near the camera.</summary>
    public partial class DustParticlesController
    {
        private static float s_dustParticlesMaxDistanceSquared = 300f * 300f;
        private static float s_exhaustParticlesMaxDistanceSquared = 200f * 200f;

        private readonly ParticleSystem m_clonableParticleSystem;
        private readonly ParticleSystem[] m_particleSystems;

        public DustParticlesController(ParticleSystem clonableParticleSystem, ParticleSystem[] particleSystems)
        {
            m_clonableParticleSystem = clonableParticleSystem;
            m_particleSystems = particleSystems;
        }

        public static bool IsDustVisibleAt(float distanceSquared) => distanceSquared <= s_dustParticlesMaxDistanceSquared;
        public static bool IsExhaustVisibleAt(float distanceSquared) => distanceSquared <= s_exhaustParticlesMaxDistanceSquared;

        /// <summary>A vehicle drove this frame at the given squared distance from the camera.</summary>
        public void EmitForVehicle(int vehicleIndex, float distanceSquaredToCamera, int count) // host-only
        {
            if (vehicleIndex < 0 || vehicleIndex >= m_particleSystems.Length) return;
            if (!IsDustVisibleAt(distanceSquaredToCamera)) return;
            m_particleSystems[vehicleIndex].HostEmit(count);
        }
    }
}
