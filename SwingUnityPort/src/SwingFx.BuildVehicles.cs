/*
 * Builds the particle effects used by vehicles: car and tyre smoke, radiator steam, fuel drips
 * with splashes, rotor wash, contrail ribbons, optional afterburner haze and glass shards.
 * BuildVehicles first creates the materials, then creates and configures each system through the
 * Make, MakeSub and Soft helpers, and stores them in the _v fields. Every module is set before the
 * final loops call Play. The haze system exists only when its shader passes the platform checks,
 * so later code must allow for it being null.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingFx : MonoBehaviour
    {
        // === vehicles =======================================================

        private void BuildVehicles()
        {
            // The fire and thin smoke materials are shared. Fire feeds the smoke column, and thin
            // is reused by tyre smoke, steam and rotor wash, so a change to either affects each
            // system that uses it.
            var fire = SoftMat("car smoke", Tex.Puff, 1f, 1f, 0f, 3.5f, 0.7f, 0.9f);
            fire.SetColor("_GlowColor", new Color(1.0f, 0.36f, 0.08f));
            var thin = SoftMat("tyre smoke", Tex.Puff, 1.4f, 1f, 0f, 0f, 0.85f, 0.75f);
            var goop = SoftMat("fuel", Tex.Drop, 9f, 1f, 1.1f, 0f, 0.3f, 1f);
            var strand = SoftMat("fuel strand", Tex.Strand, 9f, 1f, 0.9f, 0f, 0.3f, 1f);
            var mist = SoftMat("contrail", Tex.Strand, 0.5f, 1f, 0f, 0f, 0.9f, 0.4f);

            _vSmoke = Make("Car smoke column", Group.Vehicles, 800, null, -1);
            // Unity module accessors return struct handles that write through to the system, so
            // setting a property on the local copy is enough. A gravity modifier of -0.03 makes
            // the smoke rise at about 0.29 m/s² under the default -9.81 gravity.
            var m0 = _vSmoke.main; m0.gravityModifier = -0.03f;
            var lv = _vSmoke.limitVelocityOverLifetime;
            // A limit of 1000 with no dampening never clamps real speeds, so the module only
            // applies drag. Turning off size scaling keeps the drag the same as puffs grow.
            lv.enabled = true; lv.limit = 1000f; lv.dampen = 0f;
            lv.drag = 0.3f; lv.multiplyDragByParticleSize = false;
            var so = _vSmoke.sizeOverLifetime; so.enabled = true;
            so.size = Curve(0f, 0.4f, 0.25f, 1.0f, 1f, 2.6f);
            var co = _vSmoke.colorOverLifetime; co.enabled = true;
            co.color = Fade(Color.white, new Color(0.9f, 0.9f, 0.92f),
                0f, 0f, 0.06f, 0.95f, 0.6f, 0.6f, 1f, 0f);
            var ro = _vSmoke.rotationOverLifetime; ro.enabled = true;
            ro.z = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
            var n0 = _vSmoke.noise; n0.enabled = true; n0.strength = 0.8f;
            n0.frequency = 0.18f; n0.scrollSpeed = 0.12f;
            n0.octaveCount = 2;
            n0.quality = ParticleSystemNoiseQuality.Medium;
            var cd = _vSmoke.customData; cd.enabled = true;
            // Custom1 is set up as a one-component vector whose x value follows a curve over each
            // particle's lifetime, giving the material a per-particle value that changes with age.
            cd.SetMode(ParticleSystemCustomData.Custom1,
                ParticleSystemCustomDataMode.Vector);
            cd.SetVectorComponentCount(ParticleSystemCustomData.Custom1, 1);
            cd.SetVector(ParticleSystemCustomData.Custom1, 0,
                Curve(0f, 1f, 0.08f, 0.5f, 0.22f, 0.08f, 1f, 0f));
            Soft(_vSmoke, fire, ParticleSystemRenderMode.Billboard, 1.2f);

            _vTyre = Make("Tyre smoke", Group.Vehicles, 600, null, -1);
            var m1 = _vTyre.main; m1.gravityModifier = -0.015f;
            var l1 = _vTyre.limitVelocityOverLifetime;
            l1.enabled = true; l1.limit = 1000f; l1.dampen = 0f;
            // Drag of 1.4 against the column's 0.3 makes tyre smoke lose its launch speed about
            // four and a half times faster, so it pools near the ground.
            l1.drag = 1.4f; l1.multiplyDragByParticleSize = false;
            var s1 = _vTyre.sizeOverLifetime; s1.enabled = true;
            s1.size = Curve(0f, 0.35f, 1f, 2.4f);
            var c1 = _vTyre.colorOverLifetime; c1.enabled = true;
            c1.color = Fade(Color.white, Color.white,
                0f, 0f, 0.08f, 1f, 0.5f, 0.5f, 1f, 0f);
            var r1 = _vTyre.rotationOverLifetime; r1.enabled = true;
            r1.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
            var n1 = _vTyre.noise; n1.enabled = true; n1.strength = 0.35f;
            n1.frequency = 0.6f; n1.scrollSpeed = 0.3f;
            n1.quality = ParticleSystemNoiseQuality.Low;
            Soft(_vTyre, thin, ParticleSystemRenderMode.Billboard, 1f);

            _vSteam = Make("Radiator steam", Group.Vehicles, 300, null, -1);
            // A modifier of -0.05 gives steam the strongest upward pull of the three smoke-like
            // systems.
            var m2 = _vSteam.main; m2.gravityModifier = -0.05f;
            var l2 = _vSteam.limitVelocityOverLifetime;
            l2.enabled = true; l2.limit = 1000f; l2.dampen = 0f;
            l2.drag = 1f; l2.multiplyDragByParticleSize = false;
            var s2 = _vSteam.sizeOverLifetime; s2.enabled = true;
            s2.size = Curve(0f, 0.4f, 1f, 2.2f);
            var c2 = _vSteam.colorOverLifetime; c2.enabled = true;
            c2.color = Fade(Color.white, Color.white,
                0f, 0f, 0.1f, 1f, 1f, 0f);
            var r2 = _vSteam.rotationOverLifetime; r2.enabled = true;
            r2.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
            Soft(_vSteam, thin, ParticleSystemRenderMode.Billboard, 0.8f);

            // fuel: globules that fall under gravity and die when they reach
            // a surface, spawning a small splash.
            _vFuel = Make("Fuel drips", Group.Vehicles, 300, null, -1);
            var m3 = _vFuel.main; m3.gravityModifier = 1f;
            // World collisions use 3D physics. The mask is every layer except bits 30, 5 and 2, so
            // drops pass through those three layers.
            var cf = _vFuel.collision; cf.enabled = true;
            cf.type = ParticleSystemCollisionType.World;
            cf.mode = ParticleSystemCollisionMode.Collision3D;
            cf.quality = ParticleSystemCollisionQuality.Medium;
            cf.collidesWith =
                ~((1 << 30) | (1 << 5) | (1 << 2));
            cf.maxCollisionShapes = 64;
            // Bounce 0 and dampen 1 remove all velocity on contact, and lifetimeLoss 1 removes the
            // whole remaining lifetime, so a drop dies on its first hit. That hit is what fires
            // the collision sub-emitter.
            cf.bounce = 0f; cf.dampen = 1f; cf.lifetimeLoss = 1f;
            // Colliding at half the particle radius lets a drop visually touch the surface before
            // it dies.
            cf.radiusScale = 0.5f;
            var tr = _vFuel.trails; tr.enabled = true;
            tr.mode = ParticleSystemTrailMode.PerParticle;
            // A ratio of 0.6 gives trails to about 60% of the drops, and each trail point lasts
            // 0.1 to 0.16 seconds.
            tr.ratio = 0.6f; tr.lifetime = new ParticleSystem.MinMaxCurve(0.1f, 0.16f);
            tr.minVertexDistance = 0.006f;
            // Trails vanish with their drop, so no strand is left hanging after the drop dies on
            // impact.
            tr.dieWithParticles = true;
            tr.inheritParticleColor = true;
            tr.sizeAffectsWidth = true;
            tr.widthOverTrail = Curve(0f, 0.8f, 1f, 0.3f);
            tr.textureMode = ParticleSystemTrailTextureMode.Stretch;
            tr.generateLightingData = true;
            // Soft runs before the renderer is read back, so the stretch settings and trail
            // material below override whatever it set.
            Soft(_vFuel, goop, ParticleSystemRenderMode.Stretch, 0.02f);
            var rf = _vFuel.GetComponent<ParticleSystemRenderer>();
            // In stretch mode a drop's length grows with speed through velocityScale, on top of
            // the fixed lengthScale, so falling drops streak more as they speed up.
            rf.velocityScale = 0.03f; rf.lengthScale = 1.5f;
            rf.trailMaterial = strand;
            // The splash is a child of the fuel system and is tied to its collision event, so it
            // emits only where a drop dies.
            var kid = MakeSub("Fuel splash", Group.Vehicles, 300, _vFuel,
                ParticleSystemSubEmitterType.Collision, 2, 3);
            var ms = kid.main;
            ms.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.25f);
            ms.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1f);
            ms.startSize = new ParticleSystem.MinMaxCurve(0.003f, 0.007f);
            ms.startColor = new Color(0.62f, 0.5f, 0.22f, 0.8f);
            // Splash droplets fall 1.3 times faster than normal gravity, and their start sizes of
            // 3 to 7 mm keep them smaller than the parent drops.
            ms.gravityModifier = 1.3f;
            var hs = kid.shape; hs.enabled = true;
            hs.shapeType = ParticleSystemShapeType.Sphere; hs.radius = 0.005f;
            Soft(kid, goop, ParticleSystemRenderMode.Stretch, 0.015f);
            var rs = kid.GetComponent<ParticleSystemRenderer>();
            rs.velocityScale = 0.02f; rs.lengthScale = 1.2f;

            // rotor wash: no lift
            _vWash = Make("Rotor wash", Group.Vehicles, 600, null, -1);
            // Zero gravity keeps the wash level, so it moves only where its emitter pushes it and
            // slows under drag.
            var m5 = _vWash.main; m5.gravityModifier = 0f;
            var l5 = _vWash.limitVelocityOverLifetime; l5.enabled = true;
            l5.limit = 1000f; l5.dampen = 0f;
            l5.drag = 1.1f; l5.multiplyDragByParticleSize = false;
            var s5 = _vWash.sizeOverLifetime; s5.enabled = true;
            s5.size = Curve(0f, 0.4f, 1f, 2.2f);
            var c5 = _vWash.colorOverLifetime; c5.enabled = true;
            c5.color = Fade(Color.white, Color.white,
                0f, 0f, 0.1f, 1f, 0.6f, 0.5f, 1f, 0f);
            var r5 = _vWash.rotationOverLifetime; r5.enabled = true;
            r5.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
            Soft(_vWash, thin, ParticleSystemRenderMode.Billboard, 1f);

            // contrails: ribbon trails with no particle rendering of their own
            for (var i = 0; i < _vTrails.Length; i++)
            {
                // Each index in _vTrails gets its own system, named with that index. The array's
                // length, set elsewhere, decides how many are built.
                var cl = Make("Contrail " + i, Group.Vehicles, 600, null, -1);
                var m = cl.main; m.gravityModifier = 0f;
                var co2 = cl.colorOverLifetime; co2.enabled = true;
                co2.color = Fade(Color.white, Color.white,
                    0f, 0.55f, 0.3f, 0.35f, 1f, 0f);
                var s = cl.sizeOverLifetime; s.enabled = true;
                s.size = Curve(0f, 0.5f, 1f, 3.0f);
                var tr2 = cl.trails; tr2.enabled = true;
                // Ribbon mode joins particles into continuous strips, here split across two
                // ribbons, instead of giving each particle its own trail.
                tr2.mode = ParticleSystemTrailMode.Ribbon;
                tr2.ribbonCount = 2;
                tr2.splitSubEmitterRibbons = false;
                tr2.inheritParticleColor = true;
                tr2.sizeAffectsWidth = true;
                tr2.textureMode = ParticleSystemTrailTextureMode.Stretch;
                tr2.widthOverTrail = Curve(0f, 1.0f, 1f, 1f);
                tr2.generateLightingData = true;
                var rnd = cl.GetComponent<ParticleSystemRenderer>();
                // With render mode None the particles themselves are invisible, so only the trails
                // drawn with the mist material appear.
                rnd.renderMode = ParticleSystemRenderMode.None;
                rnd.trailMaterial = mist;
                _vTrails[i] = cl;
            }

            // afterburner haze, only where the shader is available and not on WebGL
            var hazeSh = Shader.Find("Swing/HeatHaze");
            // Shader.Find returns null for a missing shader, and isSupported is false where the
            // GPU can't run it. In either case, or on WebGL, the haze system is not created.
            if (hazeSh != null && hazeSh.isSupported &&
                Application.platform != RuntimePlatform.WebGLPlayer)
            {
                var hm = new Material(hazeSh)
                {
                    name = "Fx afterburner haze",
                    mainTexture = Tex.Turbulence,
                };
                // The haze shader gets its strength set before the material is assigned to the
                // renderer.
                hm.SetFloat("_Strength", 0.03f);
                _vHaze = Make("Afterburner haze", Group.Vehicles, 200, null, -1);
                var ch = _vHaze.colorOverLifetime; ch.enabled = true;
                ch.color = Fade(Color.white, Color.white,
                    0f, 0f, 0.15f, 1f, 1f, 0f);
                var sh = _vHaze.sizeOverLifetime; sh.enabled = true;
                sh.size = Curve(0f, 0.6f, 1f, 2f);
                var rh = _vHaze.GetComponent<ParticleSystemRenderer>();
                rh.renderMode = ParticleSystemRenderMode.Billboard;
                rh.sharedMaterial = hm;
                // maxParticleSize is a fraction of the viewport, so no haze billboard covers more
                // than 60% of the screen, however close the camera gets.
                rh.maxParticleSize = 0.6f;
            }

            // glass shards from breaking windows, tumbling and bouncing off the world
            _vShards = Make("Glass shards", Group.Vehicles, 700, null, -1);
            var m7 = _vShards.main;
            m7.gravityModifier = 1f;
            // Separate 3D size and rotation let each mesh shard have its own proportions and
            // orientation instead of a single uniform value.
            m7.startSize3D = true;
            m7.startRotation3D = true;
            var c7 = _vShards.collision;
            c7.enabled = true;
            c7.type = ParticleSystemCollisionType.World;
            c7.mode = ParticleSystemCollisionMode.Collision3D;
            c7.quality = ParticleSystemCollisionQuality.Medium;
            // Shards use the same layer mask as the fuel drops, so both ignore the same three
            // layers.
            c7.collidesWith =
                ~((1 << 30) | (1 << 5) | (1 << 2));
            c7.maxCollisionShapes = 128;
            // Unlike fuel, shards keep their lifetime on impact. They bounce with 32% of the
            // normal velocity and lose 35% of their speed each hit, so they settle after a few
            // bounces.
            c7.bounce = 0.32f;
            c7.dampen = 0.35f;
            c7.lifetimeLoss = 0f;
            c7.radiusScale = 0.35f;
            var r7 = _vShards.rotationOverLifetime;
            r7.enabled = true;
            r7.separateAxes = true;
            // Random spin rates of up to 14 rad/s on x and z, and 10 rad/s on y, give each shard
            // its own tumble.
            r7.x = new ParticleSystem.MinMaxCurve(-14f, 14f);
            r7.y = new ParticleSystem.MinMaxCurve(-10f, 10f);
            r7.z = new ParticleSystem.MinMaxCurve(-14f, 14f);
            var b7 = _vShards.rotationBySpeed;
            b7.enabled = true;
            b7.separateAxes = true;
            // Rotation by speed remaps each shard's speed over 0.2 to 3 onto its curves, so shards
            // slowing toward rest tumble less from this module.
            b7.range = new Vector2(0.2f, 3f);
            b7.x = Curve(0f, 0f, 1f, 1f);
            b7.y = Curve(0f, 0f, 1f, 1f);
            b7.z = Curve(0f, 0f, 1f, 1f);
            var z7 = _vShards.sizeOverLifetime;
            z7.enabled = true;
            z7.size = Curve(0f, 1.0f, 0.9f, 1.0f, 1f, 0f);
            var rs7 = _vShards.GetComponent<ParticleSystemRenderer>();
            rs7.renderMode = ParticleSystemRenderMode.Mesh;
            rs7.mesh = Tex.Shard;
            var shm = GoopMat(0.97f, 0f);
            shm.SetFloat("_Spec", 0.25f);
            shm.SetFloat("_Sheen", 2.2f);
            rs7.sharedMaterial = shm;
            rs7.alignment = ParticleSystemRenderSpace.World;
            // Instancing is switched off for the shard mesh renderer, and its vertex streams come
            // from GoopStreams to match the material made by GoopMat.
            rs7.enableGPUInstancing = false;
            rs7.receiveShadows = true;
            rs7.SetActiveVertexStreams(GoopStreams);
            // Settles runs only after the renderer, mesh and material are all assigned.
            Settles(_vShards, Tex.Shard, shm);

            // _vHaze may be null when the shader checks failed, so every system is null-checked
            // before Play.
            foreach (var c in new[] { _vSmoke, _vTyre, _vSteam, _vFuel, _vWash, _vHaze, _vShards })
            {
                if (c != null) c.Play();
            }

            // Contrails are started in their own loop because they live in the _vTrails array
            // rather than in separate fields.
            foreach (var cl in _vTrails)
            {
                if (cl != null) cl.Play();
            }
        }
    }
}
