// Stand-in for the Unity engine (not Unity): ParticleSystem with a small CPU simulation, advanced lazily by Time.time. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
        private Dictionary<string, ParticleModuleState> m_modules = new Dictionary<string, ParticleModuleState>();
        private readonly List<Particle> m_particles = new List<Particle>();
        private System.Random m_random = new System.Random();
        private bool m_playing;
        private bool m_paused;
        private bool m_emitting;
        private bool m_awakePending = true;
        private float m_time;
        private float m_lastClock = -1f;
        private float m_emitCarry;
        private readonly List<int> m_burstsFired = new List<int>();

        public ParticleSystem()
        {
        }

        internal ParticleModuleState Module(string name)
        {
            if (!m_modules.TryGetValue(name, out ParticleModuleState s))
            {
                s = new ParticleModuleState();
                m_modules[name] = s;
            }
            return s;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public RotationBySpeedModule rotationBySpeed => new RotationBySpeedModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public TrailModule trails => new TrailModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public CustomDataModule customData => new CustomDataModule(this);

        internal override void OnStandInAdded()
        {
            // Instantiate copies components member by member: give a copy its own module settings and a fresh run.
            var modules = new Dictionary<string, ParticleModuleState>();
            foreach (KeyValuePair<string, ParticleModuleState> kv in m_modules)
            {
                modules[kv.Key] = kv.Value.Copy();
            }
            m_modules = modules;
            m_random = new System.Random();
            m_particles.Clear();
            m_playing = false;
            m_paused = false;
            m_emitting = false;
            m_awakePending = true;
            m_lastClock = Time.time;
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null)
            {
                gameObject.AddComponent<ParticleSystemRenderer>();
            }
        }

        public bool isPlaying
        {
            get { Advance(); return m_playing && !m_paused; }
        }

        public int particleCount
        {
            get { Advance(); return m_particles.Count; }
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            Advance();
            m_awakePending = false;
            if (!m_paused && !m_emitting)
            {
                m_time = 0f;
                m_burstsFired.Clear();
                m_emitCarry = 0f;
            }
            m_playing = true;
            m_paused = false;
            m_emitting = true;
            if (withChildren)
            {
                foreach (ParticleSystem child in Children())
                {
                    child.Play(false);
                }
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            Advance();
            m_awakePending = false;
            m_emitting = false;
            m_paused = false;
            m_playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                m_particles.Clear();
            }
            if (withChildren)
            {
                foreach (ParticleSystem child in Children())
                {
                    child.Stop(false, stopBehavior);
                }
            }
        }

        public void Pause()
        {
            Advance();
            m_awakePending = false;
            m_paused = true;
            foreach (ParticleSystem child in Children())
            {
                child.Advance();
                child.m_awakePending = false;
                child.m_paused = true;
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            Advance();
            m_particles.Clear();
            if (withChildren)
            {
                foreach (ParticleSystem child in Children())
                {
                    child.Clear(false);
                }
            }
        }

        public void Emit(int count)
        {
            Advance();
            EmitNow(count, default);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            Advance();
            EmitNow(count, emitParams);
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length);

        public int GetParticles(Particle[] particles, int size)
        {
            Advance();
            int n = System.Math.Min(System.Math.Min(size, particles.Length), m_particles.Count);
            m_particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            Advance();
            m_particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++)
            {
                if (particles[i].remainingLifetime > 0f)
                {
                    m_particles.Add(particles[i]);
                }
            }
        }

        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);

        private IEnumerable<ParticleSystem> Children()
        {
            foreach (ParticleSystem ps in gameObject.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps != this)
                {
                    yield return ps;
                }
            }
        }

        // Turns a module vector given in Local or World space into the system's simulation space.
        private Vector3 SpaceToSimulation(Vector3 v, ParticleSystemSimulationSpace from, ParticleSystemSimulationSpace simulation)
        {
            bool simLocal = simulation == ParticleSystemSimulationSpace.Local;
            bool fromLocal = from == ParticleSystemSimulationSpace.Local;
            if (fromLocal == simLocal)
            {
                return v;
            }
            return fromLocal ? transform.rotation * v : Quaternion.Inverse(transform.rotation) * v;
        }

        private float Random01() => (float)m_random.NextDouble();

        private Vector3 OnUnitSphere()
        {
            float z = Random01() * 2f - 1f;
            float a = Random01() * Mathf.PI * 2f;
            float r = Mathf.Sqrt(1f - z * z);
            return new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z);
        }

        // Brings the simulation up to the current Time.time.
        private void Advance()
        {
            float now = Time.time;
            if (m_lastClock < 0f)
            {
                m_lastClock = now;
            }
            float dt = now - m_lastClock;
            m_lastClock = now;
            if (m_awakePending && gameObject.activeInHierarchy)
            {
                m_awakePending = false;
                if (main.playOnAwake)
                {
                    m_playing = true;
                    m_emitting = true;
                }
            }
            // Idle gaps longer than 30 s are dropped; the rest is stepped in slices of at most 0.1 s.
            dt = Mathf.Min(dt, 30f);
            bool live = m_playing || m_particles.Count > 0;
            if (!live || m_paused || !gameObject.activeInHierarchy)
            {
                return;
            }
            while (dt > 0f)
            {
                float slice = Mathf.Min(dt, 0.1f);
                Step(slice);
                dt -= slice;
            }
        }

        private void Step(float dt)
        {
            MainModule m = main;
            float duration = Mathf.Max(0.0001f, m.duration);

            Vector3 gravity = Physics.gravity * m.gravityModifier.Evaluate(m_time / duration, Random01());
            VelocityOverLifetimeModule vol = velocityOverLifetime;
            Vector3 drift = Vector3.zero;
            if (vol.enabled)
            {
                // Each velocity-over-lifetime axis is sampled once per step at a fixed 0.5 and
                // used for every particle. Unity instead samples these curves at each particle's
                // own age fraction.
                drift = new Vector3(vol.x.Evaluate(0.5f, Random01()), vol.y.Evaluate(0.5f, Random01()), vol.z.Evaluate(0.5f, Random01()));
                drift = SpaceToSimulation(drift, vol.space, m.simulationSpace);
            }
            ForceOverLifetimeModule fol = forceOverLifetime;
            if (fol.enabled)
            {
                // The force curves are also sampled at 0.5 and shared by all particles, unlike
                // Unity, which evaluates them at each particle's age fraction.
                Vector3 force = new Vector3(fol.x.Evaluate(0.5f, Random01()), fol.y.Evaluate(0.5f, Random01()), fol.z.Evaluate(0.5f, Random01()));
                gravity += SpaceToSimulation(force, fol.space, m.simulationSpace);
            }
            bool limit = limitVelocityOverLifetime.enabled;
            // Only the drag value is read. Unlike Unity, this stub never clamps particle speed to
            // the module's speed limit.
            float drag = limit ? limitVelocityOverLifetime.drag.Evaluate(0f, Random01()) : 0f;
            CollisionModule collide = collision;
            // Planes-type collision is not simulated in this stub, whereas Unity collides
            // particles with the listed planes.
            bool collideWorld = collide.enabled && collide.type == ParticleSystemCollisionType.World;
            // Custom simulation space is treated as World here. Unity instead simulates relative
            // to the custom simulation transform.
            bool world = m.simulationSpace != ParticleSystemSimulationSpace.Local;
            m_collisionEvents.Clear();
            for (int i = m_particles.Count - 1; i >= 0; i--)
            {
                Particle p = m_particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f)
                {
                    m_particles.RemoveAt(i);
                    continue;
                }
                p.velocity += gravity * dt;
                if (drag > 0f)
                {
                    p.velocity *= Mathf.Max(0f, 1f - drag * dt);
                }
                Vector3 from = p.position;
                p.position += (p.velocity + drift) * dt;
                // Rotation changes only by the angular velocity set at emission. Step reads no
                // rotation-over-lifetime, rotation-by-speed or noise settings, which Unity does
                // apply to live particles.
                p.rotation3D += new Vector3(0f, 0f, p.m_angularVelocity * dt);
                if (collideWorld && !CollideParticle(ref p, from, collide, world))
                {
                    m_particles.RemoveAt(i);
                    continue;
                }
                m_particles[i] = p;
            }
            if (m_collisionEvents.Count > 0)
            {
                SendCollisionMessages();
            }

            if (m_emitting)
            {
                EmissionModule e = emission;
                float t0 = m_time;
                float t1 = m_time + dt;
                if (e.enabled)
                {
                    m_emitCarry += e.rateOverTime.Evaluate(Mathf.Clamp01(t0 / duration), Random01()) * dt;
                    int n = (int)m_emitCarry;
                    m_emitCarry -= n;
                    EmitNow(n, default);
                    FireBursts(e, t0, Mathf.Min(t1, duration));
                }
                m_time = t1;
                if (m_time >= duration)
                {
                    if (m.loop)
                    {
                        while (m_time >= duration)
                        {
                            m_time -= duration;
                        }
                        m_burstsFired.Clear();
                        if (e.enabled)
                        {
                            FireBursts(e, 0f, m_time);
                        }
                    }
                    else
                    {
                        m_time = duration;
                        m_emitting = false;
                    }
                }
            }

            if (!m_emitting && m_particles.Count == 0)
            {
                m_playing = false;
            }
        }

        private void FireBursts(EmissionModule e, float from, float to)
        {
            Burst[] bursts = e.Bursts;
            for (int b = 0; b < bursts.Length; b++)
            {
                Burst burst = bursts[b];
                int cycles = burst.m_cycleCount <= 0 ? int.MaxValue : burst.m_cycleCount;
                float interval = Mathf.Max(0.0001f, burst.m_repeatInterval);
                for (int c = 0; c < cycles; c++)
                {
                    float at = burst.m_time + c * interval;
                    if (at >= to)
                    {
                        break;
                    }
                    int key = b * 100000 + c;
                    if (at >= from && !m_burstsFired.Contains(key))
                    {
                        m_burstsFired.Add(key);
                        EmitNow(Mathf.RoundToInt(burst.m_count.Evaluate(0f, Random01())), default);
                    }
                }
            }
        }

        private void EmitNow(int count, EmitParams ep)
        {
            MainModule m = main;
            float duration = Mathf.Max(0.0001f, m.duration);
            float u = Mathf.Clamp01(m_time / duration);
            bool world = m.simulationSpace != ParticleSystemSimulationSpace.Local;
            for (int i = 0; i < count && m_particles.Count < m.maxParticles; i++)
            {
                var p = new Particle();
                p.randomSeed = ep.hasSeed ? ep.m_seed : (uint)m_random.Next();
                p.startLifetime = ep.hasLifetime ? ep.m_lifetime : m.startLifetime.Evaluate(u, Random01());
                p.remainingLifetime = p.startLifetime;
                p.startSize3D = ep.hasSize ? ep.m_size : Vector3.one * m.startSize.Evaluate(u, Random01());
                p.startColor = ep.hasColor ? ep.m_color : (Color32)m.startColor.Evaluate(u, Random01());
                p.rotation3D = ep.hasRotation ? ep.m_rotation : new Vector3(0f, 0f, m.startRotation.Evaluate(u, Random01()) * Mathf.Rad2Deg);
                p.m_angularVelocity = ep.hasAngularVelocity ? ep.m_angularVelocity : 0f;

                Vector3 offset;
                Vector3 dir = ShapeDirection(out offset);
                Vector3 velocity = dir * m.startSpeed.Evaluate(u, Random01());
                Vector3 position = ep.keepShapeOff ? Vector3.zero : offset;
                if (world)
                {
                    velocity = transform.rotation * velocity;
                    position = transform.TransformPoint(position);
                }
                p.position = ep.hasPosition ? (ep.keepShapeOff ? ep.m_position : ep.m_position + position - (world ? transform.position : Vector3.zero)) : position;
                p.velocity = ep.hasVelocity ? ep.m_velocity : velocity;
                if (p.remainingLifetime > 0f)
                {
                    m_particles.Add(p);
                }
            }
        }

        // Start direction and start offset in the system's local frame, picked from the shape module.
        private Vector3 ShapeDirection(out Vector3 offset)
        {
            ShapeModule s = shape;
            offset = Vector3.zero;
            if (!s.enabled)
            {
                return Vector3.forward;
            }
            Quaternion turn = Quaternion.Euler(s.rotation);
            Vector3 dir;
            switch (s.shapeType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                    dir = OnUnitSphere();
                    if (s.shapeType == ParticleSystemShapeType.Hemisphere)
                    {
                        dir.z = Mathf.Abs(dir.z);
                    }
                    offset = dir * s.radius * Random01();
                    break;
                // The cone leaves the start offset at the shape position for every particle.
                // Unity's default cone spreads start positions across its base radius.
                case ParticleSystemShapeType.Cone:
                    float spread = Mathf.Tan(s.angle * Mathf.Deg2Rad) * Random01();
                    float around = Random01() * Mathf.PI * 2f;
                    dir = new Vector3(Mathf.Cos(around) * spread, Mathf.Sin(around) * spread, 1f).normalized;
                    break;
                case ParticleSystemShapeType.Box:
                    Vector3 sc = s.scale;
                    offset = new Vector3((Random01() - 0.5f) * sc.x, (Random01() - 0.5f) * sc.y, (Random01() - 0.5f) * sc.z);
                    dir = Vector3.forward;
                    break;
                // Mesh, Circle and Edge shapes fall through to a forward direction with no offset.
                // Unity emits these from the mesh surface, the circle or the edge.
                default:
                    dir = Vector3.forward;
                    break;
            }
            offset = s.position + turn * offset;
            return turn * dir;
        }
    }
}
