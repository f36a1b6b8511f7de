// Stand-in for the Unity engine (not Unity): ParticleSystem module structs; each copy writes through to its system.
namespace UnityEngine
{
    public partial class ParticleSystem
    {
        /// <summary>
        /// Every module struct holds only the ParticleModuleState that ps.Module returns for its
        /// key. Each getter passes its fallback value to Get, and each setter stores through Set,
        /// so copies of one module share their values. Named keys such as Bursts, planeN and
        /// systems keep extra values in the same state.
        /// </summary>
        public struct MainModule
        {
            internal ParticleModuleState s;
            internal MainModule(ParticleSystem ps) => s = ps.Module("main");

            public float duration { get => s.Get(5f); set => s.Set(value); }
            public bool loop { get => s.Get(true); set => s.Set(value); }
            public bool playOnAwake { get => s.Get(true); set => s.Set(value); }
            public MinMaxCurve startLifetime { get => s.Get<MinMaxCurve>(5f); set => s.Set(value); }
            public MinMaxCurve startSpeed { get => s.Get<MinMaxCurve>(5f); set => s.Set(value); }
            public MinMaxCurve startSize { get => s.Get<MinMaxCurve>(1f); set => s.Set(value); }
            public MinMaxCurve startRotation { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public MinMaxGradient startColor { get => s.Get<MinMaxGradient>(Color.white); set => s.Set(value); }
            public MinMaxCurve gravityModifier { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.Get(ParticleSystemSimulationSpace.Local); set => s.Set(value); }
            public Transform customSimulationSpace { get => s.Get<Transform>(null); set => s.Set(value); }
            public int maxParticles { get => s.Get(1000); set => s.Set(value); }
            public bool startSize3D { get => s.Get(false); set => s.Set(value); }
            public bool startRotation3D { get => s.Get(false); set => s.Set(value); }
            public bool prewarm { get => s.Get(false); set => s.Set(value); }
            public bool useUnscaledTime { get => s.Get(false); set => s.Set(value); }
            public ParticleSystemCullingMode cullingMode { get => s.Get(ParticleSystemCullingMode.Automatic); set => s.Set(value); }
            public ParticleSystemScalingMode scalingMode { get => s.Get(ParticleSystemScalingMode.Local); set => s.Set(value); }
        }

        public struct EmissionModule
        {
            internal ParticleModuleState s;
            internal EmissionModule(ParticleSystem ps) => s = ps.Module("emission");

            public bool enabled { get => s.Get(true); set => s.Set(value); }
            public MinMaxCurve rateOverTime { get => s.Get<MinMaxCurve>(10f); set => s.Set(value); }
            internal Burst[] Bursts => s.Get(System.Array.Empty<Burst>());

            public void SetBursts(Burst[] bursts) => s.Set((Burst[])bursts.Clone(), nameof(Bursts));
        }

        public struct ShapeModule
        {
            internal ParticleModuleState s;
            internal ShapeModule(ParticleSystem ps) => s = ps.Module("shape");

            public bool enabled { get => s.Get(true); set => s.Set(value); }
            public ParticleSystemShapeType shapeType { get => s.Get(ParticleSystemShapeType.Cone); set => s.Set(value); }
            public float angle { get => s.Get(25f); set => s.Set(value); }
            public float radius { get => s.Get(1f); set => s.Set(value); }
            public Vector3 scale { get => s.Get(Vector3.one); set => s.Set(value); }
            public Vector3 position { get => s.Get(Vector3.zero); set => s.Set(value); }
            public Vector3 rotation { get => s.Get(Vector3.zero); set => s.Set(value); }
        }

        public struct VelocityOverLifetimeModule
        {
            internal ParticleModuleState s;
            internal VelocityOverLifetimeModule(ParticleSystem ps) => s = ps.Module("velocityOverLifetime");

            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve x { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public MinMaxCurve y { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public MinMaxCurve z { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public ParticleSystemSimulationSpace space { get => s.Get(ParticleSystemSimulationSpace.Local); set => s.Set(value); }
            public MinMaxCurve orbitalX { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public MinMaxCurve orbitalY { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public MinMaxCurve orbitalZ { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public MinMaxCurve radial { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            internal ParticleModuleState s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) => s = ps.Module("limitVelocityOverLifetime");

            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve drag { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public MinMaxCurve limit { get => s.Get<MinMaxCurve>(1f); set => s.Set(value); }
            public float dampen { get => s.Get(0f); set => s.Set(value); }
            public bool multiplyDragByParticleSize { get => s.Get(true); set => s.Set(value); }
        }

        public struct ForceOverLifetimeModule
        {
            internal ParticleModuleState s;
            internal ForceOverLifetimeModule(ParticleSystem ps) => s = ps.Module("forceOverLifetime");

            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve x { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public MinMaxCurve y { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public MinMaxCurve z { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public ParticleSystemSimulationSpace space { get => s.Get(ParticleSystemSimulationSpace.Local); set => s.Set(value); }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleModuleState s;
            internal ColorOverLifetimeModule(ParticleSystem ps) => s = ps.Module("colorOverLifetime");

            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxGradient color { get => s.Get<MinMaxGradient>(Color.white); set => s.Set(value); }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleModuleState s;
            internal SizeOverLifetimeModule(ParticleSystem ps) => s = ps.Module("sizeOverLifetime");

            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve size { get => s.Get<MinMaxCurve>(1f); set => s.Set(value); }
        }

        public struct RotationOverLifetimeModule
        {
            internal ParticleModuleState s;
            internal RotationOverLifetimeModule(ParticleSystem ps) => s = ps.Module("rotationOverLifetime");

            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve x { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public MinMaxCurve y { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public MinMaxCurve z { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public bool separateAxes { get => s.Get(false); set => s.Set(value); }
        }

        public struct RotationBySpeedModule
        {
            internal ParticleModuleState s;
            internal RotationBySpeedModule(ParticleSystem ps) => s = ps.Module("rotationBySpeed");

            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve x { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public MinMaxCurve y { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public MinMaxCurve z { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public bool separateAxes { get => s.Get(false); set => s.Set(value); }
            public Vector2 range { get => s.Get(new Vector2(0f, 1f)); set => s.Set(value); }
        }

        public struct NoiseModule
        {
            internal ParticleModuleState s;
            internal NoiseModule(ParticleSystem ps) => s = ps.Module("noise");

            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve strength { get => s.Get<MinMaxCurve>(1f); set => s.Set(value); }
            public float frequency { get => s.Get(0.5f); set => s.Set(value); }
            public MinMaxCurve scrollSpeed { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public int octaveCount { get => s.Get(1); set => s.Set(value); }
            public ParticleSystemNoiseQuality quality { get => s.Get(ParticleSystemNoiseQuality.High); set => s.Set(value); }
        }

        public struct CollisionModule
        {
            internal ParticleModuleState s;
            internal CollisionModule(ParticleSystem ps) => s = ps.Module("collision");

            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public ParticleSystemCollisionType type { get => s.Get(ParticleSystemCollisionType.Planes); set => s.Set(value); }
            public ParticleSystemCollisionMode mode { get => s.Get(ParticleSystemCollisionMode.Collision3D); set => s.Set(value); }
            public ParticleSystemCollisionQuality quality { get => s.Get(ParticleSystemCollisionQuality.High); set => s.Set(value); }
            public MinMaxCurve bounce { get => s.Get<MinMaxCurve>(1f); set => s.Set(value); }
            public MinMaxCurve dampen { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public MinMaxCurve lifetimeLoss { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public float radiusScale { get => s.Get(1f); set => s.Set(value); }
            public LayerMask collidesWith { get => s.Get<LayerMask>(-1); set => s.Set(value); }
            public int maxCollisionShapes { get => s.Get(256); set => s.Set(value); }
            
            public void SetPlane(int index, Transform transform) => s.Set(transform, "plane" + index);
        }

        public struct TrailModule
        {
            internal ParticleModuleState s;
            internal TrailModule(ParticleSystem ps) => s = ps.Module("trails");

            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public ParticleSystemTrailMode mode { get => s.Get(ParticleSystemTrailMode.PerParticle); set => s.Set(value); }
            public MinMaxCurve lifetime { get => s.Get<MinMaxCurve>(1f); set => s.Set(value); }
            public float ratio { get => s.Get(1f); set => s.Set(value); }
            public bool inheritParticleColor { get => s.Get(true); set => s.Set(value); }
            public bool sizeAffectsWidth { get => s.Get(true); set => s.Set(value); }
            public MinMaxCurve widthOverTrail { get => s.Get<MinMaxCurve>(1f); set => s.Set(value); }
            public ParticleSystemTrailTextureMode textureMode { get => s.Get(ParticleSystemTrailTextureMode.Stretch); set => s.Set(value); }
            public float minVertexDistance { get => s.Get(0.2f); set => s.Set(value); }
            public bool dieWithParticles { get => s.Get(true); set => s.Set(value); }
            public bool generateLightingData { get => s.Get(false); set => s.Set(value); }
            public int ribbonCount { get => s.Get(1); set => s.Set(value); }
            public bool splitSubEmitterRibbons { get => s.Get(false); set => s.Set(value); }
        }

        public struct TextureSheetAnimationModule
        {
            internal ParticleModuleState s;
            internal TextureSheetAnimationModule(ParticleSystem ps) => s = ps.Module("textureSheetAnimation");

            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public ParticleSystemAnimationMode mode { get => s.Get(ParticleSystemAnimationMode.Grid); set => s.Set(value); }
            public int numTilesX { get => s.Get(1); set => s.Set(value); }
            public int numTilesY { get => s.Get(1); set => s.Set(value); }
            public ParticleSystemAnimationType animation { get => s.Get(ParticleSystemAnimationType.WholeSheet); set => s.Set(value); }
            public MinMaxCurve frameOverTime { get => s.Get<MinMaxCurve>(0f); set => s.Set(value); }
            public int cycleCount { get => s.Get(1); set => s.Set(value); }
        }

        public struct SubEmittersModule
        {
            internal ParticleModuleState s;
            internal SubEmittersModule(ParticleSystem ps) => s = ps.Module("subEmitters");

            public bool enabled { get => s.Get(false); set => s.Set(value); }
            
            /// <summary>
            /// Only the sub-emitter system is kept; type and properties are ignored in this stub,
            /// while Unity records both with each sub-emitter and returns them through
            /// GetSubEmitterType and GetSubEmitterProperties.
            /// </summary>
            public void AddSubEmitter(ParticleSystem subEmitter, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties)
            {
                var list = s.Get<System.Collections.Generic.List<ParticleSystem>>(null, "systems");
                if (list == null)
                {
                    list = new System.Collections.Generic.List<ParticleSystem>();
                    s.Set(list, "systems");
                }
                list.Add(subEmitter);
            }
        }

        public struct CustomDataModule
        {
            internal ParticleModuleState s;
            internal CustomDataModule(ParticleSystem ps) => s = ps.Module("customData");

            public bool enabled { get => s.Get(false); set => s.Set(value); }
            
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => s.Set(mode, "mode" + stream);
            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) => s.Set(count, "count" + stream);
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) => s.Set(curve, "vector" + stream + component);
        }
    }
}
