/*
 * Runs the per-frame flight of seagull flocks. Fly drives one flock's state machine: Scatter and
 * Travel lead to Circle or Kite, Circle to Land, Land to Float or Perched, and Leave ends with the
 * flock marked gone. It then steers every bird, and FlyIt turns that steering into banked gliding
 * and flapping. When a circling flock has nowhere to go, WanderOn, Resettle and Climb choose its
 * next target, and DriftRally moves a wandering flock's rally point along the coast. Kite holds
 * hovering birds near their hover point until PeelOff sends them back to circling. The flock timer
 * f.t is zeroed at every state change made here, and the timed checks measure from that moment.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingSeagulls : MonoBehaviour, SwingAnimals.IFlock, SwingAnimals.IFlockDrawn, SwingAnimals.IFlockApart
    {
        /// <summary>one flock's flight this frame: state changes, calls, and every bird's steering.</summary>
        private void Fly(Flock f, Vector3 player, float dt)
        {
            // Scattering turns into circling once 1.8 s have passed since the scatter began.
            if (f.state == State.Scatter && f.t > 1.8f)
            {
                f.state = State.Circle;
                f.t = 0f;
            }

            if (f.state == State.Travel)
            {
                // A flock bound for a kite hover switches to Kite within 9 flat and 6 vertical of
                // the hover point. For example, 8 across and 5 up qualifies, while 8 across and 7
                // up does not. The return skips this frame's bird steering, so the birds are next
                // moved under Kite.
                if (f.toKite)
                {
                    Vector3 rel = Flat(f.c - f.hover);
                    if (rel.magnitude < 9f && Mathf.Abs(f.c.y - f.hover.y) < 6f)
                    {
                        f.state = State.Kite;
                        f.t = 0f;
                        // kiteUntil is the moment the hover ends on its own, between ScareFast and
                        // 70 s from now. Kite peels the flock off once Time.time passes it.
                        f.kiteUntil = Time.time + Random.Range(ScareFast, 70f);
                        f.callAt = Time.time + Random.Range(2f, 8f);
                        for (int i = 0; i < f.birds.Count; i++)
                        {
                            f.birds[i].kite = true;
                        }

                        return;
                    }
                }
                else if (f.t > 1.5f)
                {
                    Vector3 rel = Flat(f.c - f.dest);
                    if (rel.magnitude < 45f)
                    {
                        f.state = State.Circle;
                        f.t = 0f;
                        f.circleFor = f.wander ? Random.Range(40f, 90f) : Random.Range(4f, 8f);
                    }
                }
            }

            // A flock that already has a destination goes down to land once its circling time has
            // run out.
            if (f.state == State.Circle && f.hasDest && f.t > f.circleFor)
            {
                f.state = State.Land;
                f.t = 0f;
            }

            // A flock with no destination retries at most every 2 s, paced by nextTry. Wanderers
            // choose a new move; the others land only if Resettle finds a site for the whole
            // flock, and otherwise keep circling and try again 2 s later.
            if (f.state == State.Circle && !f.hasDest && f.t > f.circleFor && Time.time >= f.nextTry)
            {
                f.nextTry = Time.time + 2f;
                if (f.wander)
                {
                    WanderOn(f, player);
                }
                else
                {
                    f.want = f.birds.Count;
                    if (Resettle(f, player))
                    {
                        f.state = State.Land;
                        f.t = 0f;
                    }
                }
            }

            // Only wandering flocks that are circling have their rally point crept along the
            // coast.
            if (f.wander && f.state == State.Circle)
            {
                DriftRally(f, dt);
            }

            if (f.state == State.Leave)
            {
                Vector3 rel = Flat(f.c - player);
                // A leaving flock is dropped once it is over 400 flat from the player and not
                // Seen, or after 60 s in any case. The return skips all bird work for it.
                if ((rel.magnitude > 400f && !Seen(f.c)) || f.t > 60f)
                {
                    f.gone = true;
                    return;
                }
            }

            // 8100 is 90 squared, so only flocks within 90 of _eye call. callAt only moves on
            // while the flock is that close, so a flock coming into range calls at once. A random
            // bird is picked, and only an airborne one that passes Heard makes the sound.
            if (Time.time >= f.callAt)
            {
                Vector3 rel = f.c - _eye;
                if (rel.sqrMagnitude < 8100f && f.birds.Count > 0)
                {
                    f.callAt = Time.time + Random.Range(2f, 6f);
                    Bird c = f.birds[Random.Range(0, f.birds.Count)];
                    if (c.airborne && Heard(c.pos, 90f, 25f))
                    {
                        // A pending alarm plays once and is then cleared. The fifth argument is
                        // 1/size clamped to 0.92–1.1: size 1.2 gives 0.83, which is raised to
                        // 0.92, and any size of 0.5 or less gives 2, which is capped at 1.1.
                        if (f.alarm)
                        {
                            f.alarm = false;
                            SwingSfx.Animal("gull_alarm", c.pos, 1f, 16f, Mathf.Clamp(1f / Mathf.Max(0.5f, c.size), 0.92f, 1.1f), -1f);
                        }
                        else
                        {
                            SwingSfx.GullCall(c.pos);
                        }
                    }
                }
            }

            // landed counts birds already down plus those that touch down this frame. When it
            // equals the flock count, the Land state is finished after the loop.
            int landed = 0;
            for (int i = 0; i < f.birds.Count; i++)
            {
                Bird b = f.birds[i];
                // Landed birds only ease their pose through Settle and get no flight steering.
                if (b.landed)
                {
                    landed++;
                    Settle(b, dt);
                    continue;
                }

                Species sp = _sp[b.sp];

                // Grounded or floating birds wait until the flock timer passes their own launchAt,
                // which staggers the take-off. Each bird becomes airborne once.
                if (!b.airborne)
                {
                    if (f.t < b.launchAt)
                    {
                        continue;
                    }

                    b.airborne = true;
                    // flaps limits the take-off flap sound to two per flock, and only within 25 of
                    // _eye (625 is 25 squared). The third argument is 1 for the first sound and
                    // 0.75 for the second.
                    if (f.flaps < 2)
                    {
                        // Only the ones the player could hear: distant flocks stay silent.
                        Vector3 rel = b.pos - _eye;
                        if (rel.sqrMagnitude < 625f && Heard(b.pos, 25f, 8f))
                        {
                            f.flaps++;
                            SwingSfx.Animal("gull_flap", b.pos, f.flaps == 1 ? 1f : 0.75f, 6f, Mathf.Clamp(1f / Mathf.Max(0.5f, b.size), 0.92f, 1.1f), 0.1f);
                        }
                    }

                    // A bird with a take-off run starts along runDir at 1.2. Any other bird jumps
                    // away from the threat at 2.5–4 flat and 2.5–3.8 up, plus up to 0.6 of random.
                    // If it sits almost on the threat (flat distance under 0.1), outward gives the
                    // direction instead.
                    if (b.run > 0f)
                    {
                        b.vel = b.runDir * 1.2f;
                    }
                    else
                    {
                        Vector3 away = Flat(b.pos - f.threat);
                        away = away.sqrMagnitude > 0.01f ? away.normalized : f.outward;
                        b.vel = away * Random.Range(2.5f, 4f) + Vector3.up * Random.Range(2.5f, 3.8f) + Random.insideUnitSphere * 0.6f;
                    }
                }

                if (b.run > 0f)
                {
                    // take-off run across the water before it lifts off
                    b.run -= dt;
                    // bob goes from 0 to 1 as run counts down. For example, runLen 1 and run 0.5
                    // give bob 0.5, so the bird rides 0.0875 above floatH, scaled by size. Speed
                    // grows by 7 per second up to half of MaxSpeed, and height follows Water.
                    float bob = 1f - Mathf.Clamp01(b.run / Mathf.Max(0.05f, b.runLen));
                    float tspd = Mathf.Min(MaxSpeed * 0.5f, new Vector2(b.vel.x, b.vel.z).magnitude + 7f * dt);
                    b.vel = b.runDir * tspd;
                    b.pos += b.vel * dt;
                    b.pos.y = Water(b.pos.x, b.pos.z) + (sp.floatH + bob * bob * 0.35f) * b.size;
                    // When the run ends, the bird lifts at 2.4 upward and flaps for 1.2–2 s. The
                    // continue below also skips the shared move at the loop's end, so a running
                    // bird moves only once per frame.
                    if (b.run <= 0f)
                    {
                        b.run = 0f;
                        b.floating = false;
                        b.vel.y = 2.4f;
                        b.flapFor = Random.Range(1.2f, 2f);
                    }
                    continue;
                }

                b.floating = false;
                Vector3 steer = Vector3.zero;

                // keep station: in close formation the odd bird ends up where another one's going, so push off
                if (f.state != State.Land && f.t > 0.5f)
                {
                    // Flocking applies except while landing and during the first 0.5 s after a
                    // state change. _near and _nearD are scratch arrays shared by every bird, so
                    // they are cleared for each one. They are filled by insertion sort with the
                    // closest airborne, unlanded flockmates: a closer bird shifts the later
                    // entries down one place and drops the last. Their length sets how many
                    // neighbours count.
                    int nearN = 0;
                    for (int j = 0; j < _near.Length; j++)
                    {
                        _near[j] = null;
                        _nearD[j] = float.MaxValue;
                    }

                    for (int j = 0; j < f.birds.Count; j++)
                    {
                        Bird o = f.birds[j];
                        if (o == b || !o.airborne || o.landed)
                        {
                            continue;
                        }

                        Vector3 rel = o.pos - b.pos;
                        float d = rel.sqrMagnitude;
                        for (int s = 0; s < _near.Length; s++)
                        {
                            if (d < _nearD[s])
                            {
                                for (int u = _near.Length - 1; u > s; u--)
                                {
                                    _near[u] = _near[u - 1];
                                    _nearD[u] = _nearD[u - 1];
                                }

                                _near[s] = o;
                                _nearD[s] = d;
                                break;
                            }
                        }
                    }

                    Vector3 sep = Vector3.zero, avg = Vector3.zero, cen = Vector3.zero;
                    float weight = 0f;
                    // Entries fill from the front, so the first null ends the list. Separation
                    // pushes away from any neighbour nearer than 2.8, growing linearly as it
                    // nears: at d 1.4 the push is 0.5 along the line. Birds at the same spot (d at
                    // most 0.0001) are skipped so there is no division by zero. Leaders weigh 3 in
                    // the heading average and the centre, and the rest weigh 1.
                    for (int s = 0; s < _near.Length; s++)
                    {
                        Bird o = _near[s];
                        if (o == null)
                        {
                            break;
                        }

                        nearN++;
                        Vector3 rel = o.pos - b.pos;
                        float d = Mathf.Sqrt(_nearD[s]);
                        if (d < 2.8f && d > 0.0001f)
                        {
                            sep -= (rel / d) * ((2.8f - d) / 2.8f);
                        }

                        float w = o.leader ? 3f : 1f;
                        avg += (o.vel.sqrMagnitude > 0.01f ? o.vel.normalized : Vector3.zero) * w;
                        cen += o.pos * w;
                        weight += w;
                    }

                    // Alignment steers toward the weighted mean heading. Cohesion pulls toward the
                    // weighted centre with a gain that rises from 0.25 to 1.35 as that centre gets
                    // 10 away. For example, a centre 5 away gives app 0.5, gain 0.8 and a pull of
                    // 4. Leaders align weakly (1.5 against 4), so followers shape themselves
                    // around them.
                    if (nearN > 0)
                    {
                        cen /= weight;
                        Vector3 heading = b.vel.sqrMagnitude > 0.01f ? b.vel.normalized : f.outward;
                        Vector3 ali = avg.normalized - heading;
                        Vector3 coh = cen - b.pos;
                        float app = Mathf.Clamp01(coh.magnitude / 10f);
                        steer += sep * 10f + ali * (b.leader ? 1.5f : 4f) + coh * (0.25f + 1.1f * app);
                    }
                }

                // aim scales how hard a bird chases the flock target. It is full for leaders and
                // for every bird while scattering, and 0.35 for followers, so neighbour steering
                // dominates for them.
                float aim = b.leader || f.state == State.Scatter ? 1f : 0.35f;

                if (f.state == State.Land)
                {
                    Vector3 seat = Seat(b);
                    Vector3 rel = seat - b.pos;
                    float km = rel.magnitude;
                    // Touchdown happens within 0.15 of Seat(b). The bird stops dead and levels its
                    // bank, floats if it came down wet, and a dry one gets a small dip kick scaled
                    // by its species k.
                    if (km < 0.15f)
                    {
                        b.landed = true;
                        b.airborne = false;
                        b.vel = Vector3.zero;
                        b.bank = 0f;
                        b.settle = true;
                        b.floating = b.wet;
                        b.flapFor = 0f;
                        if (!b.wet)
                        {
                            b.dipV += 0.28f * sp.k; // a little bob on touchdown; the spring takes over from there
                        }

                        // lands limits landing sounds to two per flock, and only within 20 of _eye
                        // (400 is 20 squared).
                        if (f.lands < 2)
                        {
                            Vector3 lrel = b.pos - _eye;
                            if (lrel.sqrMagnitude < 400f && Heard(b.pos, 20f, 6f))
                            {
                                f.lands++;
                                if (b.wet)
                                {
                                    SwingSfx.Animal("duck_splash", b.pos, 0.55f, 4f, 1.08f, 0.1f);
                                }
                                else
                                {
                                    SwingSfx.Animal("gull_land", b.pos, 0.85f, 4f, 1f, 0.1f);
                                }
                            }
                        }

                        // The bird then turns to its slot yaw, with act 2 lasting 0.9–1.6 s.
                        b.act = 2;
                        b.turnTo = b.slotYaw;
                        b.actT = 0f;
                        b.actLen = Random.Range(0.9f, 1.6f);
                        landed++;
                        continue;
                    }

                    // flare is 0 beyond 3.4 and rises to 1 at 0.4 or closer, so km 1.9 gives 0.5.
                    // The aim point sits fh above the seat: 0.35 per unit of distance on dry land,
                    // capped at 3, or 0.18 on water, capped at 2. This makes the bird come down
                    // from above.
                    b.flare = 1f - Mathf.Clamp01((km - 0.4f) / 3f);
                    float fh = b.wet ? Mathf.Clamp(km * 0.18f, 0f, 2f) : Mathf.Clamp(km * 0.35f, 0f, 3f);
                    rel = seat + Vector3.up * fh - b.pos;
                    // Homing speed is 1.3 times the distance, kept between 1 and MaxSpeed.
                    // Flocking steer fades to nothing within 8 of the seat, the total is capped at
                    // 18, and bank eases to level at 150 degrees per second.
                    Vector3 hom = rel.normalized * Mathf.Clamp(km * 1.3f, 1f, MaxSpeed);
                    steer = steer * Mathf.Clamp01(km / 8f) + (hom - b.vel) * 2f;
                    steer = Vector3.ClampMagnitude(steer, 18f);
                    b.vel += steer * dt;
                    b.bank = Mathf.MoveTowards(b.bank, 0f, 150f * dt);
                    // While flaring past 0.05, flapping is held on at 0.3 s. Otherwise any flap
                    // under way runs down.
                    if (b.flare > 0.05f)
                    {
                        b.flapFor = 0.3f;
                    }
                    else if (b.flapFor > 0f)
                    {
                        b.flapFor -= dt;
                    }
                }
                else
                {
                    Vector3 rel;
                    // Leaving birds head straight for the rally point at Cruise. Travelling birds
                    // head for it flat at Cruise, using Vector3.forward when right above it, and
                    // close half the height gap per second.
                    if (f.state == State.Leave)
                    {
                        rel = f.rally - b.pos;
                        steer += (rel.normalized * Cruise - b.vel) * (1.2f * aim);
                        FlyIt(b, f, steer, dt);
                    }
                    else if (f.state == State.Travel)
                    {
                        Vector3 towards = new Vector3(f.rally.x - b.pos.x, 0f, f.rally.z - b.pos.z);
                        Vector3 want = (towards.sqrMagnitude > 0.01f ? towards.normalized : Vector3.forward) * Cruise;
                        want.y = (f.rally.y - b.pos.y) * 0.5f;
                        steer += (want - b.vel) * (1.2f * aim);
                        FlyIt(b, f, steer, dt);
                    }
                    else
                    {
                        // Every other state orbits the rally point. The tangent is perpendicular
                        // to the flat radial, and the sign of circleDir picks the way round.
                        rel = b.pos - f.rally;
                        rel.y = 0f;
                        float d = rel.magnitude;
                        Vector3 radial = d > 0.001f ? rel / d : Vector3.right;
                        Vector3 tangent = Vector3.Cross(Vector3.up, radial) * f.circleDir;
                        // Each bird keeps its own ring within ±5 of radius, taken from its seed's
                        // fractional part. With radius 30 and seed 2.8, the fraction 0.8 gives a
                        // slot of 33. Half the radial gap is added, so at d 28 the bird wants 2.5
                        // outward.
                        float slot = f.radius + (Mathf.Repeat(b.seed, 1f) - 0.5f) * 10f;

                        Vector3 want = tangent * Cruise + radial * (slot - d) * 0.5f;
                        want.y = (f.rally.y - b.pos.y) * 0.5f;

                        // Scattering adds 5 away from the threat, or along outward when sitting
                        // right on it, plus 3 upward.
                        if (f.state == State.Scatter)
                        {
                            Vector3 outDir = b.pos - f.threat;
                            outDir.y = 0f;
                            want += (outDir.sqrMagnitude > 0.01f ? outDir.normalized : f.outward) * 5f + Vector3.up * 3f;
                        }

                        steer += (want - b.vel) * (1.2f * aim);
                        FlyIt(b, f, steer, dt);
                    }
                }

                // Outside landing, a bird below Floor gets extra upward speed of 10 times its
                // depth per second, like a soft spring. Being 2 below adds 20 per second.
                if (f.state != State.Land)
                {
                    float floor = Floor(f, b);
                    if (b.pos.y < floor)
                    {
                        b.vel.y += (floor - b.pos.y) * 10f * dt;
                    }
                }

                // Every flying bird that reaches this point moves exactly once this frame.
                b.pos += b.vel * dt;
            }

            // Once the whole flock is down, it floats on a water site or perches elsewhere. Its
            // destination is cleared, and its dwell time and next call are set.
            if (f.state == State.Land && landed == f.birds.Count)
            {
                f.state = f.site == Site.Water ? State.Float : State.Perched;
                f.t = 0f;
                f.hasDest = false;
                f.dwellUntil = Time.time + Dwell(f);
                f.callAt = Time.time + Random.Range(2f, 8f);
            }
        }

        /// <summary>fly the bird: bank into the turning acceleration, nose follows the path, flap when you have to.</summary>
        private void FlyIt(Bird b, Flock f, Vector3 steer, float dt)
        {
            // The heading is the flat velocity, falling back to flat outward and then to
            // Vector3.forward when both are near zero.
            Vector3 v = b.vel;
            Vector3 flatV = new Vector3(v.x, 0f, v.z);
            Vector3 hd = flatV.sqrMagnitude > 0.01f ? flatV.normalized : new Vector3(f.outward.x, 0f, f.outward.z).normalized;
            if (hd.sqrMagnitude < 0.5f)
            {
                hd = Vector3.forward;
            }

            Vector3 right = Vector3.Cross(Vector3.up, hd);
            // Sideways steer sets the bank as atan(lateral/9.81), limited to ±45 degrees and
            // reached at 110 degrees per second. The turn rate is 9.81·tan(bank)/speed, so lateral
            // 9.81 gives a 45-degree bank, and at speed 10 that is about 56 degrees per second.
            // Below speed 0.5 the bird does not turn.
            float bank = Mathf.Clamp(Mathf.Atan2(Vector3.Dot(steer, right), 9.81f) * Mathf.Rad2Deg, -45f, 45f);
            b.bank = Mathf.MoveTowards(b.bank, bank, 110f * dt);
            float turn = 9.81f * Mathf.Tan(b.bank * Mathf.Deg2Rad);
            bool flapping = b.flapFor > 0f;
            float spd = flatV.magnitude;
            // Forward steer nudges the target speed by 0.3 per unit, clamped to MinSpeed–MaxSpeed.
            // Speed is reached at 4 per second while flapping and 2 while gliding.
            float want = Mathf.Clamp(Cruise + Vector3.Dot(steer, hd) * 0.3f, MinSpeed, MaxSpeed);
            spd = Mathf.MoveTowards(spd, want, (flapping ? 4f : 2f) * dt);
            Vector3 dir = Quaternion.AngleAxis((spd > 0.5f ? turn / spd : 0f) * Mathf.Rad2Deg * dt, Vector3.up) * hd;
            // The vertical target is v.y plus half of steer.y, kept between -5 and a ceiling. The
            // ceiling is 3 while flapping (4 when scattering) and lift minus 0.45 while gliding,
            // approached at 6 per second.
            float ceil = flapping ? (f.state == State.Scatter ? 4f : 3f) : f.lift - 0.45f;
            float wantY = Mathf.Clamp(v.y + steer.y * 0.5f, -5f, ceil);
            float vy = Mathf.MoveTowards(v.y, wantY, 6f * dt);
            b.vel = dir * spd + Vector3.up * vy;

            if (flapping)
            {
                b.flapFor -= dt;
                return;
            }

            // A new flap burst of 0.8–2 s starts when the bird needs to climb with little lift or
            // drops near MinSpeed. Otherwise routine flaps come on the nextFlap timer, spaced 1.6
            // times wider for wanderers.
            if ((steer.y > 1.2f && vy < 0.3f && f.lift < 0.8f) || spd < MinSpeed + 0.7f)
            {
                b.flapFor = Random.Range(0.8f, 2f);
            }
            else if (Time.time >= b.nextFlap)
            {
                b.flapFor = Random.Range(0.5f, 1.4f);
                b.nextFlap = Time.time + Random.Range(4f, 12f) * (f.wander ? 1.6f : 1f);
            }
        }

        /// <summary>another go at settling: a random kind of site near the rally point.</summary>
        private bool Resettle(Flock f, Vector3 player)
        {
            // Site odds are roof 45%, ground 30%, water 15% and rail 10%, so r 0.8 picks water. If
            // the chosen site fails, water and then rails are tried out to 170 with no cone. On
            // success the found patch becomes the destination.
            float r = Random.value;
            Site site = r < 0.45f ? Site.Roof : r < 0.75f ? Site.Ground : r < 0.9f ? Site.Water : Site.Rail;
            float cos = _viewOk ? _cosHalf : -2f;
            // keep to the view cone when it's known, else anywhere; water and rails take them from further off
            if (PlaceAt(f, site, f.rally, player, 0f, 130f, cos, 18f, f.birds.Count) || PlaceAt(f, Site.Water, f.rally, player, 0f, 170f, -2f, 18f, f.birds.Count) || PlaceAt(f, Site.Rail, f.rally, player, 0f, 170f, -2f, 18f, f.birds.Count))
            {
                f.hasDest = true;
                f.dest = f.patch;
                return true;
            }

            return false;
        }

        /// <summary>a loitering flock's next move: settle somewhere, climb to a roof, or change its circuit along the coast.</summary>
        private void WanderOn(Flock f, Vector3 player)
        {
            // The climb is still running, so the decision waits 5 s.
            if (f.climbing)
            {
                f.circleFor = f.t + 5f; // still climbing: ask again shortly
                return;
            }

            // The single draw r decides the move. Under 0.3 the flock tries to settle, but only
            // after 50 s aloft and with fewer than 9 flocks sitting. Between 0.3 and 0.55 it tries
            // Climb. If r is under 0.3 but the conditions fail, it skips Climb and goes straight
            // to a new circuit.
            float r = Random.value;
            int sitting = 0;
            for (int i = 0; i < _flocks.Count; i++)
            {
                if (Sits(_flocks[i]))
                {
                    sitting++;
                }
            }

            // a group that's been up for a while goes back down if there's anywhere it fits (capped on how many flocks sit)
            if (r < 0.3f && f.t > 50f && sitting < 9)
            {
                f.want = f.birds.Count;
                // Roofs get 60% and ground 40%, with water as the fallback. A found site sends the
                // flock to Land directly with no circling first, and it stops wandering.
                Site site = UnityEngine.Random.value < 0.6f ? Site.Roof : Site.Ground;
                if (PlaceAt(f, site, f.rally, player, 0f, 150f, _viewOk ? _cosHalf : -2f, 18f, f.birds.Count) || PlaceAt(f, Site.Water, f.rally, player, 0f, 180f, -2f, 18f, f.birds.Count))
                {
                    f.wander = false;
                    f.hasDest = true;
                    f.dest = f.patch;
                    f.lift = 0.3f; // not much climb, just gliding down onto the perch, no circle first
                    f.state = State.Land;
                    f.t = 0f;
                    return;
                }
            }
            else if (r < 0.55f && Climb(f))
            {
                f.circleFor = f.t + Random.Range(25f, 45f);
                return;
            }

            // A new coastal circuit re-rolls rally height above _promTop, offshore distance,
            // radius and lift. circleFor counts from the current timer, so the next decision comes
            // ScareFast–45 s later.
            f.rallyY = _promTop + Random.Range(MaxSpeed, 45f);
            f.offshore = Random.Range(ScareFast, 80f);
            f.radius = Random.Range(22f, 40f);
            f.lift = Random.Range(0.6f, 1f);
            if (Random.value < 0.3f)
            {
                f.drift = -f.drift; // now and then the other way round the coast
            }

            f.circleFor = f.t + Random.Range(ScareFast, 45f);
        }

        /// <summary>climb to the tallest roof in front within reach of the rally point, circling over the sea beside it.</summary>
        private bool Climb(Flock f)
        {
            IReadOnlyList<SwingCityBoxes.Box> boxes = SwingCityBoxes.Boxes;
            int pick = -1;
            float picked = 35f;
            // Only boxes listed in _front are scanned, and indices beyond Boxes are skipped. The
            // tallest one above 35 and no higher than ViewMax (in top/U) within 170 flat of the
            // rally point wins. A tie keeps the earlier one, since a box must be strictly taller.
            for (int k = 0; k < _front.Count; k++)
            {
                int i = _front[k];
                if (i >= boxes.Count)
                {
                    continue;
                }

                SwingCityBoxes.Box bb = boxes[i];
                float topU = bb.top / U;
                if (topU <= picked || topU > ViewMax)
                {
                    continue;
                }

                Vector3 have = new Vector3(bb.x / U, 0f, bb.z / U);
                if (FlatSq(have - f.rally) > 170f * 170f)
                {
                    continue;
                }

                picked = topU;
                pick = i;
            }

            if (pick < 0)
            {
                return false;
            }

            // The rally point moves out to sea from the nearest coast by half the larger footprint
            // side plus radius plus 8. With half 10 and radius 30 that is 48. The target height is
            // 8–25 above the roof, and lift 2.2 lets the birds gain it.
            SwingCityBoxes.Box box = boxes[pick];
            Vector3 c = new Vector3(box.x / U, 0f, box.z / U);
            float dist;
            int coast = CoastNear(c.x, c.z, out dist);
            float half = 0.5f * Mathf.Max(box.w, box.d) / U;
            f.radius = Random.Range(24f, 34f);
            Vector3 p = c + V3(_out[coast], 0f) * (half + f.radius + 8f);
            f.rally = new Vector3(p.x, f.rally.y, p.z);
            f.rallyY = picked + Random.Range(8f, 25f);
            f.lift = 2.2f;
            f.climbing = true;
            f.climbUntil = Time.time + Random.Range(25f, 45f);
            f.coast = coast;
            Roofs(f, c, f.rally);
            return true;
        }

        /// <summary>the loitering flock creeping along the coast, over the sea a little way off the cliffs.</summary>
        private void DriftRally(Flock f, float dt)
        {
            // While climbing, the rally point rises toward rallyY at 2.5 per second until
            // climbUntil. The flock then rejoins the coast at the nearest segment, keeping its
            // current offshore distance within ScareFast–80.
            if (f.climbing)
            {
                f.rally.y = Mathf.MoveTowards(f.rally.y, f.rallyY, 2.5f * dt);
                if (Time.time < f.climbUntil)
                {
                    return;
                }

                f.climbing = false; // back to cruising the coast
                f.lift = 0.7f;
                f.rallyY = _promTop + Random.Range(MaxSpeed, 40f);
                float dc;
                f.driftI = CoastNear(f.rally.x, f.rally.z, out dc);
                f.driftT = 0f;
                f.offshore = Mathf.Clamp(dc, ScareFast, 80f);
                return;
            }

            // driftT runs from 0 to 1 along coast segment driftI. Dividing by the segment length,
            // at least 1, gives a steady world speed: drift 3 on a 30-long segment adds 0.1 per
            // second. It wraps around both ends, one segment per frame.
            float seg = Mathf.Max(1f, Vector2.Distance(_coast[f.driftI], _coast[(f.driftI + 1) % _n]));
            f.driftT += f.drift * dt / seg;
            if (f.driftT > 1f)
            {
                f.driftT -= 1f;
                f.driftI = (f.driftI + 1) % _n;
            }
            else if (f.driftT < 0f)
            {
                f.driftT += 1f;
                f.driftI = (f.driftI - 1 + _n) % _n;
            }

            // The rally point sits offshore along the outward normal at that coast point, with
            // height easing at 2 per second. patch, coast and outward follow it, and Roofs is
            // refreshed after it has moved more than 60 from roofsAt.
            Vector2 p = CoastAt(f.driftI, f.driftT) + OutAt(f.driftI, f.driftT) * f.offshore;
            f.rally.x = p.x;
            f.rally.z = p.y;
            f.rally.y = Mathf.MoveTowards(f.rally.y, f.rallyY, 2f * dt);
            f.coast = f.driftI;
            f.patch = f.rally;
            f.outward = V3(_out[f.driftI], 0f);
            if (FlatSq(Flat(f.rally) - f.roofsAt) > 60f * 60f)
            {
                Roofs(f, f.rally, f.rally);
            }
        }

        /// <summary>a kiting flock hangs about its hover point until it's startled or tires of it.</summary>
        private void Kite(Flock f, Vector3 player, Vector3 pv, bool shot, float dt)
        {
            // startled by a close player, a moving one nearby, or a shot from close range
            float near = Mathf.Sqrt(NearestSq(f, player));
            // The player counts as moving at over 9 flat speed or over 12 overall. The flock is
            // scared by a player within 12, a moving one within ScareFast, or a shot within 70 of
            // the flock. Being scared or running out of time hands the flock to PeelOff.
            bool moved = new Vector2(pv.x, pv.z).magnitude > 9f || pv.magnitude > 12f;
            bool scared = near < 12f || (moved && near < ScareFast) || (shot && (f.c - player).sqrMagnitude < 70f * 70f);
            if (scared || Time.time > f.kiteUntil)
            {
                PeelOff(f, player, scared);
                return;
            }

            for (int i = 0; i < f.birds.Count; i++)
            {
                Bird b = f.birds[i];
                // Each bird's wobble sums sines at unrelated rates, phased by its life and seed,
                // so birds drift out of step. A damped spring pulls it toward hover plus kiteOff
                // plus wobble, with acceleration capped at MinSpeed+0.5.
                float t = Time.time * b.life + b.seed * 10f;
                Vector3 wobble = new Vector3(Mathf.Sin(t * 0.37f) + 0.5f * Mathf.Sin(t * 1.13f), 0.6f * Mathf.Sin(t * 0.51f + 1.3f), Mathf.Cos(t * 0.29f) + 0.4f * Mathf.Sin(t * 0.97f)) * 0.8f;
                Vector3 want = (f.hover + b.kiteOff + wobble) - b.pos;
                Vector3 steer = want * 2.2f - b.vel * 2f;
                b.vel += Vector3.ClampMagnitude(steer, MinSpeed + 0.5f) * dt;
                // Speed bleeds off at 4 per second but is never cut below MinSpeed−2.
                b.vel = Vector3.ClampMagnitude(b.vel, Mathf.Max(MinSpeed - 2f, b.vel.magnitude - 4f * dt));
                b.pos += b.vel * dt;
                b.kite = true;
                // Hovering flaps are short, 0.3–0.8 s, every 4–11 s.
                if (b.flapFor > 0f)
                {
                    b.flapFor -= dt;
                }
                else if (Time.time >= b.nextFlap)
                {
                    b.flapFor = Random.Range(0.3f, 0.8f);
                    b.nextFlap = Time.time + Random.Range(4f, 11f);
                }
            }

            // Calls come every 6–14 s. The timer advances even when Heard fails.
            if (Time.time >= f.callAt && f.birds.Count > 0)
            {
                f.callAt = Time.time + Random.Range(6f, 14f);
                Bird a = f.birds[Random.Range(0, f.birds.Count)];
                if (Heard(a.pos, 70f, 20f))
                {
                    SwingSfx.GullCall(a.pos);
                }
            }
        }

        private void PeelOff(Flock f, Vector3 from, bool scared)
        {
            // The departure heading mixes upwind at 0.6 and seaward at 0.8, falling back to
            // seaward if they cancel. Each bird leaves at 6 with a slight drop, and scared birds
            // flap for 1.2 s.
            Vector2 downwind = WindFrom();
            Vector3 upwind = new Vector3(-downwind.x, 0f, -downwind.y);
            Vector3 coastalway = V3(_out[f.coast], 0f); // out to sea from this stretch of coast
            Vector3 offhead = upwind * 0.6f + coastalway * 0.8f;
            offhead = offhead.sqrMagnitude > 0.01f ? offhead.normalized : coastalway;
            f.toKite = false;
            for (int i = 0; i < f.birds.Count; i++)
            {
                Bird b = f.birds[i];
                b.kite = false;
                b.vel = offhead * 6f + Vector3.down * 0.5f;
                b.flapFor = scared ? 1.2f : 0f;
            }

            // The flock then circles 5–10 s with no destination and no wandering, so Fly's
            // no-destination branch looks for a site through Resettle. The rally point lies
            // seaward and upwind, no lower than 8 above _promTop.
            f.threat = scared ? from : f.c - coastalway * 10f; // scared: away from the player; calmly: out to sea
            f.rally = f.c + coastalway * Random.Range(ScareFast, 40f) + upwind * Random.Range(10f, 30f); // out over the sea
            f.rally.y = Mathf.Max(f.c.y - 2f, _promTop + 8f);
            f.radius = Random.Range(16f, 26f);
            f.state = State.Circle;
            f.t = 0f;
            f.hasDest = false;
            f.wander = false;
            f.circleFor = Random.Range(5f, 10f);
            f.lift = 0.6f;
            PickLeaders(f);
            Roofs(f, f.c, f.rally);
            if (scared && Heard(f.c, 60f, 18f))
            {
                SwingSfx.GullCall(f.c);
            }
        }

        /// <summary>ease a landed bird level and round to the heading it's turning to, the head leading the turn.</summary>
        private void Settle(Bird b, float dt)
        {
            // Each 1−exp(−dt·k) factor closes the same share of the gap per second at any frame
            // rate. At dt 1/60 with k 6, that is about 9.5% per frame.
            b.pitch = Mathf.LerpAngle(b.pitch, 0f, 1f - Mathf.Exp(-dt * 6f));
            b.roll = Mathf.Lerp(b.roll, 0f, 1f - Mathf.Exp(-dt * 6f));
            // The body yaw reaches turnTo through SmoothDamp (0.32 s, capped at RaftMax). The head
            // turns toward the remaining gap, clamped to ±50, so it leads the turn and re-centres
            // as the body catches up.
            b.yaw = Mathf.SmoothDampAngle(b.yaw, b.turnTo, ref b.yawV, 0.32f, RaftMax, dt);
            b.headYaw = Mathf.LerpAngle(b.headYaw, Mathf.Clamp(Mathf.DeltaAngle(b.yaw, b.turnTo), -50f, 50f), 1f - Mathf.Exp(-dt * 5f));
            b.headPitch = Mathf.LerpAngle(b.headPitch, 0f, 1f - Mathf.Exp(-dt * 6f));
        }

        /// <summary>stride length of a walking gull, from its species, size and pace.</summary>
        private float GullStride(Bird b)
        {
            // Stride grows with species k and size and shrinks with life. For example, k 1, size 1
            // and life 1 give about 0.167, and life must not be zero.
            return 0.1f * _sp[b.sp].k * b.size / (0.6f * b.life);
        }
    }
}
