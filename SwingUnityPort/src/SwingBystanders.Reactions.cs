using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
public sealed partial class SwingBystanders : MonoBehaviour {
    static string WomanLine(string line) => line switch {
        "dontshoot" => "aim_civw_dontshoot",
        "please" => "aim_civw_please",
        "okay" => "aim_civw_okay",
        "take" => "aim_civw_take",
        "notme" => "aim_civw_notme",
        _ => null,
    };
    /// <summary>Her own voice for a plea, where one exists; for the rest an
    /// urgent intake breath — shared, so a shrieking woman is one voice.</summary>
    static void SayWoman(Civ c, string line, bool his)
    {
        string clip = WomanLine(line);
        // Any line without her own clip, or a build without them, falls back to a gasp, which is
        // not rate-limited.
        if (clip == null || !WomenPlead()) { SwingSfx.CivGasp(ChestOf(c)); return; }
        float now = Time.time;
        // Shares one timestamp with Say, so her plea and his line cannot overlap; his own lines
        // wait 0.5 s, the rest 1.2 s.
        if (now - _aimVoiceAt < (his ? 0.5f : 1.2f)) return;
        _aimVoiceAt = now;
        // Take number 1..3 comes from the id; masking off the sign bit keeps a negative id from
        // giving take 0 or below, e.g. id -7 gives 2 then take 3.
        SwingSfx.SceneTake(clip, 1 + ((c.id & 0x7fffffff) % 3), ChestOf(c), 1.5f, 10f);
    }
    /// <summary>Whether her own plea clips are in the build (checked once).</summary>
    static bool WomenPlead() { if (_womenPlead < 0) _womenPlead = Resources.Load<AudioClip>("SFX/aim_civw_dontshoot_1") != null ? 1 : 0; return _womenPlead == 1; }

    void AimBolt(Civ c, bool voice)
    {
        // Mode 3 makes AimStep treat them as running on his account until panicT runs out, then
        // drops them back to calm.
        c.aimMode = 3;
        c.fearHim = true;
        c.panicT = Mathf.Max(c.panicT, 3.5f + Random.value * 3f);
        c.routePanic = true;
        c.duckT = 0f; c.watchT = 0f; c.idleT = 0f;
        FleePoint(c);
        if (!voice)
        {
            if (Random.value < 0.3f)
                SwingSfx.Scream(ChestOf(c), c.woman);
            return;
        }
        // She screams; some men scream too, the rest shout.
        if (c.woman || Random.value < DuckChance) { SwingSfx.Scream(ChestOf(c), c.woman); return; }
        Say(c, Random.value < 0.5f ? "help" : "gun", false);
    }

    /// <summary>Drives one bystander's aim response; returns false to let the
    /// normal movement (from walk) play that frame.</summary>
    bool AimStep(Civ c, float dt)
    {
            c.flinch = Mathf.MoveTowards(c.flinch, 0f, dt * CivShoulder);
        if (c.aimMode == 0 || c.aimMode == 3) // calm, or now running on his account
        {
            c.handsUp = Mathf.MoveTowards(c.handsUp, 0f, dt * 2.5f);
            c.cower = Mathf.MoveTowards(c.cower, 0f, dt * 3f);
            // Running ends only once panic is spent, so a bolt is not cut short by the next frame.
            if (c.aimMode == 3 && c.panicT <= 0f) c.aimMode = 0;
            return false;
        }
        // With no player, or a posted one not already cowering, the aim response is dropped
        // entirely.
        if (!_playerT || (c.posted && c.aimMode != 2)) { c.aimMode = 0; return false; }
        c.aimT += dt;
        Vector3 pl = _playerT.position * U;
        float dx = pl.x - c.pos.x, dz = pl.z - c.pos.z;
        // Floored so the back-away direction (-dx/d) never divides by zero when he stands on top
        // of them.
        float d = Mathf.Sqrt(dx * dx + dz * dz); if (d < 0.001f) d = 0.001f;
        // A bullet just passed — this one hasn't been calm or running yet.
        if (Time.time - _aimShotAt < 0.25f && d < 45f * U)
        {
            // Half of those who bolt at a shot call out; the rest only sometimes scream.
            if (!c.posted) { AimBolt(c, Random.value < 0.5f); return false; }
            // Refreshing aimLast keeps them from ever passing AimCalmAfter while shots keep
            // coming.
            c.aimLast = Time.time;     // posted squaddies duck and stay: they hold and keep watch
        }
        // Signed shortest turn toward him, wrapped into -PI..PI so the facing never swings the
        // long way round; Repeat keeps it positive before the shift.
        float diff = Mathf.Repeat(Mathf.Atan2(dx, dz) - c.facing + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
        c.facing += diff * Mathf.Min(1f, dt * 7f);
        c.moveSpeed += (0f - c.moveSpeed) * Mathf.Min(1f, dt * 9f);   // plant everywhere
        c.walkPhase = Mathf.Repeat(c.walkPhase + dt * 0.35f, 1f);
        // Standing to face him cancels any panic so normal movement cannot carry them off.
        c.panicT = 0f; c.routePanic = false;
        if (c.aimMode == 4)
        {
            // Mode 4 is a short hold facing him; after 0.45 s it always turns into a silent bolt.
            if (c.aimT > 0.45f) { AimBolt(c, false); return false; }
            return true;
        }

        float since = Time.time - c.aimLast;
        if (since > AimCalmAfter)               // he lowered it: most run now, the rest stand and look round
        {
            // The choice hangs on the id, so the same person makes the same choice every time.
            if (!c.posted && Frac01(c.id * 0.414f) < ShutArc) { AimBolt(c, false); }
            else { c.aimMode = 0; c.lookT = 1.5f; c.idleT = 0.5f; }
            return false;
        }
        // Hands-up breaks after aimBreak seconds into a voiced bolt.
        if (c.aimMode == 1 && c.aimT > c.aimBreak) { AimBolt(c, true); return false; }

        if (c.aimMode == 1)                     // raised hands, facing him
        {
            c.handsUp = Mathf.MoveTowards(c.handsUp, 1f, dt * 4.5f);
            c.cower = Mathf.MoveTowards(c.cower, 0f, dt * 3f);
            // Back away a little, away from him (just enough to get clear).
            if (d < 22f * U && since < ShutArc)
            {
                float back = 1.4f * c.scale;
                float bx = -dx / d, bz = -dz / d;
                float tx = c.pos.x + bx * back * dt, tz = c.pos.z + bz * back * dt;
                // Each axis is tested on its own so they slide along a wall instead of stopping
                // dead.
                if (WalkerFree(tx, c.pos.z, c.pos.y, true)) c.pos.x = tx;
                if (WalkerFree(c.pos.x, tz, c.pos.y, true)) c.pos.z = tz;
                c.pos.y = SwingCityBoxes.StreetSurfaceHeightAt(c.pos.x, c.pos.z);
            }
        }
        else                                    // cowering (knees give, hunched), facing him
        {
            c.cower = Mathf.MoveTowards(c.cower, 1f, dt * 5f);
            c.handsUp = Mathf.MoveTowards(c.handsUp, 0f, dt * 3f);
            // Posted ones go fully down; laid ones further than the rest.
            c.crouch = Mathf.MoveTowards(c.crouch, c.posted ? 1f : (c.laid ? 0.8f : 0.55f), dt * 6f);
        }

        // Things to say: from time to time while it's on.
        if (since < 0.4f && Time.time >= c.aimNext)
        {
            c.aimNext = Time.time + 2.4f + Random.value * 1.6f;
            if (c.woman)
            {
                // Women plead in their own voice when those clips are in the
                // build; otherwise a gasp now and then.
                if (WomenPlead()) SayWoman(c, c.aimMode == 1 ? HandsMore[c.aimLine++ % HandsMore.Length] : CowerLines[(c.id + (++c.aimLine)) % CowerLines.Length], true);
                else if (Random.value < 0.5f) SwingSfx.CivGasp(ChestOf(c));
            }
            else if (c.aimMode == 1) Say(c, HandsMore[c.aimLine++ % HandsMore.Length], true);
            else Say(c, CowerLines[(c.id + (++c.aimLine)) % CowerLines.Length], true);
        }
        return true;
    }

    /// <summary>Where a sound from this one carries from (their chest).</summary>
    static Vector3 ChestOf(Civ c) => (c.chest.sqrMagnitude > 0f ? c.chest / U : (c.pos / U + Vector3.up * 1.3f));

    /// <summary>His lines, rate-limited so the street does not talk over itself.</summary>
    static void Say(Civ c, string line, bool his)
    {
        float now = Time.time;
        if (now - _aimVoiceAt < (his ? 0.5f : 1.2f)) return;
        _aimVoiceAt = now;
        SwingSfx.SceneTake("aim_civ_" + line, 1 + ((c.id & 0x7fffffff) % 3), ChestOf(c), 1.5f, 10f);
    }

    /// <summary>How widely the city knows his name, 0..1: nobody at level 1,
    /// everyone at <see cref="FameFullAt"/>. A <see cref="FameTest"/> above 0 pins it.</summary>
    public static float NameShare =>
        FameTest > 0f ? FameTest : Mathf.Clamp01((SwingGoals.Level - 1f) / Mathf.Max(1f, FameFullAt - 1f));

    /// <summary>Once a frame: where he is, how fast he moves, whether there is
    /// trouble about him, and what the street thinks of him.</summary>
    void PrepareFame(float dt)
    {
        // Last frame's fan count caps new fans this frame, since this frame's count is only built
        // during FameStep.
        _fansWas = _fansNow;
        _fansNow = 0;
        _fansAdded = 0;
        _fameS = 0f;
        if (!_playerT) return;
        Vector3 pl = _playerT.position * U;
        // Speed in metres per second; a near-zero dt gives 0 rather than a blow-up.
        _fameSpeed = dt > 0.0001f ? (pl - _famePos).magnitude / U / dt : 0f;
        _famePos = pl;
        float ax = _alertX - pl.x, az = _alertZ - pl.z;
        float alertReach = TroubleWithin * U;
        // An alert within 45 m of him, or his gun out, counts as trouble and clears all renown
        // reactions.
        _fameTrouble = _alertT > 0f && ax * ax + az * az < alertReach * alertReach;
        _fameTrouble |= _gunOut;
        if (!FameOn || _fameTrouble || SwingDriver.Active || SwingDriver.Transitioning || SwingAircraft.Piloting
            || SwingBoats.AtHelm || SwingPlayerDamage.Dead || SwingCutscene.Playing
            || SwingHomeScreen.HudSuppressed || SwingCharacterEditor.Active) return;
        float record = SwingMorality.Record;
        // Renown is signed: a good record gives positive _fameS, a bad one negative; below
        // FameFromMeter in size it stays 0.
        if (Mathf.Abs(record) >= FameFromMeter) _fameS = record * NameShare;
    }

    /// <summary>One bystander's part in his renown; returns true while it holds
    /// them in place, turned to him with the phone up.</summary>
    bool FameStep(Civ c, float dt)
    {
        float dx = _famePos.x - c.pos.x, dy = _famePos.y - c.pos.y, dz = _famePos.z - c.pos.z;
        float d2 = dx * dx + dy * dy + dz * dz;
        float reach = FameReach * U;
        // Trouble ends any renown reaction at once, without a scare.
        if (_fameTrouble && c.fameMode != 0) { c.fameMode = 0; c.watchT = 0f; return false; }
        if (c.fameMode == 0)
        {
            if (c.posted) return false;
            if (d2 > reach * reach)
            {
                // The gap between reach and 1.41 reach keeps them from rolling again and again at
                // the edge.
                if (d2 > reach * reach * 2f) c.fameRolled = false;   // well clear: may notice him again later
                return false;
            }
            if (c.fameRolled || _fameS == 0f) return false;
            c.fameNext -= dt;
            if (c.fameNext > 0f) return false;
            // Checked every 0.4–0.9 s per person rather than every frame, to space out the
            // line-of-sight ray casts.
            c.fameNext = 0.4f + Random.value * 0.5f;
            if (!SwingWitness.Clear(c.pos / U + Vector3.up * 1.6f, _famePos / U + Vector3.up)) return false;
            // One roll per approach: seen but not chosen, they won't notice him again until well
            // clear.
            c.fameRolled = true;
            // Chance to notice equals |_fameS|, so 0.3 means about three in ten.
            if (Random.value > Mathf.Abs(_fameS)) return false;
            Notice(c, Mathf.Sqrt(d2) / U);
            if (c.fameMode == 0) return false;
        }
        c.fameT -= dt;
        if (c.fameT <= 0f || d2 > reach * reach * 2f)
        {
            // Only a stare that runs its course turns to flight; walking off out of range just
            // ends it.
            bool scared = c.fameMode == 3 && c.fameT <= 0f;
            c.fameMode = 0;
            c.watchT = 0f;
            if (scared) ScareOff(c);
            return false;
        }
        if (c.fameMode == 2)    // a fan: walks up to a photographer's distance and films
        {
            _fansNow++;
            float flat = Mathf.Sqrt(dx * dx + dz * dz);
            // Directly underneath him there is no direction, so the gap is measured along whatever
            // falls out.
            if (flat < 0.001f) flat = 1f;
            // The watch spot sits fameGap short of him on the line from them to him.
            float wx = _famePos.x - dx / flat * c.fameGap, wz = _famePos.z - dz / flat * c.fameGap;
            c.watchPos = new Vector3(wx, SwingCityBoxes.StreetSurfaceHeightAt(wx, wz), wz);
            c.watchAt = _famePos;
            c.watchT = 0.25f;
            // The 15 band is in scaled units, so filming starts once roughly at their distance.
            if (Mathf.Abs(flat - c.fameGap) < 15f) c.filmWant = 1f;
            return false;
        }
        // Stop where they are, turn to him, phone up.
        c.moveSpeed += (0f - c.moveSpeed) * Mathf.Min(1f, dt * 5f);
        float diff = Mathf.Repeat(Mathf.Atan2(dx, dz) - c.facing + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
        c.facing += diff * Mathf.Min(1f, dt * 4f);
        c.walkPhase = Mathf.Repeat(c.walkPhase + dt * 0.35f, 1f);
        c.filmWant = 1f;
        return true;
    }

    /// <summary>He has been recognized at <paramref name="metres"/>. Well liked:
    /// they stop and look, and a few near ones come over to film. Disliked: near
    /// ones flee, farther ones stare a moment first.</summary>
    void Notice(Civ c, float metres)
    {
        if (_fameS > 0f)
        {
            // Only near, on about his level, and while he is not moving fast can they walk over.
            bool canCome = metres < 22f && Mathf.Abs(_famePos.y - c.pos.y) / U < 5f && _fameSpeed < 9f;
            // Under 3.6 m they always become fans; farther only while under the fan cap.
            if (metres < 3.6f || (canCome && _fansWas + _fansAdded < FameFansMost && Random.value < 0.7f))
            {
                _fansAdded++;
                c.fameMode = 2;
                c.fameT = 9f + Random.value * 8f;
                c.fameGap = (3.6f + Random.value * 3f) * U;
            }
            else
            {
                c.fameMode = 1;
                c.fameT = 3.5f + Random.value * 4.5f;
            }
            if (Random.value < 0.25f)
                SwingTactics.BarkCiv(c.chest.sqrMagnitude > 0f ? c.chest : c.pos + Vector3.up * 8.7f, "watch", c.woman);
            return;
        }
        // A disliked player up close is fled at once; farther off they stare first.
        if (metres < 14f) { ScareOff(c); return; }
        c.fameMode = 3;
        c.fameT = 0.8f + Random.value * 1.6f;
    }

    void ScareOff(Civ c)
    {
        c.fearHim = true;
        c.panicT = Mathf.Max(c.panicT, 3f + Random.value * 3f);
        c.routePanic = true;
        FleePoint(c);
        if (Random.value < DuckChance) SwingSfx.Scream(ChestOf(c), c.woman);
    }

    /// <summary>Raises or puts away the phone in the right hand, pointed at him,
    /// with a short flash now and then.</summary>
    void StepPhone(Civ c, float dt)
    {
        // filmWant must be re-set each frame by FameStep or a gun reaction, or the phone lowers.
        float want = (c.isDead || c.state == "ragdoll") ? 0f : c.filmWant;
        c.filmWant = 0f;
        c.filmPose = Mathf.MoveTowards(c.filmPose, want, dt * 3f);
        // Shown only past ShutArc of the raise and with a right wrist to hold it.
        bool show = c.filmPose > ShutArc && c.mesh != null && c.mesh.Rig.BoneWristR != null;
        if (!show)
        {
            if (c.phone && c.phone.gameObject.activeSelf)
            {
                c.phone.gameObject.SetActive(false);
                c.flash.gameObject.SetActive(false);
            }
            return;
        }
        if (!c.phone) MakePhone(c);
        if (!c.phone.gameObject.activeSelf)
        {
            c.phone.gameObject.SetActive(true);
            // A random first flash delay so phones raised together don't flash together.
            c.flashAt = Time.time + Random.value * 1.5f;
        }
        Vector3 wrist = c.mesh.Rig.BoneWristR.position;
        Vector3 aim = (_famePos / U + Vector3.up * 1.2f - wrist).normalized;
        Quaternion rot = Quaternion.LookRotation(aim, Vector3.up);
        Vector3 at = wrist + aim * 0.1f;
        c.phone.SetPositionAndRotation(at, rot);
        // A brief flash, then a pause; none when scared of him or filming his gun.
        bool flash = c.fameMode != 3 && c.gunMode != 4 && Time.time >= c.flashAt;
        // Each flash lasts 0.07 s, then 1–3.5 s pass before the next.
        if (flash && Time.time >= c.flashAt + 0.07f)
        {
            c.flashAt = Time.time + 1f + Random.value * 2.5f;
            flash = false;
        }
        if (c.flash.gameObject.activeSelf != flash) c.flash.gameObject.SetActive(flash);
        if (flash) c.flash.SetPositionAndRotation(at + rot * new Vector3(0.025f, 0.075f, 0.02f), rot);
    }

    /// <summary>The phone and its flash, built on first use and left hidden.</summary>
    void MakePhone(Civ c)
    {
        // Materials are shared across all phones and built once.
        if (!_phoneMat) _phoneMat = MatFor(0x101216, 0.3f);
        if (!_flashMat)
        {
            Shader shader = Shader.Find("Swing/Emissive");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            _flashMat = new Material(shader) { name = "PhoneFlash" };
            _flashMat.SetColor("_Color", Color.white * 8f);
        }
        c.phone = Part(c.root, "Phone", SwingPrimitives.Cube, _phoneMat, new Vector3(0.1f, 0.19f, 0.014f) * U, Vector3.zero);
        c.flash = Part(c.root, "PhoneFlash", SwingPrimitives.Sphere, _flashMat, Vector3.one * 0.13f * U, Vector3.zero);
        // Small props casting no shadows keep shadow cost down in crowds.
        foreach (Transform t in new[] { c.phone, c.flash })
            t.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        c.phone.gameObject.SetActive(false);
        c.flash.gameObject.SetActive(false);
    }

    public static bool GunOutNow => _gunOut;

    /// <summary>Once a frame: whether his gun is out (aimed, scoped or just
    /// drawn) or carried low, whether he just fired, and the scans that follow.</summary>
    void PrepareGun(float dt)
    {
        if (!_playerT) { _gunOut = _gunLow = false; return; }
        float now = Time.time;
        _gunHim = _playerT.position * U;
        // The gunner lookup is throttled to once a second of real time, so it works while paused
        // or slowed.
        if (_gunner == null && Time.unscaledTime >= _gunnerFindAt)
        {
            _gunnerFindAt = Time.unscaledTime + 1f;
            _gunner = Object.FindFirstObjectByType<SwingGunner>();
        }
        bool inHand = _gunner != null && SwingGunner.GunInHand;
        // The first sighting seeds the previous state so an already-held gun doesn't count as just
        // drawn.
        if (!_gunHandKnown && _gunner != null)
        {
            _gunHandKnown = true;
            _gunHandWas = inHand;
            _gunWeaponWas = _gunner.Current;
        }
        // Just drawn, swapping, or a different weapon: counts as out for a moment.
        if (inHand && _gunHandKnown && (!_gunHandWas || _gunner.IsSwapping || _gunner.Current != _gunWeaponWas))
            _gunDrawnAt = now;
        _gunHandWas = inHand;
        if (_gunner != null) _gunWeaponWas = _gunner.Current;
        // Out means aimed past half, scoped, or drawn within GunDrawnFor.
        bool raised = inHand && (_gunner.AimBlend > 0.5f || _gunner.Scoped || now - _gunDrawnAt < GunDrawnFor);
        bool excused = SwingAimThreat.Blocked || SwingRangeMission.Running || SwingGunRange.Holds(_playerT.position);
        _gunOut = !excused && (raised || (SwingDriver.Active && SwingDriveBy.Drawn > 0.5f));
        _gunLow = !excused && inHand && !_gunOut;
        if (_gunOut) _gunOutAt = now;
        // Each shot is handled once; excused shots are consumed without a reaction.
        if (_aimShotAt > _gunHeardAt)
        {
            _gunHeardAt = _aimShotAt;
            if (!excused) GunHeard();
        }
        // Once the gun has been away for GunForgetAfter, everyone may react anew.
        if (_gunRollsLive && !_gunOut && now - _gunOutAt > GunForgetAfter)
        {
            _gunRollsLive = false;
            for (int i = 0; i < _civs.Count; i++) _civs[i].gunRolled = false;
        }
        // Tokens refill at GunReactsPerSecond but never above 3 by refill alone; a higher level is
        // kept.
        _gunTokens = Mathf.Min(Mathf.Max(3f, _gunTokens), _gunTokens + dt * GunReactsPerSecond);
        if (now >= _gunLogAt && _gunStares + _gunBacks + _gunAways + _gunFilms + _gunRuns + _gunGlances > 0)
        {
            _gunLogAt = now + 5f;
            Debug.Log("[SWING] gun out · the street took it in: " + _gunStares + " stared, " + _gunBacks + " stepped back, "
                + _gunAways + " walked away, " + _gunFilms + " filmed, " + _gunRuns + " ran (a shot), "
                + _gunGlances + " glanced (carried low)");
            _gunStares = _gunBacks = _gunAways = _gunFilms = _gunRuns = _gunGlances = 0;
        }
        // Low and out are exclusive; a low gun gets glances only.
        if (_gunLow) { ScanGlance(); return; }
        if (!_gunOut) return;
        ScanStreet();
        ScanPublic(now);
    }

    /// <summary>A gun carried low: some of those near look at it a moment and
    /// carry on.</summary>
    void ScanGlance()
    {
        int n = _civs.Count;
        if (n == 0) return;
        float reach2 = GlanceReach * U * GlanceReach * U;
        // Cleared at 4× reach (16× squared) so a glance isn't repeated at the edge.
        float clear2 = 16f * reach2;
        for (int k = 0; k < GunScanPerFrame && k < n; k++)
        {
            // The cursor carries across frames so a few a frame cover the whole crowd in turn.
            _gunScan = (_gunScan + 1) % n;
            Civ c = _civs[_gunScan];
            float dx = _gunHim.x - c.pos.x, dz = _gunHim.z - c.pos.z;
            float d2 = dx * dx + dz * dz;
            if (c.gunGlanced)
            {
                if (d2 > clear2) c.gunGlanced = false;
                continue;
            }
            if (!GunCan(c) || d2 > reach2 || Mathf.Abs(_gunHim.y - c.pos.y) > 3f * U) continue;
            c.gunGlanced = true;
            // Half (by id, stable) only register it and carry on.
            if (Frac01(c.id * 0.6133f + 0.21f) > 0.5f) continue;
            c.lookT = Mathf.Max(c.lookT, 1.1f);
            c.idleT = Mathf.Max(c.idleT, 0.3f);
            _gunGlances++;
        }
    }

    /// <summary>Free to react to his gun: walking a route, standing, and not
    /// already taken up by anything else.</summary>
    static bool GunCan(Civ c) =>
        c.routeActive && c.state == "stand" && !c.isDead && !c.seated && !c.posted && !c.mark && !c.carried
        && c.doing == null && c.aimMode == 0 && c.gunMode == 0 && c.panicT <= 0.02f && c.dodgeCarT <= 0f
        && !c.wasHeld && c.netOwnT <= 0f && c.root != null && c.root.gameObject.activeSelf;

    /// <summary>A raised gun: those in reach who can see it take it in, a few a
    /// frame within the token budget.</summary>
    void ScanStreet()
    {
        int n = _civs.Count;
        if (n == 0) return;
        float reach = GunReach * U;
        float reach2 = reach * reach;
        // Cleared again at twice the reach.
        float clear2 = 4f * reach2;
        Vector3 gun = _gunHim / U + Vector3.up * 1.4f;
        int rays = 0, rolled = 0;
        for (int k = 0; k < GunScanPerFrame && k < n; k++)
        {
            // At most two reactions and GunRaysPerFrame line checks a frame, and none without a
            // token.
            if (_gunTokens < 1f || rays >= GunRaysPerFrame || rolled >= 2) break;
            _gunScan = (_gunScan + 1) % n;
            Civ c = _civs[_gunScan];
            float dx = _gunHim.x - c.pos.x, dz = _gunHim.z - c.pos.z;
            float d2 = dx * dx + dz * dz;
            if (c.gunRolled)
            {
                if (d2 > clear2) c.gunRolled = false;
                continue;
            }
            if (!GunCan(c) || d2 > reach2 || Mathf.Abs(_gunHim.y - c.pos.y) > 8f * U) continue;
            float metres = Mathf.Sqrt(d2) / U;
            // Beyond 5 m only those more or less facing him see it.
            if (metres > 5f && Mathf.Abs(Mathf.DeltaAngle(c.facing * Mathf.Rad2Deg, Mathf.Atan2(dx, dz) * Mathf.Rad2Deg)) > 100f) continue;
            // The ray is counted even if blocked, since the cost is spent.
            rays++;
            if (!SwingWitness.Clear(c.pos / U + Vector3.up * 1.6f, gun)) continue;
            c.gunRolled = true;
            _gunRollsLive = true;
            _gunTokens--;
            rolled++;
            GunNotice(c, metres);
        }
    }

    /// <summary>The scene's own actors that react to a drawn gun, a few every
    /// tenth of a second.</summary>
    void ScanPublic(float now)
    {
        if (now < _gunPublicAt) return;
        _gunPublicAt = now + 0.1f;
        List<SwingActor> all = SwingActor.All;
        int n = all.Count;
        if (n == 0) return;
        Vector3 him = _gunHim / U;
        Vector3 gun = him + Vector3.up * 1.5f;
        // Actors' positions are unscaled, so reach is not multiplied by U here.
        float reach2 = GunReach * GunReach;
        for (int k = 0; k < 4 && k < n; k++)
        {
            _gunPublic = (_gunPublic + 1) % n;
            SwingActor actor = all[_gunPublic];
            if (actor == null || !actor.GunReacts) continue;
            Vector3 feet = actor.Feet;
            float dx = feet.x - him.x, dz = feet.z - him.z;
            if (dx * dx + dz * dz > reach2 || Mathf.Abs(feet.y - him.y) > 8f) continue;
            if (SwingWitness.Clear(actor.Head, gun)) actor.GunSeen(gun, false);
        }
    }

    /// <summary>He fired: up to sixteen calm ones within <see cref="HearReach"/> run.</summary>
    void GunHeard()
    {
        float reach2 = HearReach * U * HearReach * U;
        // Capped at sixteen runners per shot.
        for (int ran = 0, i = 0; i < _civs.Count && ran < 16; i++)
        {
            Civ c = _civs[i];
            if (!c.routeActive || c.state != "stand" || c.isDead || c.seated || c.posted || c.mark || c.carried
                || c.netOwnT > 0f || c.aimMode != 0 || c.panicT > 0.6f || c.root == null || !c.root.gameObject.activeSelf) continue;
            float dx = c.pos.x - _gunHim.x, dz = c.pos.z - _gunHim.z;
            if (dx * dx + dz * dz > reach2) continue;
            ran++;
            c.gunMode = 0;
            // Marked so the scan does not hand them a second reaction.
            c.gunRolled = true;
            _gunRollsLive = true;
            c.fameMode = 0;
            c.watchT = 0f;
            c.filmWant = 0f;
            AimBolt(c, false);
            _gunRuns++;
        }
    }

    /// <summary>Someone saw the raised gun at <paramref name="metres"/>: they
    /// stare, step back, walk off, or (farther away, more so the better known he
    /// is) film it. Soon after a shot they run instead.</summary>
    void GunNotice(Civ c, float metres)
    {
        float now = Time.time;
        c.fameMode = 0;
        c.watchT = 0f;
        c.filmWant = 0f;
        c.idleT = 0f;
        c.duckT = 0f;
        // A shot within 3 s turns any notice into flight.
        if (now - _aimShotAt < 3f)
        {
            c.gunMode = 0;
            AimBolt(c, Random.value < DuckChance);
            _gunRuns++;
            return;
        }
        // A stable per-person roll, so the same bystander tends to the same choice.
        float roll = Frac01(c.id * 0.5793f + 0.37f);
        // Filming only from 12 m, 8% at no renown up to 25% at full.
        float film = metres >= 12f ? 0.08f + 0.17f * NameShare : 0f;
        int pick;   // 1 stare, 2 step back, 3 walk off, 4 film
        if (metres < 7f) pick = roll < 0.55f ? 3 : roll < 0.85f ? 2 : 1;
        else if (metres < 15f) pick = roll < 0.3f ? 3 : roll < 0.5f ? 2 : roll < 0.5f + film ? 4 : 1;
        else pick = roll < film ? 4 : roll < film + 0.25f ? 3 : 1;
        c.flinch = Mathf.Max(c.flinch, metres < 10f ? 0.55f : 0.3f);
        // Varies per person and slowly over time for durations and line picks.
        float r = Frac01(c.id * 0.271f + now * 0.013f);
        switch (pick)
        {
            case 1:
                c.gunMode = 1;
                c.gunT = 1.4f + r * 2.4f;
                _gunStares++;
                if (Random.value < 0.3f) SayGun(c, r < 0.6f ? 0 : 1);
                break;
            case 2:
                c.gunMode = 2;
                c.gunT = 0.9f + r * 0.7f;
                _gunBacks++;
                if (Random.value < 0.45f) SayGun(c, r < 0.5f ? 2 : 0);
                break;
            case 4:
                c.gunMode = 4;
                c.gunT = 3f + r * 4f;
                _gunFilms++;
                break;
            default:
                GunWalkOff(c);
                _gunAways++;
                if (Random.value < 0.2f) SayGun(c, r < 0.5f ? 3 : 2);
                break;
        }
    }

    /// <summary>Leaves at a walk, away from him: the flee point becomes the
    /// route's exit.</summary>
    void GunWalkOff(Civ c)
    {
        c.gunMode = 3;
        c.gunT = 0.8f;
        // FleePoint is run as if afraid only to get a direction; the fear flag is put back.
        bool feared = c.fearHim;
        c.fearHim = true;
        FleePoint(c);
        c.fearHim = feared;
        c.hasFlee = false;
        // Ending the route sends them to the exit, now the flee point, at a walk.
        c.routeIndex = c.route != null ? c.route.Length : 0;
        c.routeExit = c.fleeTarget;
        c.hasExit = true;
        c.crossIndex = -1;
        c.kerbT = 0f;
    }

    void GunEnd(Civ c)
    {
        c.gunMode = 0;
        c.lookT = 1.2f;
        c.idleT = 0.4f;
    }
}
}
