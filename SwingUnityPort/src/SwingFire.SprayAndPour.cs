/*
 * Animates the visible side of fire: sprayed and poured fuel, flames clinging to burning bodies,
 * smoke trails and burning cars. Static entry points all go through the single instance _it, which
 * Boot creates after scene load if none exists, and most of them call Build before emitting.
 * BodyFire stores each burning body's capsule segments in _bodiesNow and emits flame particles
 * recorded in _sticks by random seed. StickFlames then re-places those particles every frame from
 * the stored segments and prunes stale records. Fractional emission rates build up in carry
 * fields, so a rate below one per frame still emits across several frames.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort {
public sealed partial class SwingFire : MonoBehaviour {
  /// <summary>
  /// Pins body-flame particles to their limbs; BodyFire must have filled _sticks and _bodiesNow for
  /// a particle to be moved.
  /// </summary>
  void StickFlames () {
    if (_bodyFlames == null) return;
    float now = Time.time;
    int count = _bodyFlames.particleCount;
    if (count > 0) {
      // Grows the buffer to the next power of two, e.g. 300 particles gets a 512 slot array, so
      // small increases don't reallocate.
      if (_bp.Length < count) _bp = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(count)];
      // GetParticles returns how many it actually copied, which bounds the loop below.
      count = _bodyFlames.GetParticles(_bp, count);
      CamAxes();
      var wind = Wind();
      var sizeCurve = _bodyTongues ? TongueSize : OldFlameSize;
      var cam = Camera.main;
      // Shifts every flame 0.1 units toward the camera.
      var toCam = cam != null ? -cam.transform.forward * 0.1f : Vector3.zero;
      for (int i = 0; i < count; i++) {
        // Particles without a stick record, whose body record has expired, or whose segment index
        // is past the body's current segment count are left to move as the system simulates them.
        if (!_sticks.TryGetValue(_bp[i].randomSeed, out var c) || c.key == null || !_bodiesNow.TryGetValue(c.key, out var body) || c.seg >= body.n) continue;
        float life = _bp[i].startLifetime;
        float age = Mathf.Max(0f, life - _bp[i].remainingLifetime);
        // Normalised age in 0..1; the lifetime is floored at 0.001 so a zero lifetime can't divide
        // by zero.
        float t = Mathf.Clamp01(age / Mathf.Max(life, 0.001f));
        // Ground flames stand less upright than body flames, wind tilts them, and subtracting body
        // velocity makes flames trail behind a moving body.
        var up = (Vector3.up * (c.ground ? 1.1f : 1.6f) + wind * 0.3f - body.vel * 0.35f).normalized;
        // Half the flame's drawn height, so the anchor lands at the flame's base once the position
        // is offset along up.
        float half = (_bodyTongues ? _bp[i].startSize3D.y * 0.42f : _bp[i].startSize * 0.36f) * sizeCurve.Evaluate(t);
        _bp[i].position = Anchor(body, in c) + up * (half + c.rise * age) + toCam;
        // Velocity is zeroed because the position is set outright each frame and must not drift
        // between frames.
        _bp[i].velocity = Vector3.zero;
        // Leans the sprite on screen toward up, plus a wobble of up to 6 degrees at 7 radians per
        // second from the particle's own phase.
        _bp[i].rotation = ScreenLean(up, _camR, _camU, 60f) + Mathf.Sin(c.wob + age * 7f) * 6f;
      }
      _bodyFlames.SetParticles(_bp, count);
    }
    // Every 0.5 s, drops stick records past their dieAt and bodies not refreshed by BodyFire for 3
    // s; keys are gathered first because a dictionary can't be changed while it is enumerated.
    if (now >= _stickSweepAt) {
      _stickSweepAt = now + 0.5f;
      _stickGone.Clear();
      foreach (var kv in _sticks) if (now > kv.Value.dieAt) _stickGone.Add(kv.Key);
      foreach (var k in _stickGone) _sticks.Remove(k);
      _bodyGone.Clear();
      foreach (var kv in _bodiesNow) if (now - kv.Value.at > 3f) _bodyGone.Add(kv.Key);
      foreach (var k in _bodyGone) _bodiesNow.Remove(k);
    }
  }
  /// <summary>
  /// Burns a body for one frame at strength k: spreads flames over its segments by size and spread,
  /// records the segments for StickFlames, and adds ground flames, smoke or puffs, embers and
  /// shimmer.
  /// </summary>
  void BodyFire (Blaze b, SwingOpponent o, float k, float dt) {
    if (dt <= 0f || k <= 0.01f) return;
    Build();
    // BodySegs fills _sa, _sb and _sr; with no segments the blaze falls back to a point burn over
    // its first points.
    int segs = BodySegs(b, o);
    if (segs == 0) {
      if (b != null && b.pts != null && b.pts.Length != 0 && b.pts[0] != null) {
        var at = b.pts[0].position;
        Burn(Shape.Points, at, Vector3.up, Vector3.zero, Quaternion.identity, b.pts, null, VelOf(b, at, dt), 0.6f, k, Fuel.Flesh, dt, false);
      }
      return;
    }
    var mid = (_sa[0] + _sb[0]) * 0.5f;
    object key = (object)b ?? o;
    var vel = VelOf(key, mid, dt);
    var wind = Wind();
    // With no blaze, since is 2 s, giving reach 2.85, enough to cover the whole body at once.
    float since = b != null ? Time.time - b.at : 2f;
    float reach = 0.25f + 1.3f * since;   // the fire spreads out from the middle of the body
    float total = 0f;
    for (int s = 0; s < segs; s++) {
      float len = Mathf.Max((_sb[s] - _sa[s]).magnitude, _sr[s] * 1.5f);
      float off = ((_sa[s] + _sb[s]) * 0.5f - mid).magnitude;
      // Segments fade in as reach passes them, e.g. reach 0.25 and a segment 0.4 from the middle
      // gives (0.25 - 0.4) / 0.3 + 1 = 0.5; at 0.55 away it is 0 and gets no flames.
      float grown = Mathf.Clamp01((reach - off) / 0.3f + 1f);
      // Weight follows segment size (length times radius, length at least 1.5 radii) scaled by how
      // far the fire has spread to it.
      _sw[s] = len * _sr[s] * grown;
      total += _sw[s];
    }
    if (total <= 1e-5f) return;
    float lowest = float.MaxValue;
    for (int s = 0; s < segs; s++) lowest = Mathf.Min(lowest, Mathf.Min(_sa[s].y, _sb[s].y));
    // A body counts as lying when the blaze has fallen or its first segment rises less than 0.25
    // units end to end.
    bool lying = (b != null && b.fell) || Mathf.Abs(_sb[0].y - _sa[0].y) < 0.25f;
    // The record is kept per blaze, or per opponent without one, and refreshing at here keeps the
    // 3 s sweep from removing it.
    if (!_bodiesNow.TryGetValue(key, out var body)) { body = new BodyNow(); _bodiesNow[key] = body; }
    body.n = segs; body.vel = vel; body.lowest = lowest; body.at = Time.time;
    for (int s = 0; s < segs; s++) { body.a[s] = _sa[s]; body.b[s] = _sb[s]; body.r[s] = _sr[s]; }
    var ps = BodyFlames();
    // Up to 110 tongues or 200 plain flames per second at k = 1, scaled by the budget factor.
    _carryF += (_bodyTongues ? 110f : 200f) * k * _budgetK * dt;
    while (_carryF >= 1f) {
      _carryF -= 1f;
      float pick = UnityEngine.Random.value * total;
      int seg = 0;
      // Weighted pick: with weights 1 and 3, total 4 and pick 2.5, pick is 1.5 after segment 0, so
      // segment 1 is chosen; the last segment takes any remainder.
      for (; seg < segs - 1; seg++) { pick -= _sw[seg]; if (pick <= 0f) break; }
      var sph = UnityEngine.Random.onUnitSphere;
      // Keeps the anchor direction on the upper half of the sphere.
      sph.y = Mathf.Abs(sph.y);
      var c = new Clung { key = key, seg = seg, along = UnityEngine.Random.value, round = UnityEngine.Random.Range(-1f, 1f) * Mathf.PI * UnityEngine.Random.Range(0.55f, 1f), rise = UnityEngine.Random.Range(0.2f, 0.5f), wob = UnityEngine.Random.value * 6.2832f, sph = sph };
      float r = _sr[seg];
      if (_bodyTongues) {
        // Tongue width follows limb radius, clamped to 0.18..0.6 before jitter; height is 1.4 to
        // 2.2 times the width.
        float w = Mathf.Clamp(r * 4.2f, 0.18f, 0.6f) * UnityEngine.Random.Range(0.75f, 1.3f);
        StickEmit(ps, c, body, UnityEngine.Random.Range(0.3f, 0.6f), w, w * UnityEngine.Random.Range(1.4f, 2.2f), FlameTint(Fuel.Flesh, Mathf.Clamp01(UnityEngine.Random.Range(0.7f, 0.9f) + 0.25f * k)));
      } else {
        float w = Mathf.Clamp(r * 3.4f, 0.2f, 0.5f) * UnityEngine.Random.Range(0.8f, 1.2f) * (Flipbook ? 1.4f : 1f);
        StickEmit(ps, c, body, UnityEngine.Random.Range(0.3f, 0.55f), w, w, Color.white);
      }
    }
    // A lying body also gets about 7 ground flames per second at k = 1, spread evenly over its
    // segments.
    if (lying) {
      _carryB += 7f * k * _budgetK * dt;
      while (_carryB >= 1f) {
        _carryB -= 1f;
        var c = new Clung { key = key, seg = UnityEngine.Random.Range(0, segs), along = UnityEngine.Random.value, round = UnityEngine.Random.Range(-Mathf.PI, Mathf.PI), ground = true, rise = UnityEngine.Random.Range(0.1f, 0.25f), wob = UnityEngine.Random.value * 6.2832f, sph = Vector3.up };
        float w = UnityEngine.Random.Range(0.45f, 0.85f);
        if (_bodyTongues) StickEmit(ps, c, body, UnityEngine.Random.Range(0.5f, 0.9f), w, w * UnityEngine.Random.Range(0.45f, 0.75f), FlameTint(Fuel.Flesh, UnityEngine.Random.Range(0.45f, 0.65f)));
        else StickEmit(ps, c, body, UnityEngine.Random.Range(0.5f, 0.9f), w * 0.8f * (Flipbook ? 1.4f : 1f), 0f, Color.white);
      }
    }
    var top = _sa[2];
    if (_puffs) {
      // Puffs thin out as the smoke system fills: 2000 particles gives full rate, 3200 gives 0.5,
      // and the factor never drops below 0.35.
      float room = Mathf.Clamp(1f - (_smoke.particleCount - 2000f) / 2400f, 0.35f, 1f);
      _carryS += 3.2f * k * room * (1f + 0.35f * SwingFx.FireExtras) * SwingFx.FidK * 2.2f * dt;
      while (_carryS >= 1f) {
        _carryS -= 1f;
        var v = vel * 0.3f + Vector3.up * UnityEngine.Random.Range(1.2f, 2f) + wind * 0.55f + UnityEngine.Random.insideUnitSphere * 0.25f;
        Puff(top + Vector3.up * 0.25f + UnityEngine.Random.insideUnitSphere * 0.2f, v, 0.5f * SwingFx.FineK * 0.6f, 4.2f * UnityEngine.Random.Range(0.8f, 1.3f) * (1f + 0.5f * Mathf.Min(1f, SwingFx.FireExtras)), Albedo(Fuel.Flesh), 0.75f, 0f, 0.85f);
      }
    } else {
      _carryS += 8.25f * k * _budgetK * dt;
      while (_carryS >= 1f) {
        _carryS -= 1f;
        int s = UnityEngine.Random.Range(0, segs);
        Smoke(Vector3.Lerp(_sa[s], _sb[s], UnityEngine.Random.value) + Vector3.up * 0.5f, vel * 0.5f + Vector3.up * 1.2f + wind * 0.4f, 0.7f, 3f, 0.6f);
      }
      SwingFx.Burning(top, Vector3.up, 0.5f * k, dt);
    }
    // About 2.5 embers per second at k = 1, from the first segment.
    _carryE += 2.5f * k * dt;
    while (_carryE >= 1f) {
      _carryE -= 1f;
      Ember(Vector3.Lerp(_sa[0], _sb[0], UnityEngine.Random.value), vel * 0.6f + Vector3.up * UnityEngine.Random.Range(1.5f, 3.5f) + UnityEngine.Random.insideUnitSphere * 1.2f);
    }
    // A per-frame chance scaled by dt, so shimmer averages 2.5 per second at k = 1 regardless of
    // frame rate.
    if (UnityEngine.Random.value < dt * 2.5f * k) Shimmer(top + Vector3.up * 0.8f, 1.1f);
    Consider(mid, 3f);
  }
  /// <summary>
  /// Leaves a smoke trail behind a moving key; without puffs or look materials it emits plain
  /// smoke, and a failure in DoTrail is logged only once.
  /// </summary>
  public static void Trail (object key, Vector3 at, Vector3 vel, float thick, float grey, bool burning) {
    if (_it == null || key == null) return;
    _it.Build();
    if (!_it._puffs || !LookMats()) { _it.Smoke(at, vel * 0.12f + Vector3.up * 1.2f, 1.2f * thick, 4f, 0f); return; }
    try { _it.DoTrail(key, at, vel, thick, grey, burning); }
    catch (Exception e) { if (!_trailFault) { _trailFault = true; Debug.LogError("[SWING] fire's look · a trail: " + e); } }
  }
  /// <summary>
  /// Emits one loose trail puff; returns false when the trail look isn't available so the caller
  /// can do something else.
  /// </summary>
  public static bool TrailPuff (Vector3 at, Vector3 v, float size) {
    if (_it == null) return false;
    _it.Build();
    if (!_it._puffs || !LookMats()) return false;
    // Called with a throwaway key and zero thickness only so the trail system gets created;
    // DoTrail returns before emitting anything.
    _it.DoTrail(new object(), at, Vector3.zero, 0f, 0f, false);
    _it._ep.position = at;
    _it._ep.velocity = v;
    _it._ep.startSize = size;
    _it._ep.startLifetime = UnityEngine.Random.Range(4f, 7f);
    _it._ep.rotation = UnityEngine.Random.Range(0f, 360f);
    _it._ep.startColor = SmokeColor(UnityEngine.Random.Range(0.025f, 0.04f), 0.3f, 0f);
    _it._trail.Emit(_it._ep, 1);
    return true;
  }
  /// <summary>
  /// Creates the trail system on first use, then fills the path from the key's last position to at
  /// with puffs.
  /// </summary>
  void DoTrail (object key, Vector3 at, Vector3 vel, float thick, float grey, bool burning) {
    if (_trail == null) {
      _trail = Ps("Trail", _lookSmokeMat, 2400, -0.01f, false);
      var lim = _trail.limitVelocityOverLifetime;
      lim.enabled = true; lim.limit = 1000f; lim.dampen = 0f; lim.drag = 0.6f; lim.multiplyDragByParticleSize = false;
      var sol = _trail.sizeOverLifetime;
      sol.enabled = true;
      // Each puff starts at 0.35 of its size, reaches 1.4 at a quarter of its life and 5 at the
      // end.
      sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.35f), new Keyframe(0.25f, 1.4f), new Keyframe(1f, 5f)));
      var rol = _trail.rotationOverLifetime;
      rol.enabled = true; rol.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
      var noise = _trail.noise;
      noise.enabled = true; noise.strength = 0.8f; noise.frequency = 0.15f; noise.scrollSpeed = 0.1f; noise.octaveCount = 1; noise.quality = ParticleSystemNoiseQuality.Low;
      var r = _trail.GetComponent<ParticleSystemRenderer>();
      r.renderMode = ParticleSystemRenderMode.Billboard; r.sortMode = ParticleSystemSortMode.Distance; r.maxParticleSize = 4f;
      r.SetActiveVertexStreams(SmokeStreams);
    }
    float now = Time.time;
    Vector3 from = at;
    // Continues from the key's previous point if it was seen within 0.5 s, so a fast mover leaves
    // a joined trail rather than gaps.
    if (_trailLast.TryGetValue(key, out var last) && now - last.w < 0.5f) from = last;
    // The time is stored in w next to the position.
    _trailLast[key] = new Vector4(at.x, at.y, at.z, now);
    // Past 16 keys every record is dropped, so each key starts a fresh segment on its next call.
    if (_trailLast.Count > 16) _trailLast.Clear();
    if (thick <= 0f) return;
    // One puff per 0.25 units moved, from 1 to 14, e.g. 1 unit moved gives 4 puffs.
    int steps = Mathf.Clamp(Mathf.CeilToInt((at - from).magnitude / 0.25f), 1, 14);
    var wind = Wind();
    // grey 0 gives near-black smoke at 0.025 and grey 1 gives 0.8.
    float shade = Mathf.Lerp(0.025f, 0.8f, Mathf.Clamp01(grey));
    for (int i = 1; i <= steps; i++) {
      _ep.position = Vector3.Lerp(from, at, (float)i / steps) + UnityEngine.Random.insideUnitSphere * 0.12f * thick;
      _ep.velocity = vel * 0.08f + wind * 0.5f + Vector3.up * UnityEngine.Random.Range(0.2f, 0.6f) + UnityEngine.Random.insideUnitSphere * 0.35f;
      _ep.startSize = UnityEngine.Random.Range(0.3f, 0.55f) * thick;
      _ep.startLifetime = UnityEngine.Random.Range(4f, 8f);
      _ep.rotation = UnityEngine.Random.Range(0f, 360f);
      _ep.startColor = SmokeColor(shade * UnityEngine.Random.Range(0.85f, 1.2f), burning ? 0.9f : 0f, 0f);
      _trail.Emit(_ep, 1);
    }
  }
  /// <summary>
  /// Burns a car box at strength f; size is capped at 4 and strength at 1.25, with blown cars 10%
  /// stronger, and failures log once.
  /// </summary>
  public static void Car (Transform fx, Vector3 boxSize, float f, bool blown, float dt) {
    if (_it == null || fx == null || dt <= 0f || f <= 0.02f) return;
    try {
      var at = fx.position;
      var vel = _it.VelOf(fx, at, dt);
      float size = Mathf.Min(4f, boxSize.magnitude * (0.55f + 0.45f * Mathf.Clamp01(f)));
      _it.Burn(Shape.Box, at, Vector3.up, boxSize * 0.5f, fx.rotation, null, null, vel, size, Mathf.Min(1.25f, 0.35f + 0.75f * f) * (blown ? 1.1f : 1f), Fuel.Tyre, dt, true);
      Cover(at + Vector3.up * 0.5f, 0.6f + 0.35f * size);
    } catch (Exception e) { if (!_carFault) { _carFault = true; Debug.LogError("[SWING] fire's look · a car: " + e); } }
  }
  public static float NearFire { get; private set; }
  public static bool PlayerBurning => _it != null && _it._player != null;
  public static bool IsBurning (SwingOpponent o) => o != null && _it != null && _it._blazeOf.TryGetValue(o, out var b) && b != null && !b.done;
  /// <summary>
  /// True when the transform is the root of a live blaze, or lies in its hierarchy above or below
  /// that root.
  /// </summary>
  public static bool Alight (Transform body) {
    if (_it == null || body == null) return false;
    var blazes = _it._blazes;
    var director = SwingOpponentDirector.Live;
    for (int i = 0; i < blazes.Count; i++) {
      var b = blazes[i];
      if (b == null || b.done) continue;
      Transform root = null;
      if (b.civ != null) root = b.civ.root;
      else if (b.actor != null) root = b.actor.transform;
      else if (b.opp != null && director != null) { var mesh = director.MeshOf(b.opp); if (mesh != null) root = mesh.root; }
      if (root != null && (body == root || body.IsChildOf(root) || root.IsChildOf(body))) return true;
    }
    return false;
  }
  /// <summary>
  /// Runs before scene load, so OppJump starts at zero even when static fields survive between play
  /// sessions.
  /// </summary>
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
  static void FreshStory () { OppJump = 0f; }
  /// <summary>
  /// Ends the player's blaze through Finish when it is still listed, otherwise just clears the
  /// reference.
  /// </summary>
  public static void PutOutPlayer () {
    if (_it == null || _it._player == null) return;
    int i = _it._blazes.IndexOf(_it._player);
    if (i >= 0) { _it.Finish(_it._player, i); return; }
    _it._player = null;
  }
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
  static void Boot () { if (FindFirstObjectByType<SwingFire>() != null) return; var g = new GameObject("~SwingFire"); DontDestroyOnLoad(g); _it = g.AddComponent<SwingFire>(); }
  /// <summary>
  /// Reads Charred and Noise and discards the values so their getters run here.
  /// </summary>
  void Awake () { _it = this; _ = Charred; _ = Noise; gameObject.AddComponent<SwingFireLate>(); }
  /// <summary>
  /// Owes rate × dt drops; each whole drop owed is spawned, and spawning stops once MaxDrops are
  /// live.
  /// </summary>
  public static void Spray (Vector3 from, Vector3 dir, Vector3 inherit, float speed, float rate, float dt, float spread = 0.04f, bool player = true, bool quiet = false) {
    if (_it == null || dt <= 0f) return;
    _it._owed += rate * dt;
    dir.Normalize();
    while (_it._owed >= 1f) {
      _it._owed -= 1f;
      if (_it._dropN >= MaxDrops) return;
      // Spread jitters the direction; 0.04 keeps the stream tight.
      var n = (dir + UnityEngine.Random.insideUnitSphere * spread).normalized;
      float v = speed * UnityEngine.Random.Range(0.88f, 1.08f);
      float age = UnityEngine.Random.value * dt;   // the drop has been travelling through its share of this frame already
      _it._drops[_it._dropN++] = new Drop { p = from + n * v * age, v = n * v + inherit, age = age, fuel = 1f, player = player, quiet = quiet };
    }
  }
  /// <summary>
  /// Spawns up to count drops fanning out mostly sideways to up with some lift; lit drops start at
  /// age 0.05, the age at which StepDrops lets them ignite.
  /// </summary>
  public static void Burst (Vector3 at, Vector3 up, int count, float speed, bool lit = true, bool player = true) {
    if (_it == null) return;
    for (int i = 0; i < count && _it._dropN < MaxDrops; i++) {
      var dir = UnityEngine.Random.onUnitSphere;
      dir = (Vector3.ProjectOnPlane(dir, up)).normalized * 0.9f + up * UnityEngine.Random.Range(0.15f, 0.6f);
      _it._drops[_it._dropN++] = new Drop { p = at + dir * 0.3f, v = dir.normalized * speed * UnityEngine.Random.Range(0.45f, 1f), age = lit ? 0.05f : 0f, fuel = 1.2f, lit = lit, player = player };
    }
  }
  public static void Lick (Vector3 at, Vector3 v, float size) { if (_it == null) return; _it.Build(); _it.Flame(at, v, size, UnityEngine.Random.Range(0.16f, 0.3f)); }
  /// <summary>
  /// Casts down from 0.6 above the point for 3 units; with no environment hit nothing is added.
  /// </summary>
  public static void Leak (Vector3 at, float fuel) {
    if (_it == null) return;
    if (!UnityEngine.Physics.Raycast(at + Vector3.up * 0.6f, Vector3.down, out var hit, 3f, Env, QueryTriggerInteraction.Ignore)) return;
    _it.AddFuel(hit.point, hit.normal, null, fuel, false, false, false);
  }
  /// <summary>
  /// Heats the area, then lights every unlit patch whose circle overlaps the radius, compared
  /// squared to avoid a square root.
  /// </summary>
  public static void Ignite (Vector3 at, float radius, float heat, bool player = false) {
    if (_it == null) return;
    _it.HeatAround(at, radius, heat, player);
    for (int i = 0; i < _it._patches.Count; i++) {
      var p = _it._patches[i];
      if (p.lit) continue;
      if ((p.pos - at).sqrMagnitude < (radius + p.size) * (radius + p.size)) { p.lit = true; p.player |= player; }
    }
  }
  /// <summary>
  /// Advances all drops one step, resolving hits in order: ridden giant, people, trucks or
  /// environment, then open sea.
  /// </summary>
  void StepDrops (float dt, Vector3 wind) {
    // Flame emission per drop slows as drops multiply, e.g. 330 drops gives one flame every 3/60 s
    // each.
    int stepEvery = Mathf.Max(1, _dropN / 110);
    // Runs backwards because a removed drop is replaced by the last one, which has already been
    // stepped.
    for (int i = _dropN - 1; i >= 0; i--) {
      ref var d = ref _drops[i];
      d.age += dt;
      if (!d.lit && d.age >= 0.05f) d.lit = true;   // long enough to leave the nozzle before it can catch anything
      var v = d.v;
      v.y -= Gravity * dt;
      // Drag grows with speed squared, and the next line eases velocity toward the wind at 0.3 per
      // second.
      v -= v * (Drag * v.magnitude * dt);
      v += (wind - v) * (0.3f * dt);
      var q = d.p + v * dt;
      bool gone = false;
      // fire from your own pipe burns whatever you ride
      if (d.player && SwingGiantRide.FireIn(d.p, q, out var ridden, out var rel)) {
        if (d.lit) BurnAnimal(ridden, true);
        if (UnityEngine.Random.value < 0.3f) Flame(rel, Vector3.up * 1.2f, 0.7f, 0.45f);
        gone = true;
      } else if (d.lit && HitsSomeone(d.p, q, d.player)) gone = true;
      else {
        var seg = q - d.p;
        float len = seg.magnitude;
        RaycastHit ch = default;
        bool csHit = len > 1e-5f && UnityEngine.Physics.Raycast(d.p, seg / len, out ch, len, Env);
        if (_nearTrucks.Count > 0 && TruckAlong(d.p, q, out var band, out float ttf, out var hitAt)) {
          // A truck is hit only when it is nearer along the step than any environment hit; ttf is
          // the fraction along the step.
          if (!csHit || ttf * len < ch.distance) { StickTruck(band, d.p + seg * ttf, hitAt, d); gone = true; }
        } else if (csHit) { Stick(ch, d); gone = true; }
        else if (q.y < SwingOpenSea.SeaLevel && !SwingOcean.IsLand(q.x * U, q.z * U) && q.y < SeaAt(q)) {
          AddFuel(new Vector3(q.x, SeaAt(q), q.z), Vector3.up, null, d.fuel * 0.8f, d.lit, d.player, water: true);
          gone = true;
        }
      }
      if (!gone) {
        d.p = q; d.v = v;
        if (d.age > DropLife) gone = true;
        else if (d.lit && !d.quiet) {
          // The per-drop timer spaces flames by stepEvery/60 s; a drop grows from small, quick
          // flames to large ones over 0.7 s.
          if ((d.flameT += dt) >= stepEvery / 60f) {
            d.flameT = 0f;
            float a = Mathf.Clamp01(d.age / 0.7f);
            Flame(d.p, d.v * 0.3f + Vector3.up * 0.8f, Mathf.Lerp(0.12f, 0.95f, a), Mathf.Lerp(0.22f, 0.5f, a));
            if (d.age > 0.45f && UnityEngine.Random.value < 0.06f) Smoke(d.p, d.v * 0.1f + Vector3.up * 1.2f, 0.7f, 0.55f);
          }
        }
      }
      // Swap-with-last removal keeps the live drops packed in the first _dropN slots.
      if (gone) { _drops[i] = _drops[_dropN - 1]; _dropN--; }
    }
  }
  /// <summary>
  /// Feeds a poured stream for one of two hands; a gap over 0.12 s since the last point starts a
  /// new strand.
  /// </summary>
  public static void Pour (int hand, Vector3 from, Vector3 dir, Vector3 inherit, float speed) {
    if (_it == null) return;
    _it.Build();
    var lst = _it._strands[hand & 1];
    var s = lst.Count > 0 ? lst[lst.Count - 1] : null;
    if (s == null || UnityEngine.Time.time - s.lastAdd > 0.12f) { s = _it.NewStrand(); lst.Add(s); }
    s.pts.Add(new JetPt { p = from, v = dir.normalized * speed + inherit });
    s.lastAdd = UnityEngine.Time.time;
  }
  /// <summary>
  /// Reuses a spare strand with its points cleared, or builds one with a camera-facing line
  /// renderer; either way it starts hidden.
  /// </summary>
  Strand NewStrand () {
    Strand s;
    if (_spare.Count > 0) { s = _spare[_spare.Count-1]; _spare.RemoveAt(_spare.Count-1); s.pts.Clear(); }
    else {
      s = new Strand();
      var g = new GameObject("FirePillar"); g.transform.SetParent(transform, false);
      var l = g.AddComponent<LineRenderer>();
      l.useWorldSpace = true; l.alignment = LineAlignment.View; l.textureMode = LineTextureMode.Tile;
      l.textureScale = new Vector2(0.35f, 1f); l.numCapVertices = 4; l.numCornerVertices = 2;
      l.shadowCastingMode = ShadowCastingMode.Off; l.receiveShadows = false;
      l.sharedMaterial = JetMaterial; l.positionCount = 0;
      s.line = l;
    }
    s.line.enabled = false; s.lastAdd = UnityEngine.Time.time;
    return s;
  }
  /// <summary>
  /// Width grows from 0.07 at age 0 to 1.22 at JetLife; halfway it is about 0.07 + 1.15 × 0.55 ≈
  /// 0.71.
  /// </summary>
  static float JetWidth (float age) => 0.07f + 1.15f * Mathf.Pow(Mathf.Clamp01(age / JetLife), 0.85f);
}
}
