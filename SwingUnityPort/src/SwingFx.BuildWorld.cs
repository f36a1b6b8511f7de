/*
 * Sets up the world particle systems and, each frame, emits particles for vehicles and scenery.
 * BuildWorld configures each system's modules and materials, starts them, and subscribes OnMega to
 * SwingApexGiant.MegaFx. Update caches the main camera position in _eye, which WorldFrame reads
 * for litter. LateUpdate totals live particles and, while _on is set, runs gore, spatter, kept,
 * vehicle and world work in that order, then records its own time in OwnMs. Spatter, kept and the
 * vehicle/world pair are each wrapped in their own try block, so a throw in one does not skip the
 * next. The emission loops here copy FireEp into a local EmitParams, overwrite the per-particle
 * fields and emit one particle per call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
	public sealed partial class SwingFx : MonoBehaviour
	{
		/// <summary>
		/// Layer mask shared by the grit, feather and litter collision modules and the litter
		/// ground raycast, so particles and spawn probes test against the same layers.
		/// </summary>
		const int FxSolidLayers = -1073741861;

		/// <summary>
		/// Must run before WorldFrame emits anything, since that method returns early while _wDust
		/// is null.
		/// </summary>
		void BuildWorld()
		{
			Material dustMat = SoftMat("dust", Tex.Puff, 1.2f, 1f, 0f, 0f, 0.7f, 0.9f);
			Material dropMat = SoftMat("world drop", Tex.Drop, 8f, 1f, 0.8f, 0f, 0.4f, 1f);
			Material gritMat = SoftMat("grit", Tex.Drop, 8f, 1f, 0f, 0f, 0.2f, 1f);
			Material foamMat = SoftMat("foam", Tex.Puff, 1.5f, 1f, 0f, 0f, 0.9f, 0.6f);
			Material bubbleMat = SoftMat("bubble", Tex.Drop, 10f, 1f, 1.6f, 0f, 0.3f, 1f);

			// dust
			_wDust = Make("World dust", Group.World, 2600, null, -1);
			ParticleSystem.MainModule dustMain = _wDust.main;
			dustMain.gravityModifier = 0.05f;
			// With limit 1000 and dampen 0 the speed cap has no practical effect, and only the
			// drag term slows the dust. Drag is not scaled by particle size.
			ParticleSystem.LimitVelocityOverLifetimeModule dustDrag = _wDust.limitVelocityOverLifetime;
			dustDrag.enabled = true;
			dustDrag.limit = 1000f;
			dustDrag.dampen = 0f;
			dustDrag.drag = 2f;
			dustDrag.multiplyDragByParticleSize = false;
			ParticleSystem.SizeOverLifetimeModule dustSize = _wDust.sizeOverLifetime;
			dustSize.enabled = true;
			dustSize.size = Curve(new float[] { 0f, 0.4f, 0.3f, 1f, 1f, 2.2f });
			ParticleSystem.ColorOverLifetimeModule dustColor = _wDust.colorOverLifetime;
			dustColor.enabled = true;
			dustColor.color = Fade(Color.white, Color.white, new float[] { 0f, 0f, 0.06f, 1f, 0.5f, 0.55f, 1f, 0f });
			ParticleSystem.RotationOverLifetimeModule dustSpin = _wDust.rotationOverLifetime;
			dustSpin.enabled = true;
			dustSpin.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
			ParticleSystem.NoiseModule dustNoise = _wDust.noise;
			dustNoise.enabled = true;
			dustNoise.strength = 0.35f;
			dustNoise.frequency = 0.4f;
			dustNoise.scrollSpeed = 0.2f;
			dustNoise.quality = ParticleSystemNoiseQuality.Low;
			Soft(_wDust, dustMat, ParticleSystemRenderMode.Billboard, 1f);
			_dustLook = SwingFire.DrawAsLook(_wDust, false);

			// grit
			_wGrit = Make("World grit", Group.World, 700, null, -1);
			ParticleSystem.MainModule gritMain = _wGrit.main;
			gritMain.gravityModifier = 1f;
			// Each grit hit keeps a quarter of its speed as bounce, halves the speed through
			// dampen, and costs half the remaining lifetime, so grit dies soon after landing.
			ParticleSystem.CollisionModule gritHit = _wGrit.collision;
			gritHit.enabled = true;
			gritHit.type = ParticleSystemCollisionType.World;
			gritHit.mode = ParticleSystemCollisionMode.Collision3D;
			gritHit.quality = ParticleSystemCollisionQuality.Low;
			gritHit.collidesWith = FxSolidLayers;
			gritHit.bounce = 0.25f;
			gritHit.dampen = 0.5f;
			gritHit.lifetimeLoss = 0.5f;
			gritHit.radiusScale = 0.5f;
			ParticleSystem.ColorOverLifetimeModule gritColor = _wGrit.colorOverLifetime;
			gritColor.enabled = true;
			gritColor.color = Fade(Color.white, Color.white, new float[] { 0f, 1f, 0.85f, 1f, 1f, 0f });
			Soft(_wGrit, gritMat, ParticleSystemRenderMode.Billboard, 0.03f);

			// spray
			_wSpray = Make("World spray", Group.World, 1400, null, -1);
			ParticleSystem.MainModule sprayMain = _wSpray.main;
			sprayMain.gravityModifier = 1f;
			ParticleSystem.ColorOverLifetimeModule sprayColor = _wSpray.colorOverLifetime;
			sprayColor.enabled = true;
			sprayColor.color = Fade(Color.white, Color.white, new float[] { 0f, 1f, 0.8f, 1f, 1f, 0f });
			// Stretch mode makes each drop's length grow with its speed through velocityScale, so
			// fast spray reads as streaks and slow drops stay round.
			Soft(_wSpray, dropMat, ParticleSystemRenderMode.Stretch, 0.03f);
			ParticleSystemRenderer sprayRenderer = _wSpray.GetComponent<ParticleSystemRenderer>();
			sprayRenderer.velocityScale = 0.02f;
			sprayRenderer.lengthScale = 1.1f;

			// foam
			_wFoam = Make("World foam", Group.World, 600, null, -1);
			ParticleSystem.MainModule foamMain = _wFoam.main;
			// A slightly negative gravity modifier makes foam rise very slowly instead of falling.
			foamMain.gravityModifier = -0.01f;
			ParticleSystem.LimitVelocityOverLifetimeModule foamDrag = _wFoam.limitVelocityOverLifetime;
			foamDrag.enabled = true;
			foamDrag.limit = 1000f;
			foamDrag.dampen = 0f;
			foamDrag.drag = 1.4f;
			foamDrag.multiplyDragByParticleSize = false;
			ParticleSystem.SizeOverLifetimeModule foamSize = _wFoam.sizeOverLifetime;
			foamSize.enabled = true;
			foamSize.size = Curve(new float[] { 0f, 0.5f, 1f, 2f });
			ParticleSystem.ColorOverLifetimeModule foamColor = _wFoam.colorOverLifetime;
			foamColor.enabled = true;
			foamColor.color = Fade(Color.white, Color.white, new float[] { 0f, 0f, 0.08f, 1f, 0.5f, 0.6f, 1f, 0f });
			ParticleSystem.RotationOverLifetimeModule foamSpin = _wFoam.rotationOverLifetime;
			foamSpin.enabled = true;
			foamSpin.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
			Soft(_wFoam, foamMat, ParticleSystemRenderMode.Billboard, 1f);

			// feathers
			_wFeather = Make("Feathers", Group.World, 300, null, -1);
			ParticleSystem.MainModule featherMain = _wFeather.main;
			featherMain.gravityModifier = 0.12f;
			// Per-axis size and rotation must be switched on in the main module for 3D size and
			// rotation values to be used.
			featherMain.startSize3D = true;
			featherMain.startRotation3D = true;
			ParticleSystem.LimitVelocityOverLifetimeModule featherDrag = _wFeather.limitVelocityOverLifetime;
			featherDrag.enabled = true;
			featherDrag.limit = 1000f;
			featherDrag.dampen = 0f;
			featherDrag.drag = 2.2f;
			featherDrag.multiplyDragByParticleSize = false;
			ParticleSystem.NoiseModule featherNoise = _wFeather.noise;
			featherNoise.enabled = true;
			featherNoise.strength = 0.8f;
			featherNoise.frequency = 0.9f;
			featherNoise.scrollSpeed = 0.5f;
			featherNoise.quality = ParticleSystemNoiseQuality.Low;
			ParticleSystem.RotationOverLifetimeModule featherSpin = _wFeather.rotationOverLifetime;
			featherSpin.enabled = true;
			featherSpin.separateAxes = true;
			featherSpin.x = new ParticleSystem.MinMaxCurve(-2.5f, 2.5f);
			featherSpin.y = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
			featherSpin.z = new ParticleSystem.MinMaxCurve(-2.5f, 2.5f);
			// Rotation by speed uses a linear 0-to-1 curve across speeds from 0.05 to 0.8, so fast
			// feathers spin hard and nearly still ones barely turn.
			ParticleSystem.RotationBySpeedModule featherTumble = _wFeather.rotationBySpeed;
			featherTumble.enabled = true;
			featherTumble.separateAxes = true;
			featherTumble.range = new Vector2(0.05f, 0.8f);
			featherTumble.x = Curve(new float[] { 0f, 0f, 1f, 1f });
			featherTumble.y = Curve(new float[] { 0f, 0f, 1f, 1f });
			featherTumble.z = Curve(new float[] { 0f, 0f, 1f, 1f });
			ParticleSystem.CollisionModule featherHit = _wFeather.collision;
			featherHit.enabled = true;
			featherHit.type = ParticleSystemCollisionType.World;
			featherHit.mode = ParticleSystemCollisionMode.Collision3D;
			featherHit.quality = ParticleSystemCollisionQuality.Low;
			featherHit.collidesWith = FxSolidLayers;
			// No bounce, full dampen and no lifetime loss mean a feather stops where it lands and
			// lies there for the rest of its lifetime.
			featherHit.bounce = 0f;
			featherHit.dampen = 1f;
			featherHit.lifetimeLoss = 0f;
			featherHit.radiusScale = 0.3f;
			ParticleSystem.SizeOverLifetimeModule featherSize = _wFeather.sizeOverLifetime;
			featherSize.enabled = true;
			featherSize.size = Curve(new float[] { 0f, 1f, 0.9f, 1f, 1f, 0f });
			ParticleSystemRenderer featherRenderer = _wFeather.GetComponent<ParticleSystemRenderer>();
			featherRenderer.renderMode = ParticleSystemRenderMode.Mesh;
			featherRenderer.mesh = Tex.Feather;
			Material featherMat = GoopMat(0.35f, 0f);
			featherMat.SetFloat("_Spec", 0.03f);
			featherMat.SetFloat("_Sheen", 0.25f);
			featherRenderer.sharedMaterial = featherMat;
			featherRenderer.alignment = ParticleSystemRenderSpace.World;
			// Instancing is turned off and the GoopStreams vertex streams are set, so the feather
			// material gets its per-particle data from those streams.
			featherRenderer.enableGPUInstancing = false;
			featherRenderer.receiveShadows = true;
			featherRenderer.SetActiveVertexStreams(GoopStreams);
			// Settles is given the same mesh and material that the renderer uses.
			Settles(_wFeather, Tex.Feather, featherMat);

			// litter
			_wLitter = Make("Litter", Group.World, 60, null, -1);
			ParticleSystem.MainModule litterMain = _wLitter.main;
			litterMain.gravityModifier = 0.25f;
			litterMain.startSize3D = true;
			litterMain.startRotation3D = true;
			ParticleSystem.LimitVelocityOverLifetimeModule litterDrag = _wLitter.limitVelocityOverLifetime;
			litterDrag.enabled = true;
			litterDrag.limit = 1000f;
			litterDrag.dampen = 0f;
			litterDrag.drag = 1.2f;
			litterDrag.multiplyDragByParticleSize = false;
			ParticleSystem.NoiseModule litterNoise = _wLitter.noise;
			litterNoise.enabled = true;
			litterNoise.strength = 1.1f;
			litterNoise.frequency = 0.5f;
			litterNoise.scrollSpeed = 0.6f;
			litterNoise.quality = ParticleSystemNoiseQuality.Low;
			ParticleSystem.RotationOverLifetimeModule litterSpin = _wLitter.rotationOverLifetime;
			litterSpin.enabled = true;
			litterSpin.separateAxes = true;
			litterSpin.x = new ParticleSystem.MinMaxCurve(-4f, 4f);
			litterSpin.y = new ParticleSystem.MinMaxCurve(-2f, 2f);
			litterSpin.z = new ParticleSystem.MinMaxCurve(-4f, 4f);
			ParticleSystem.RotationBySpeedModule litterTumble = _wLitter.rotationBySpeed;
			litterTumble.enabled = true;
			litterTumble.separateAxes = true;
			litterTumble.range = new Vector2(0.2f, 2f);
			litterTumble.x = Curve(new float[] { 0f, 0f, 1f, 1f });
			litterTumble.y = Curve(new float[] { 0f, 0f, 1f, 1f });
			litterTumble.z = Curve(new float[] { 0f, 0f, 1f, 1f });
			ParticleSystem.CollisionModule litterHit = _wLitter.collision;
			litterHit.enabled = true;
			litterHit.type = ParticleSystemCollisionType.World;
			litterHit.mode = ParticleSystemCollisionMode.Collision3D;
			litterHit.quality = ParticleSystemCollisionQuality.Low;
			litterHit.collidesWith = FxSolidLayers;
			litterHit.bounce = 0.1f;
			litterHit.dampen = 0.6f;
			litterHit.lifetimeLoss = 0f;
			litterHit.radiusScale = 0.3f;
			ParticleSystem.SizeOverLifetimeModule litterSize = _wLitter.sizeOverLifetime;
			litterSize.enabled = true;
			litterSize.size = Curve(new float[] { 0f, 0f, 0.05f, 1f, 0.92f, 1f, 1f, 0f });
			ParticleSystemRenderer litterRenderer = _wLitter.GetComponent<ParticleSystemRenderer>();
			litterRenderer.renderMode = ParticleSystemRenderMode.Mesh;
			litterRenderer.mesh = Tex.Sheet;
			Material litterMat = GoopMat(0.15f, 0f);
			litterMat.SetFloat("_Spec", 0.02f);
			litterMat.SetFloat("_Sheen", 0.1f);
			litterRenderer.sharedMaterial = litterMat;
			litterRenderer.alignment = ParticleSystemRenderSpace.World;
			litterRenderer.enableGPUInstancing = false;
			litterRenderer.receiveShadows = true;
			litterRenderer.SetActiveVertexStreams(GoopStreams);
			Settles(_wLitter, Tex.Sheet, litterMat);

			// tank bubbles
			_wBubble = Make("Tank bubbles", Group.World, 400, null, -1);
			ParticleSystem.MainModule bubbleMain = _wBubble.main;
			bubbleMain.gravityModifier = -0.25f;
			ParticleSystem.LimitVelocityOverLifetimeModule bubbleDrag = _wBubble.limitVelocityOverLifetime;
			bubbleDrag.enabled = true;
			bubbleDrag.limit = 1000f;
			bubbleDrag.dampen = 0f;
			bubbleDrag.drag = 1.5f;
			bubbleDrag.multiplyDragByParticleSize = false;
			ParticleSystem.NoiseModule bubbleNoise = _wBubble.noise;
			bubbleNoise.enabled = true;
			bubbleNoise.strength = 0.25f;
			bubbleNoise.frequency = 2.5f;
			bubbleNoise.scrollSpeed = 1f;
			bubbleNoise.quality = ParticleSystemNoiseQuality.Low;
			ParticleSystem.SizeOverLifetimeModule bubbleSize = _wBubble.sizeOverLifetime;
			bubbleSize.enabled = true;
			bubbleSize.size = Curve(new float[] { 0f, 0.6f, 1f, 1.3f });
			ParticleSystem.ColorOverLifetimeModule bubbleColor = _wBubble.colorOverLifetime;
			bubbleColor.enabled = true;
			bubbleColor.color = Fade(Color.white, Color.white, new float[] { 0f, 0f, 0.1f, 1f, 0.9f, 1f, 1f, 0f });
			Soft(_wBubble, bubbleMat, ParticleSystemRenderMode.Billboard, 0.05f);

			// condensation
			_wCond = Make("Condensation", Group.World, 200, null, -1);
			ParticleSystem.MainModule condMain = _wCond.main;
			condMain.gravityModifier = 0f;
			ParticleSystem.ColorOverLifetimeModule condColor = _wCond.colorOverLifetime;
			condColor.enabled = true;
			condColor.color = Fade(Color.white, Color.white, new float[] { 0f, 0f, 0.1f, 1f, 0.85f, 1f, 1f, 0f });
			Soft(_wCond, dropMat, ParticleSystemRenderMode.Stretch, 0.02f);
			ParticleSystemRenderer condRenderer = _wCond.GetComponent<ParticleSystemRenderer>();
			// Condensation uses a much larger velocityScale than spray, so its slowly falling
			// drops still stretch into visible streaks.
			condRenderer.velocityScale = 0.35f;
			condRenderer.lengthScale = 1.2f;

			// beam motes
			_wMote = Make("Beam motes", Group.World, 400, null, -1);
			ParticleSystem.MainModule moteMain = _wMote.main;
			moteMain.gravityModifier = 0f;
			// In Local space, orbitalY rotates motes around the system's own vertical axis at 1.2
			// to 2.6. Radial velocity from -0.25 to 0.1 mostly draws them inward, and y adds a
			// small vertical wander.
			ParticleSystem.VelocityOverLifetimeModule moteDrift = _wMote.velocityOverLifetime;
			moteDrift.enabled = true;
			moteDrift.space = ParticleSystemSimulationSpace.Local;
			moteDrift.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
			moteDrift.orbitalY = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
			moteDrift.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);
			moteDrift.radial = new ParticleSystem.MinMaxCurve(-0.25f, 0.1f);
			moteDrift.x = new ParticleSystem.MinMaxCurve(0f, 0f);
			moteDrift.y = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
			moteDrift.z = new ParticleSystem.MinMaxCurve(0f, 0f);
			ParticleSystem.ColorOverLifetimeModule moteColor = _wMote.colorOverLifetime;
			moteColor.enabled = true;
			moteColor.color = Fade(Color.white, new Color(0.7f, 0.85f, 1f), new float[] { 0f, 0f, 0.15f, 1f, 0.8f, 1f, 1f, 0f });
			ParticleSystemRenderer moteRenderer = _wMote.GetComponent<ParticleSystemRenderer>();
			moteRenderer.renderMode = ParticleSystemRenderMode.Billboard;
			moteRenderer.sharedMaterial = GlowMat("mote", 3f, 4f);
			// maxParticleSize is a fraction of the viewport, which keeps motes as tiny points even
			// close to the camera.
			moteRenderer.maxParticleSize = 0.01f;

			foreach (ParticleSystem ps in new[] { _wDust, _wGrit, _wSpray, _wFoam, _wFeather, _wLitter, _wBubble, _wCond, _wMote })
				ps.Play();

			// Removing the handler before adding it means that running BuildWorld more than once
			// still leaves a single subscription. Removing a handler that is not attached does
			// nothing.
			SwingApexGiant.MegaFx -= OnMega;
			SwingApexGiant.MegaFx += OnMega;
		}

		void VehiclesFrame(float dt)
		{
			// A null _vSmoke means the vehicle systems have not been built, and a dt of zero or
			// less means no time has passed, so nothing is emitted.
			if (_vSmoke == null || dt <= 0f)
				return;
			if (!Live(Group.Vehicles))
			{
				// While the vehicle group is not live, streams are dropped instead of paused, so
				// old streams do not resume later.
				_streams.Clear();
				return;
			}

			long started = Tick();
			try
			{
				ParticleSystem.EmitParams ep = FireEp;
				Vector3 wind = SwingFire.WindNow;

				if (SwingFire.OldSmoke)
				{
					// The list is reused, so it is cleared before Burning refills it, which keeps
					// last frame's cars out.
					_burningCars.Clear();
					SwingCarFire.Burning(_burningCars);
					for (int c = 0; c < _burningCars.Count; c++)
					{
						// Each entry holds the car position in xyz and a heat value in w. For
						// example, w = 1.2 gives heat 0.5, a spawn rate of (3 + 3) = 6 per second,
						// a rise factor of 0.95 and a size factor of 1.0. Any w of 2.4 or more
						// clamps heat to 1.
						Vector4 car = _burningCars[c];
						Vector3 pos = new Vector3(car.x, car.y, car.z);
						float heat = Mathf.Clamp01(car.w / 2.4f);
						int n = Count(Group.Vehicles, pos, (3f + 6f * heat) * dt);
						for (int j = 0; j < n; j++)
						{
							ep.position = pos + Vector3.up * Rr(0.6f, 1.2f) + UnityEngine.Random.insideUnitSphere * 0.8f;
							ep.velocity = Vector3.up * Rr(2.5f, 4.2f) * (0.7f + 0.5f * heat) + wind * 0.6f + UnityEngine.Random.insideUnitSphere * 0.4f;
							ep.startSize = Rr(1.4f, 2.4f) * (0.7f + 0.6f * heat);
							ep.startLifetime = Rr(8f, 13f);
							ep.rotation = Rr(0f, 360f);
							float shade = Rr(0.035f, 0.07f);
							ep.startColor = new Color(shade, shade * 0.97f, shade * 0.94f, Rr(0.8f, 0.95f));
							_vSmoke.Emit(ep, 1);
						}
					}
				}

				float now = Time.time;
				// The loop runs backwards, so RemoveAt does not shift entries that have not been
				// visited yet.
				for (int s = _streams.Count - 1; s >= 0; s--)
				{
					Stream stream = _streams[s];
					// A stream expires when its transform is destroyed, its object is inactive in
					// the hierarchy, or Time.time reaches its until time.
					if (stream.t == null || !stream.t.gameObject.activeInHierarchy || now >= stream.until)
					{
						_streams.RemoveAt(s);
						continue;
					}

					Vector3 at = stream.t.TransformPoint(stream.local);
					if (stream.fuel)
					{
						int n = Count(Group.Vehicles, at, 14f * dt);
						for (int j = 0; j < n; j++)
						{
							ep.position = at + UnityEngine.Random.insideUnitSphere * 0.01f;
							ep.velocity = Vector3.down * Rr(0.1f, 0.5f) + UnityEngine.Random.insideUnitSphere * 0.05f;
							ep.startSize = Rr(0.005f, 0.009f);
							ep.startLifetime = 2f;
							ep.rotation = 0f;
							ep.startColor = new Color(0.62f, 0.5f, 0.22f, Rr(0.6f, 0.8f));
							_vFuel.Emit(ep, 1);
						}
					}
					else
					{
						// The conditional binds looser than the addition, so dark streams use a
						// flat 9 per second and light ones use 6 + 8k. For example, k = 0.5 gives
						// 10 per second, which is then scaled by dt.
						int n = Count(Group.Vehicles, at, (stream.dark ? 9f : 6f + 8f * stream.k) * dt);
						Vector3 forward = stream.t.forward;
						for (int j = 0; j < n; j++)
						{
							ep.position = at + UnityEngine.Random.insideUnitSphere * 0.1f;
							ep.velocity = forward * Rr(0.8f, 2f) + Vector3.up * Rr(0.3f, 0.9f) + wind * 0.4f;
							ep.startSize = Rr(0.3f, 0.6f);
							ep.startLifetime = Rr(1.2f, 2.4f);
							ep.rotation = Rr(0f, 360f);
							float shade = stream.dark ? Rr(0.08f, 0.14f) : Rr(0.85f, 0.95f);
							ep.startColor = new Color(shade, shade, shade * 1.02f, stream.dark ? Rr(0.5f, 0.7f) : Rr(0.3f, 0.5f));
							_vSteam.Emit(ep, 1);
						}
					}
				}

				// Rotors and Jets run only after the streams are handled, and they sit inside the
				// same try block, so an exception in either is reported through VehFault.
				Rotors(dt);
				Jets(dt);
			}
			catch (Exception ex)
			{
				VehFault(ex);
			}
			finally
			{
				Tock(started);
			}
		}

		void WorldFrame(float dt)
		{
			if (_wDust == null || dt <= 0f || !Live(Group.World))
				return;

			long started = Tick();
			try
			{
				ParticleSystem.EmitParams ep = FireEp;
				// MegaFrame takes the EmitParams by reference, so any field it sets and the tank
				// code does not overwrite carries over to the emissions below.
				MegaFrame(dt, ref ep);

				List<SwingDam.ApexTank> tanks = SwingDam.ApexTanks;
				for (int t = 0; t < tanks.Count; t++)
				{
					SwingDam.ApexTank tank = tanks[t];
					if (tank == null || !tank.water)
						continue;

					Vector3 center = tank.floor + Vector3.up * tank.size.y * 0.5f;
					// Tanks whose FromEye value is above 35 are skipped entirely, with no bubbles
					// and no condensation.
					if (FromEye(center) > 35f)
						continue;

					Quaternion yaw = Quaternion.Euler(0f, tank.yaw, 0f);

					int bubbles = Count(Group.World, center, 18f * dt);
					for (int j = 0; j < bubbles; j++)
					{
						// The integer Range gives 0, 1 or 2. Vents 0 and 2 sit at -0.28 and +0.28
						// of the tank width and -0.15 of its depth, and vent 1 sits in the middle
						// at +0.2 depth. For example, with size.x = 2 the side vents are 0.56 from
						// the middle. The yaw rotation turns these offsets to match the tank.
						int vent = UnityEngine.Random.Range(0, 3);
						ep.position = tank.floor
							+ yaw * new Vector3((vent - 1) * tank.size.x * 0.28f, 0.1f, tank.size.z * (vent == 1 ? 0.2f : -0.15f))
							+ UnityEngine.Random.insideUnitSphere * 0.06f;
						ep.velocity = Vector3.up * Rr(0.2f, 0.5f);
						ep.startSize = Rr(0.012f, 0.035f);
						// Lifetime equals the tank height, with a floor of 0.5. A tank 2 high
						// gives bubbles 2 seconds.
						ep.startLifetime = Mathf.Max(0.5f, tank.size.y * 0.9f / 0.9f);
						ep.rotation = 0f;
						ep.startColor = new Color(0.8f, 0.9f, 1f, Rr(0.5f, 0.8f));
						_wBubble.Emit(ep, 1);
					}

					// A front vector that is nearly zero falls back to the yaw direction, which
					// avoids normalizing a degenerate vector.
					Vector3 front = tank.front.sqrMagnitude > 0.0001f ? tank.front.normalized : yaw * Vector3.forward;
					Vector3 side = Vector3.Cross(Vector3.up, front).normalized;
					// The point lies 0.03 beyond the tank's front face, and the drops spread
					// across ±0.45 of its width and from -0.1 to +0.45 of its height around the
					// center.
					Vector3 glass = center + front * (tank.size.z * 0.5f + 0.03f);

					int drops = Count(Group.World, glass, 2.5f * dt);
					for (int j = 0; j < drops; j++)
					{
						ep.position = glass + side * Rr(-0.45f, 0.45f) * tank.size.x + Vector3.up * Rr(-0.1f, 0.45f) * tank.size.y;
						ep.velocity = Vector3.down * Rr(0.04f, 0.15f);
						ep.startSize = Rr(0.004f, 0.008f);
						ep.startLifetime = Rr(3f, 7f);
						ep.rotation = 0f;
						ep.startColor = new Color(0.85f, 0.92f, 0.95f, Rr(0.45f, 0.7f));
						_wCond.Emit(ep, 1);
					}
				}

				Vector3 wind = SwingFire.WindNow;
				// Only horizontal wind counts for litter, so vertical gusts neither raise the
				// speed nor tilt the spawn direction.
				wind.y = 0f;
				float speed = wind.magnitude;
				if (speed > 1.5f && _eyeKnown && !SwingAircraft.Piloting)
				{
					// Fractional spawns build up across frames. At a horizontal speed of 3.5, the
					// ramp is (3.5 - 1.5) / 4 = 0.5, giving 0.6 spawns per second times Share.
					// Speeds of 5.5 or more hit the cap of 1.2.
					_litterAcc += dt * Mathf.Clamp01((speed - 1.5f) / 4f) * 1.2f * Share(Group.World, _eye);
					while (_litterAcc >= 1f)
					{
						_litterAcc -= 1f;
						Vector3 downwind = wind / speed;
						// The origin is 6 to 14 upwind of the eye, up to 8 to either side and 3
						// up, and the ray looks for ground up to 12 below. An attempt that misses
						// still uses up its accumulated unit.
						Vector3 origin = _eye - downwind * Rr(6f, 14f)
							+ Vector3.Cross(Vector3.up, downwind) * Rr(-8f, 8f)
							+ Vector3.up * 3f;
						RaycastHit hit;
						if (!Physics.Raycast(origin, Vector3.down, out hit, 12f, FxSolidLayers, QueryTriggerInteraction.Ignore))
							continue;
						// A normal y below 0.8 rejects slopes steeper than about 37 degrees. The
						// water test probes 0.2 below the hit, so litter does not appear on a
						// water surface.
						if (hit.normal.y < 0.8f || SwingFire.InWater(hit.point + Vector3.down * 0.2f))
							continue;

						float size = Rr(0.12f, 0.26f);
						ep.position = hit.point + Vector3.up * Rr(0.05f, 0.6f);
						ep.velocity = wind * Rr(0.5f, 0.9f) + Vector3.up * Rr(0.2f, 1.2f);
						ep.startSize3D = new Vector3(size, size, size * Rr(0.7f, 1.3f));
						ep.rotation3D = new Vector3(Rr(0f, 360f), Rr(0f, 360f), Rr(0f, 360f));
						ep.startLifetime = Rr(6f, 10f);
						float shade = Rr(0.7f, 0.92f);
						// About 30% of pieces get a brownish tint, and the rest are near-white.
						ep.startColor = UnityEngine.Random.value < 0.3f
							? new Color(shade * 0.8f, shade * 0.7f, shade * 0.55f, 1f)
							: new Color(shade, shade, shade * 0.96f, 1f);
						_wLitter.Emit(ep, 1);
					}
				}
			}
			catch (Exception ex)
			{
				WorldFault(ex);
			}
			finally
			{
				Tock(started);
			}
		}

		void OnDestroy()
		{
			// The reference is cleared only while it still points to this component, so another
			// instance stored in _it stays in place.
			if (_it == this)
				_it = null;
		}

		void Update()
		{
			Camera cam = Camera.main;
			if (cam != null)
			{
				// When no main camera exists, _eye keeps its last position and _eyeKnown stays as
				// it was.
				_eye = cam.transform.position;
				_eyeKnown = true;
			}
		}

		void LateUpdate()
		{
			long started = System.Diagnostics.Stopwatch.GetTimestamp();

			int live = 0;
			// LiveCount is the total particleCount over every registered system with a non-null
			// ps, and it is updated even while _on is false.
			for (int i = 0; i < _systems.Count; i++)
			{
				Sys sys = _systems[i];
				if (sys.ps != null)
					live += sys.ps.particleCount;
			}
			LiveCount = live;

			if (_on)
			{
				float dt = Time.deltaTime;
				// GoreFrame has no try block of its own here, so an exception from it leaves
				// LateUpdate before the later frames and the OwnMs update.
				GoreFrame(dt);
				try
				{
					SpatterFrame(dt);
				}
				catch (Exception ex)
				{
					// Only the first fault caught in these blocks is logged. While _frameFaulted
					// stays true, later faults are caught without a log entry.
					if (!_frameFaulted)
					{
						_frameFaulted = true;
						Debug.LogError("[SWING] effects layer · spatter: " + ex);
					}
				}
				try
				{
					KeepFrame(dt);
				}
				catch (Exception ex)
				{
					if (!_frameFaulted)
					{
						_frameFaulted = true;
						Debug.LogError("[SWING] effects layer · kept: " + ex);
					}
				}
				try
				{
					// VehiclesFrame and WorldFrame catch their own body exceptions, so this
					// handler sees only what escapes them, such as throws from Live, Tick or the
					// fault handlers.
					VehiclesFrame(dt);
					WorldFrame(dt);
				}
				catch (Exception ex)
				{
					if (!_frameFaulted)
					{
						_frameFaulted = true;
						Debug.LogError("[SWING] effects layer · a frame: " + ex);
					}
				}
			}

			// Stopwatch ticks are turned into milliseconds. For example, 25,000 ticks at a
			// frequency of 10,000,000 give 2.5 ms. The accumulator is reset right away, so OwnMs
			// holds this call's time only.
			_ownAcc += (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000f / System.Diagnostics.Stopwatch.Frequency;
			OwnMs = _ownAcc;
			_ownAcc = 0f;
		}
	}
}
