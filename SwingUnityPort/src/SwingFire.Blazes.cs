/*
 * Spreads heat from a point and runs every active fire until it goes out. HeatAround finds what
 * lies within a radius and hands each kind of thing to its own routine. Breakables and street
 * props build up heat in the _kindled dictionaries until it reaches 1, then catch. Bodies catch at
 * once. Each lit thing becomes a Blaze in _blazes, keyed in _blazeOf so nothing burns twice at
 * once. StepBlazes advances every blaze on each call, and a burning object calls HeatAround again,
 * which is how fire spreads. Burnt bodies wait in _burnt until they are gone, and their charred
 * paint fades out over 45 seconds through _cooling.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingFire
    {
        /// <summary>Heat stirs every flammable thing nearby and sets it smouldering. The bodies
        /// in the heat come from the near lists, which are refreshed on a short throttle.</summary>
        private void HeatAround(Vector3 at, float radius, float heat, bool player)
        {
            // The near lists read further down are only as fresh as the last Gather, so a body
            // that has just walked in can be missed for up to 0.2 s.
            if (Time.time >= _gatherAt)
            {
                _gatherAt = Time.time + 0.2f;
                Gather();
            }

            // At most as many colliders as _cols holds are returned, and any beyond that are
            // ignored for this call. Triggers are included so trigger-only colliders can also take
            // heat.
            int n = Physics.OverlapSphereNonAlloc(at, radius, _cols, Env, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Collider c = _cols[i];
                if (c == null)
                {
                    continue;
                }
                // A collider that belongs to a car or truck is resolved first. Such a collider
                // never reaches the breakable or prop checks below, because every vehicle branch
                // ends in continue.
                SwingTraffic.Car car = CarOf(c.transform);
                if (car != null && car.truck != null && car.truck.army)
                {
                    SwingArmyTrucks.Flame(car.truck);
                    continue;
                }
                // A stock car without a truck takes 12% of the heat through SwingCarFire. A
                // non-army truck is skipped here because HeatTrucks below heats trucks from the
                // same centre and radius.
                if (car == null || car.truck == null)
                {
                    // Stock vehicles too — also the path that spreads a fire between two cars.
                    if (car != null)
                    {
                        SwingCarFire.Heat(car, heat * 0.12f, player);
                        continue;
                    }
                    // A helicopter takes the heat of its own.
                    SwingHeliDamage hh = SwingHeliDamage.Of(c);
                    // When the collider is neither a car nor a helicopter, it falls through to the
                    // breakable and prop checks.
                    if (hh != null)
                    {
                        hh.Heat(heat * 0.12f, player);
                        continue;
                    }
                }
                else
                {
                    continue;
                }
                // A breakable wins over a street prop on the same hierarchy. A prop is only
                // kindled when it has a burnable part.
                SwingBreakable b = c.GetComponentInParent<SwingBreakable>();
                if (b != null)
                {
                    Kindle(b, heat, player);
                    continue;
                }
                SwingStreetProp p = c.GetComponentInParent<SwingStreetProp>();
                if (p != null && p.burnable != null)
                {
                    KindleProp(p, heat, player);
                }
            }

            // Aircraft, trucks and boats are found by their own systems rather than the overlap,
            // each taking 12% of the heat. For example, heat 0.45 hands them 0.054.
            SwingAircraft.HeatNear(at, radius, heat * 0.12f, player);
            HeatTrucks(at, radius, heat * 0.12f, player);
            SwingBoats.HeatNear(at, radius, heat * 0.12f, player);

            // The radius is padded by 0.3 before squaring, so people just outside the sphere still
            // catch. For example, radius 1 gives r2 = 1.69, a reach of 1.3.
            float r2 = (radius + 0.3f) * (radius + 0.3f);
            for (int i = 0; i < _nearCivs.Count; i++)
            {
                // Positions are divided by U to bring them into the same units as at. The point is
                // then lowered by 0.5 so the distance is taken nearer the body's middle than the
                // chest.
                if ((_nearCivs[i].chest / U + Vector3.down * 0.5f - at).sqrMagnitude < r2)
                {
                    BurnCiv(_nearCivs[i], player);
                }
            }
            for (int i = 0; i < _nearOpps.Count; i++)
            {
                if ((_nearOpps[i].N[1].pos / U + Vector3.down * 0.5f - at).sqrMagnitude < r2)
                {
                    BurnOpp(_nearOpps[i], player);
                }
            }

            if (player)
            {
                // Only heat the player caused can light actors. BurnActor rejects non-player heat
                // as well.
                for (int i = 0; i < _nearActors.Count; i++)
                {
                    if (_nearActors[i] != null && (_nearActors[i].Body + Vector3.down * 0.5f - at).sqrMagnitude < r2)
                    {
                        BurnActor(_nearActors[i], player);
                    }
                }
            }

            if (_nearRival != null
                && (_nearRival.ChestPos / U + Vector3.down * 0.5f - at).sqrMagnitude < r2)
            {
                BurnRival(_nearRival, player);
            }

            // Gore corpses too. Set alight they cook to char over their own time.
            for (int i = 0; i < _nearAnimals.Count; i++)
            {
                // Only gore bodies that are There are tested, and they use Middle without the
                // downward offset the people get.
                if (_nearAnimals[i] != null && _nearAnimals[i].There
                    && (_nearAnimals[i].Middle - at).sqrMagnitude < r2)
                {
                    BurnAnimal(_nearAnimals[i], player);
                }
            }

            if (SwingAnimals.Flocks.Count > 0)
            {
                SwingAnimals.FireOnFlocks(at, at, radius, player);
            }

            // The player is tested at the motor's position raised by PuffSize, and is skipped
            // while Fireproof.
            if (!Fireproof && _motor != null
                && (_motor.transform.position + Vector3.up * PuffSize - at).sqrMagnitude < r2)
            {
                BurnPlayer();
            }
        }

        /// <summary>How readily a piece of stuff takes light: heat times this adds up
        /// until it reaches 1 and the stuff catches.</summary>
        private static float Flammable(SwingBreakable.Stuff s)
        {
            // The returned rate multiplies each dose of heat. For example, a burning box's 0.45
            // lights foliage in one dose (1.17), but wood needs three: 0.45, 0.9, 1.35.
            switch (s)
            {
                case SwingBreakable.Stuff.Soft:
                    return PuffMore;
                case SwingBreakable.Stuff.Foliage:
                    return 2.6f;
                case SwingBreakable.Stuff.Wood:
                    return 1.0f;
                default:
                    return 0;          // the rest does not burn
            }
        }

        /// <summary>
        /// Adds heat to a breakable and turns it into a Stuff blaze once the summed heat reaches 1.
        /// Its blaze length grows with the size of its renderer.
        /// </summary>
        private void Kindle(SwingBreakable stuff, float heat, bool player)
        {
            if (stuff == null)
            {
                return;
            }
            float rate = Flammable(stuff.stuff);
            // Anything already in _blazeOf is skipped, so an object keeps at most one blaze and
            // gathers no more heat while burning.
            if (rate <= 0 || _blazeOf.ContainsKey(stuff))
            {
                return;
            }
            // A missing entry reads as 0, so the first dose starts the sum from zero.
            _kindled.TryGetValue(stuff, out float h);
            h += heat * rate;
            _kindled[stuff] = h;
            if (h < 1)
            {
                return;
            }
            // The sum is dropped before the renderer check. A breakable with no renderer therefore
            // has its heat thrown away and must start again from zero.
            _kindled.Remove(stuff);
            Renderer rend = stuff.GetComponentInChildren<Renderer>();
            if (rend == null)
            {
                return;
            }
            // Scale is the bounds' diagonal. For example, a scale of 2 gives wood 14 + 20 = 34 s,
            // soft 6 + 10 = 16 s and anything else, such as foliage, 4 + 8 = 12 s.
            float scale = rend.bounds.size.magnitude;
            float dur = stuff.stuff == SwingBreakable.Stuff.Wood ? 14 + 10 * scale
                : stuff.stuff == SwingBreakable.Stuff.Soft ? 6 + 5 * scale
                : 4 + 4 * scale;
            Blaze b = new Blaze { kind = Kind.Stuff, stuff = stuff, box = rend, at = Time.time,
                left = dur, total = dur, player = player };
            _blazes.Add(b);
            // Keyed by the breakable itself, which is what the ContainsKey guard above checks on
            // later calls.
            _blazeOf[stuff] = b;
            Catch(rend.bounds.center);
        }

        /// <summary>
        /// Works like Kindle for street props. It uses the prop's burnStuff for the rate and its
        /// burnable part for the renderer, and also tells the prop it is alight.
        /// </summary>
        private void KindleProp(SwingStreetProp p, float heat, bool player)
        {
            if (p == null || p.burnable == null || _blazeOf.ContainsKey(p))
            {
                return;
            }
            float rate = Flammable(p.burnStuff);
            if (rate <= 0)
            {
                return;   // a prop that does not burn
            }
            // Once more than 256 props hold partial heat, all their sums are wiped. Each of them
            // then needs its full dose again.
            if (_kindledProps.Count > 256)
            {
                _kindledProps.Clear();   // bounded; the accumulation is timing only
            }
            _kindledProps.TryGetValue(p, out float h);
            h += heat * rate;
            _kindledProps[p] = h;
            if (h < 1)
            {
                return;
            }
            _kindledProps.Remove(p);
            Renderer rend = p.burnable.GetComponentInChildren<Renderer>();
            // A prop with a hidden renderer does not catch, and its summed heat was already
            // removed above.
            if (rend == null || !rend.enabled)
            {
                return;
            }
            float scale = rend.bounds.size.magnitude;
            float dur = p.burnStuff == SwingBreakable.Stuff.Wood ? 14 + 10 * scale
                : p.burnStuff == SwingBreakable.Stuff.Soft ? 6 + 5 * scale
                : 4 + 4 * scale;
            Blaze b = new Blaze { kind = Kind.Stuff, prop = p, box = rend, at = Time.time,
                left = dur, total = dur, player = player };
            _blazes.Add(b);
            _blazeOf[p] = b;
            // Alight is paired with BurntOut, which StepBlazes calls when this blaze runs out.
            p.Alight();
            Catch(rend.bounds.center);
        }

        /// <summary>
        /// Gives the transform that a Stuff blaze burns on. It returns null when neither a
        /// breakable nor a prop is set, and StepBlazes then ends that blaze.
        /// </summary>
        private static Transform Burner(SwingFire.Blaze b)
        {
            return b.stuff != null ? b.stuff.transform
                : b.prop != null ? b.prop.burnable
                : null;
        }

        /// <summary>
        /// Lights a bystander at once, with no heat sum. A civ that has no root, or is already
        /// burning, is ignored.
        /// </summary>
        private void BurnCiv(SwingBystanders.Civ c, bool player)
        {
            if (c == null || _blazeOf.ContainsKey(c) || c.root == null)
            {
                return;
            }
            // The player's own fire does not light a body the player is carrying.
            if (player && SwingCarry.OnHim(c))
            {
                return;
            }
            // When the host owns people's fires, only a burn it declared lights one here.
            if (SwingNet.PeopleFireIsHosts && !_netBurn)
            {
                return;
            }
            // Total is how long the civ runs burning before it falls, 4 to 6.5 s. Left adds
            // another 10 to 14 s, so the blaze lasts 14 to 20.5 s in dry weather.
            Blaze b = new Blaze { kind = Kind.Civ, civ = c, at = Time.time,
                total = UnityEngine.Random.Range(4f, 6.5f), player = player };
            b.left = b.total + UnityEngine.Random.Range(10f, 14f);
            b.pts = CivPoints(c);
            b.rig = c.mesh != null ? c.mesh.Rig : null;
            _blazes.Add(b);
            _blazeOf[c] = b;
            // Panic is raised to at least 8 s, never lowered, and the civ is put on its panic
            // route.
            c.panicT = Mathf.Max(c.panicT, 8);
            c.routePanic = true;
            SwingSfx.CivScream(c.chest / U);
            Catch(c.chest / U);
            // Only ids 0 to 239 are announced over the network. Any other civ burns locally
            // without a message.
            if (c.id >= 0 && c.id < 240)
            {
                SwingNet.PersonAlight(0, c.id);
            }
        }

        /// <summary>
        /// Applies a burn another machine declared. Only a live bystander whose id still
        /// matches, or an opponent within range, is lit; any other id is dropped.
        /// </summary>
        public static void NetBurn(int kind, int id)
        {
            // With no SwingFire running, or a negative id, the declared burn is dropped.
            if (_it == null || id < 0)
            {
                return;
            }
            // While this flag is set, the host-owned gate in BurnCiv and BurnOpp lets the burn
            // through. The finally block clears it on every exit, including the early returns.
            _netBurn = true;
            try
            {
                if (kind == 0)
                {
                    SwingBystanders b = SwingBystanders.Instance;
                    if (b == null || id >= b.Civs.Count)
                    {
                        return;
                    }
                    SwingBystanders.Civ c = b.Civs[id];
                    // The id must still be the civ's own and its route active. This keeps a reused
                    // or idle slot from catching fire. The burn is never credited to the player.
                    if (c != null && c.id == id && c.routeActive)
                    {
                        _it.BurnCiv(c, false);
                    }
                }
                else if (kind == 1)
                {
                    SwingOpponentDirector d = SwingOpponentDirector.Live;
                    // Any other kind value lights nothing.
                    if (d != null && id < d.Opponents.Count)
                    {
                        _it.BurnOpp(d.Opponents[id], false);
                    }
                }
            }
            finally
            {
                _netBurn = false;
            }
        }

        /// <summary>
        /// The points that burn: the rig's bones when the rig is built, otherwise the
        /// body parts.
        /// </summary>
        private static Transform[] CivPoints(SwingBystanders.Civ c)
        {
            // A rig that exists but is not built yet falls back to the body parts.
            SwingProceduralRig rig = c.mesh != null ? c.mesh.Rig : null;
            if (rig != null && rig.RigBuilt)
            {
                return new Transform[] { rig.BoneUpperBody, rig.BoneHead, rig.BoneElbowL,
                    rig.BoneElbowR, rig.BoneKneeL, rig.BoneKneeR, rig.BoneLumbar };
            }
            // The fallback gives six points, one fewer than the rig's seven, which has no lumbar.
            return new Transform[] { c.body, c.head, c.armL, c.armR, c.legL, c.legR };
        }

        /// <summary>
        /// Lights a living opponent. Its blaze ends by death timing rather than by a fixed length.
        /// </summary>
        private void BurnOpp(SwingOpponent o, bool player)
        {
            if (o == null || _blazeOf.ContainsKey(o) || o.Dead)
            {
                return;
            }
            if (player && SwingCarry.OnHim(o))
            {
                return;
            }
            // When the host owns people's fires, only a burn it declared lights one here.
            if (SwingNet.PeopleFireIsHosts && !_netBurn)
            {
                return;
            }
            // Total 99 and left 999 keep the opponent burning until it dies. StepBlazes then
            // resets left to 9 to 13 s. The hp snapshot lets a later rise in health show that it
            // recovered.
            Blaze b = new Blaze { kind = Kind.Opp, opp = o, at = Time.time, player = player,
                total = 99f, left = 999f, hp = o.health };
            _blazes.Add(b);
            _blazeOf[o] = b;
            Catch(o.N[1].pos / U);
            // Unlike BurnCiv, this announces every opponent burn, whatever index ManIndex returns.
            SwingNet.PersonAlight(1, SwingNet.ManIndex(o));
        }

        /// <summary>
        /// Lights an actor only for player fire, only when it Takes damage and only when it is not
        /// being carried.
        /// </summary>
        private void BurnActor(SwingActor x, bool player)
        {
            if (x == null || !player || _blazeOf.ContainsKey(x) || !x.Takes || SwingCarry.OnHim(x))
            {
                return;
            }
            Blaze b = new Blaze { kind = Kind.Actor, actor = x, at = Time.time,
                total = UnityEngine.Random.Range(4f, 6.5f), player = player };
            b.left = b.total + UnityEngine.Random.Range(10f, 14f);
            // The actor's own procedural skeleton, when it is built.
            SwingProceduralRig rig = x.Rig;
            // Without a built rig, pts stays unset here.
            if (rig != null && rig.RigBuilt)
            {
                b.pts = new Transform[] { rig.BoneUpperBody, rig.BoneHead, rig.BoneElbowL,
                    rig.BoneElbowR, rig.BoneKneeL, rig.BoneKneeR, rig.BoneLumbar };
            }
            b.rig = rig;
            _blazes.Add(b);
            _blazeOf[x] = b;
            if (!x.Down)
            {
                SwingSfx.CivScream(x.Body);
            }
            Catch(x.Body);
        }

        /// <summary>The nearby rival burns like any other body, through the same limb
        /// points.</summary>
        private void BurnRival(SwingRival rv, bool player)
        {
            // Lit by any fire, player or not, while the rival Takes damage.
            if (rv == null || _blazeOf.ContainsKey(rv) || !rv.Takes)
            {
                return;
            }
            Blaze b = new Blaze { kind = Kind.Rival, rival = rv, at = Time.time,
                total = UnityEngine.Random.Range(4f, 6.5f), player = player };
            b.left = b.total + UnityEngine.Random.Range(10f, 14f);
            SwingProceduralRig rig = rv.Rig;
            if (rig != null && rig.RigBuilt)
            {
                b.pts = new Transform[] { rig.BoneUpperBody, rig.BoneHead, rig.BoneElbowL,
                    rig.BoneElbowR, rig.BoneKneeL, rig.BoneKneeR, rig.BoneLumbar };
            }
            b.rig = rig;
            _blazes.Add(b);
            _blazeOf[rv] = b;
            if (!rv.Down)
            {
                SwingSfx.CivScream(rv.ChestPos / U);
            }
            Catch(rv.ChestPos / U);
        }

        /// <summary>
        /// Lets other systems, such as a bomb or a shooting, set a gore body alight.
        /// </summary>
        public static void Ignite(SwingGoreBody g, bool his)
        {
            if (_it != null)
            {
                _it.BurnAnimal(g, his);
            }
        }

        private void BurnAnimal(SwingGoreBody g, bool player)
        {
            if (g == null || g.Gone || g.Charred || _blazeOf.ContainsKey(g))
            {
                return;
            }
            // Smaller creatures burn through quicker.
            float scale = Mathf.Clamp(g.size, 0.4f, 1.3f);
            // Size is clamped to 0.4–1.3. Lerp clamps its t to 1, so small bodies burn shorter.
            // For example, size 0.4 gives a factor of 0.7 and a total of 2.8 to 4.55 s.
            Blaze b = new Blaze
            {
                kind = Kind.Animal, animal = g, at = Time.time,
                total = UnityEngine.Random.Range(4f, 6.5f) * Mathf.Lerp(0.5f, 1f, scale),
                player = player
            };
            // The tail after falling also scales with size. At size 0.4 it adds 4 to 5.6 s, at 1.3
            // it adds 13 to 18.2 s.
            b.left = b.total + UnityEngine.Random.Range(10f, 14f) * scale;
            b.pts = g.BurnPoints();
            _blazes.Add(b);
            _blazeOf[g] = b;
            // Burning is set here and cleared in StepBlazes on every way this blaze can end.
            g.Burning = true;
            g.OnHurt?.Invoke(g);
            Catch(g.Middle);
        }

        /// <summary>
        /// Only one player blaze exists at a time, held in _player.
        /// </summary>
        private void BurnPlayer()
        {
            if (_player != null || Fireproof || _motor == null)
            {
                return;
            }
            SwingProceduralRig rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            // The player burns for a fixed 5.5 s, or less in the wet, because StepBlazes spends
            // left faster in rain.
            _player = new Blaze { kind = Kind.Player, at = Time.time, total = 5.5f, left = 5.5f };
            if (rig != null)
            {
                _player.pts = new Transform[] { rig.BoneUpperBody, rig.BoneHead, rig.BoneElbowL,
                    rig.BoneElbowR, rig.BoneKneeL, rig.BoneKneeR };
            }
            _player.rig = rig;
            _blazes.Add(_player);
            SwingCompass.Say("YOU'RE ON FIRE  ·  GET IN THE WATER", new Color(1f, 0.45f, 0.2f), 2.5f);
            Catch(_motor.transform.position + Vector3.up);
        }

        /// <summary>
        /// Advances every blaze by dt. Each kind has its own branch that decides when it ends: when
        /// its body is gone, under water, recovered or out of time.
        /// </summary>
        private void StepBlazes(float dt, Vector3 wind, float now)
        {
            // Rain counts fully and storm counts half, capped at 1. For example, rain 0.4 with
            // storm 0.4 gives 0.6, so objects burn down 1.9× as fast and bodies 1.48×.
            float wet = Mathf.Clamp01(SwingWeather.Rain + SwingWeather.Storm * 0.5f);
            // Walking backwards keeps RemoveAt from skipping entries. Any blazes that BurnOpp adds
            // during the walk land above i, so they are first stepped on the next call.
            for (int i = _blazes.Count - 1; i >= 0; i--)
            {
                Blaze b = _blazes[i];
                b.left -= dt * (1f + wet * (b.kind == Kind.Stuff ? 1.5f : 0.8f));
                float age = now - b.at;

                if (b.kind == Kind.Civ)
                {
                    SwingBystanders.Civ c = b.civ;
                    if (c == null || c.root == null || !c.root.gameObject.activeSelf)
                    {
                        Finish(b, i);
                        continue;
                    }
                    if (Underwater(c.chest / U))
                    {
                        Hiss(c.chest / U, 0.8f);
                        Finish(b, i);
                        continue;
                    }
                    // Before falling, a burning civ keeps panicking and screams at random
                    // intervals of 1.1 to 1.9 s.
                    if (!b.fell)
                    {
                        c.panicT = Mathf.Max(c.panicT, 2);
                        if (now >= b.tick)
                        {
                            b.tick = now + UnityEngine.Random.Range(1.1f, 1.9f);
                            SwingSfx.CivScream(c.chest / U);
                        }

                        // They go down when the fire has had its time, or when they are
                        // dying or already in ragdoll anyway.
                        if (age >= b.total || c.isDead || c.state == "ragdoll")
                        {
                            b.fell = true;
                            b.fellAt = now;
                            float a = UnityEngine.Random.value * Mathf.PI * 2;
                            // The knockdown is applied only to a living civ, and never while
                            // SwingNet.Following. The player still gets credit for the kill below
                            // in either case.
                            if (!c.isDead && !SwingNet.Following)
                            {
                                // A body already heading into ragdoll must still be able to
                                // take this hit.
                                c.hitCd = 0f;
                                SwingBystanders.Hit(c, Mathf.Cos(a), Mathf.Sin(a), 34f, 6f, true,
                                    false, -1, false, null);
                            }
                            if (b.player)
                            {
                                SwingBystanders.ByHim(c, true, 1.0f, "burned alive", c.chest / U);
                            }
                        }
                    }
                    else if (!b.charred && now - b.fellAt > 4f)
                    {
                        // A fallen body turns to char 4 s after it went down.
                        Char(b, c.root);
                    }

                    // Back on their feet: this fire is over.
                    if (b.charred && !c.isDead && c.state == "stand")
                    {
                        Finish(b, i);
                        continue;
                    }

                    // When the time runs out, the civ is left charred in _burnt. Its _blazeOf
                    // entry stays, so it cannot light again until the sweep below finds it gone or
                    // standing.
                    if (b.left <= 0f)
                    {
                        Smolder(b);
                        if (!b.charred)
                        {
                            Char(b, c.root);
                        }
                        _blazes.RemoveAt(i);
                        b.done = true;
                        _burnt.Add(b);
                        continue;
                    }

                    // A fallen body gives off 80% of the flames of a running one.
                    EmitBody(b, dt, wind, b.fell ? 0.8f : 1f);
                }
                else if (b.kind == Kind.Actor)
                {
                    SwingActor x = b.actor;
                    // A playing cutscene puts out every burning actor.
                    if (x == null || !x.isActiveAndEnabled || SwingCutscene.Playing)
                    {
                        Finish(b, i);
                        continue;
                    }
                    Vector3 at = x.Body;
                    if (Underwater(at))
                    {
                        Hiss(at, 0.8f);
                        Finish(b, i);
                        continue;
                    }
                    if (!b.fell)
                    {
                        if (!x.Down && now >= b.tick)
                        {
                            b.tick = now + UnityEngine.Random.Range(1.1f, 1.9f);
                            SwingSfx.CivScream(at);
                        }
                        // Fell the same ways a walking person does — time's up, or they are down.
                        if (age >= b.total || x.Down)
                        {
                            b.fell = true;
                            b.fellAt = now;
                            float a = UnityEngine.Random.value * Mathf.PI * 2;
                            // Knock it down, unless it is already down.
                            if (!x.Down)
                            {
                                // The actor is knocked down with the same push a civ takes, and
                                // the death is credited to the player only when this was player
                                // fire.
                                x.Struck(Mathf.Cos(a), Mathf.Sin(a), 34f, 6f, true, at,
                                    "burned to death", 0f, default(Vector3), b.player);
                            }
                        }
                    }
                    else if (!b.charred && now - b.fellAt > 4f)
                    {
                        Char(b, x.transform);
                    }
                    if (b.left <= 0f)
                    {
                        Smolder(b);
                        if (!b.charred)
                        {
                            Char(b, x.transform);
                        }
                        // Unlike civs, rivals and opponents, an actor's spent blaze is not put
                        // into _burnt.
                        _blazes.RemoveAt(i);
                        b.done = true;
                        continue;
                    }
                    EmitBody(b, dt, wind, b.fell ? 0.8f : 1f);
                }
                else if (b.kind == Kind.Animal)
                {
                    SwingGoreBody g = b.animal;
                    if (g == null || g.Gone || g.root == null || !g.root.gameObject.activeInHierarchy)
                    {
                        if (g != null)
                        {
                            g.Burning = false;
                        }
                        Finish(b, i);
                        continue;
                    }
                    Vector3 at = g.Middle;
                    if (Underwater(at))
                    {
                        Hiss(at, 0.8f * g.size);
                        g.Burning = false;
                        Finish(b, i);
                        continue;
                    }
                    // A whole giant ride is never burnt down: once its time is up the fire
                    // simply stops while it still stands.
                    if (!b.fell && !g.Dead && age >= b.total && SwingGiantRide.Whole(g))
                    {
                        g.Burning = false;
                        Finish(b, i);
                        continue;
                    }
                    if (!b.fell)
                    {
                        // Falls when the fire has had its time — or when it is dead anyway.
                        if (age >= b.total || g.Dead)
                        {
                            b.fell = true;
                            b.fellAt = now;
                            if (!g.Dead)
                            {
                                // A living animal is killed by the fire when its time runs out,
                                // with credit going to the player when it was player fire.
                                g.Burnt(b.player);
                            }
                        }
                    }
                    else if (!b.charred && now - b.fellAt > 4f)
                    {
                        Char(b, g.root);
                        g.Charred = true;
                    }
                    if (b.left <= 0f)
                    {
                        Smolder(b);
                        if (!b.charred)
                        {
                            Char(b, g.root);
                            g.Charred = true;
                        }
                        g.Burning = false;
                        _blazes.RemoveAt(i);
                        b.done = true;
                        continue;
                    }
                    // Flames are scaled by size, clamped to 0.3–1.2, on top of the fallen-body
                    // reduction.
                    EmitBody(b, dt, wind, (b.fell ? 0.8f : 1f) * Mathf.Clamp(g.size, 0.3f, 1.2f));
                }
                else if (b.kind == Kind.Rival)
                {
                    SwingRival rv = b.rival;
                    if (rv == null || !rv.Takes)
                    {
                        Finish(b, i);
                        continue;
                    }
                    Vector3 at = rv.ChestPos / U;
                    if (Underwater(at))
                    {
                        Hiss(at, 0.8f);
                        Finish(b, i);
                        continue;
                    }
                    if (!b.fell)
                    {
                        if (!rv.Down && now >= b.tick)
                        {
                            b.tick = now + UnityEngine.Random.Range(1.1f, 1.9f);
                            SwingSfx.CivScream(at);
                        }
                        // A defeated rival keeps burning where it is; any other one that
                        // falls is done with.
                        if ((age >= b.total && rv.mode != "ragdoll") || rv.Defeated)
                        {
                            b.fell = true;
                            b.fellAt = now;
                            float a = UnityEngine.Random.value * Mathf.PI * 2;
                            // Only a rival that has not been defeated is knocked down, and its
                            // fire then ends right away. A defeated one carries on burning and
                            // charring where it lies.
                            if (!rv.Defeated)
                            {
                                rv.Struck(Mathf.Cos(a), Mathf.Sin(a), 34f, 6f, true, at, 0f);
                            }
                            if (!rv.Defeated)
                            {
                                Finish(b, i);
                                continue;
                            }
                        }
                    }
                    else if (!b.charred && now - b.fellAt > 4f && rv.Rig != null)
                    {
                        Char(b, rv.Rig.transform);
                    }
                    // A rival still standing when its time runs out simply stops burning.
                    if (b.left <= 0f && !b.fell)
                    {
                        // Ran out while still up: the body stays, the fire ends.
                        Finish(b, i);
                        continue;
                    }
                    if (b.left <= 0f)
                    {
                        Smolder(b);
                        if (!b.charred && rv.Rig != null)
                        {
                            Char(b, rv.Rig.transform);
                        }
                        _blazes.RemoveAt(i);
                        b.done = true;
                        _burnt.Add(b);
                        continue;
                    }
                    EmitBody(b, dt, wind, b.fell ? 0.8f : 1f);
                }
                else if (b.kind == Kind.Opp)
                {
                    SwingOpponent o = b.opp;
                    // An opponent that is removed or switched off ends its blaze without charring.
                    if (o == null || o.corpseRemoved || SwingOpponentDirector.Off(o))
                    {
                        Finish(b, i);
                        continue;
                    }

                    // Health went back up: it recovered, so un-char it and end the fire.
                    if (o.health > b.hp + 0.01f)
                    {
                        if (b.charred)
                        {
                            Uncharr(b);
                        }
                        Finish(b, i);
                        continue;
                    }
                    // The snapshot is taken every step, so only a rise since the last step counts
                    // as healing. Damage from the fire itself is absorbed by the same snapshot.
                    b.hp = o.health;

                    Vector3 at = o.N[1].pos / U;
                    if (Underwater(at))
                    {
                        Hiss(at, 0.8f);
                        Finish(b, i);
                        continue;
                    }
                    // A living opponent takes a fire hit every PuffSize seconds, in a random
                    // direction. Its health is snapshotted again at once, so this hit is not later
                    // read as healing.
                    if (!o.Dead && now >= b.tick)
                    {
                        b.tick = now + PuffSize;
                        float ang = UnityEngine.Random.value * Mathf.PI * 2;
                        // An army man hurt by this counts as hurt by fire.
                        string was = SwingArmy.Cause;
                        // SwingArmy.Cause is swapped to fire only around this one hit, then put
                        // back as it was.
                        if (o.armyMan)
                        {
                            SwingArmy.Cause = "fire";
                        }
                        SwingOpponentDamage.Hit(o, Mathf.Cos(ang), Mathf.Sin(ang),
                            10f, 3f, null, 11f, !b.player, -1, false, false);
                        if (o.armyMan)
                        {
                            SwingArmy.Cause = was;
                        }
                        b.hp = o.health;
                        // Each burn tick can light every near opponent within OppJump. Those new
                        // blazes are first stepped on the next call.
                        if (OppJump > 0f)
                        {
                            // The flame jumps from the man it is burning to opponents within reach.
                            float j2 = OppJump * OppJump;
                            for (int j = 0; j < _nearOpps.Count; j++)
                            {
                                SwingOpponent m = _nearOpps[j];
                                if (m != null && m != o && !m.Dead && !m.corpseRemoved
                                    && !SwingOpponentDirector.Off(m) && !_blazeOf.ContainsKey(m)
                                    && (m.N[1].pos / U - at).sqrMagnitude <= j2)
                                {
                                    BurnOpp(m, b.player);
                                }
                            }
                        }
                    }

                    // A negative fellAt means the death has not been handled yet. On the first
                    // dead step it is set once, and the 999 s from BurnOpp is cut to 9 to 13 s.
                    if (o.Dead && b.fellAt < 0f)
                    {
                        b.fellAt = now;
                        b.left = UnityEngine.Random.Range(9f, 13f);
                    }

                    // Down for a while: it chars.
                    if (b.fellAt >= 0f && !b.charred && now - b.fellAt > 4f && _dir != null)
                    {
                        CharOpp(b, o);
                    }

                    // A spent opponent blaze goes to _burnt, and its _blazeOf entry is kept until
                    // the sweep below.
                    if (b.left <= 0f)
                    {
                        Smolder(b);
                        _blazes.RemoveAt(i);
                        b.done = true;
                        _burnt.Add(b);
                        continue;
                    }
                    EmitNodes(o, dt, wind);
                }
                else if (b.kind == Kind.Player)
                {
                    // Turning Fireproof mid-burn ends the player's fire.
                    if (_motor == null || Fireproof)
                    {
                        Finish(b, i);
                        continue;
                    }
                    Vector3 at = _motor.transform.position + Vector3.up;
                    if (Underwater(at))
                    {
                        Hiss(at, 0.8f);
                        SwingCompass.Say("PUT OUT", SwingUI.GoodC, 1.5f);
                        Finish(b, i);
                        continue;
                    }
                    // Each tick costs the player 0.35 damage, with ticks 0.8 s apart.
                    if (now >= b.tick)
                    {
                        b.tick = now + 0.8f;
                        SwingPlayerDamage.Hurt(_motor, 0.35f, "burning");
                    }
                    if (b.left <= 0f)
                    {
                        Smolder(b);
                        Finish(b, i);
                        continue;
                    }
                    EmitBody(b, dt, wind, 0.8f);
                }
                else if (b.kind == Kind.Stuff)
                {
                    // An object whose breakable or prop is gone, or whose renderer is gone, stops
                    // burning.
                    if (Burner(b) == null || b.box == null)
                    {
                        Finish(b, i);
                        continue;
                    }
                    // A prop whose renderer went off simply stops burning.
                    if (b.prop != null && !b.box.enabled)
                    {
                        Finish(b, i);
                        continue;
                    }
                    Bounds bd = b.box.bounds;
                    if (Underwater(bd.center))
                    {
                        Hiss(bd.center, bd.size.magnitude);
                        Finish(b, i);
                        continue;
                    }
                    // An object chars once less than 55% of its time is left. For example, a 34 s
                    // blaze chars after about 15.3 s.
                    if (!b.charred && b.left < b.total * 0.55f)
                    {
                        Char(b, Burner(b));
                    }
                    if (b.left <= 0f)
                    {
                        Smolder(b);
                        _blazes.RemoveAt(i);
                        b.done = true;
                        if (b.prop != null)
                        {
                            b.prop.BurntOut();
                        }
                        continue;
                    }

                    // Sinks with the fire and fades to embers at the end.
                    float f = Mathf.Clamp01(b.left / b.total * 1.6f);

                    // f stays at 1 until left falls below 1/1.6, about 62.5% of total, then drops
                    // in a straight line to 0. For example, 30% left gives f = 0.48.
                    if (Fluid)
                    {
                        // Larger fires also feed the fluid fire.
                        if (bd.size.magnitude > 0.9f)
                        {
                            SwingFluidFire.Feed(bd.center, bd.extents.magnitude * PuffSize, f,
                                3.3f * f, 1.2f, PuffSize);
                        }
                    }
                    // Burns hottest while the flame is still at full tilt, then lazes.
                    Burn(Shape.Box, bd.center, Vector3.up, bd.extents, Quaternion.identity,
                        null, null, VelOf(b, bd.center, dt), Mathf.Clamp(bd.size.magnitude, 0.3f, 4f), f,
                        b.prop != null ? FuelOf(b.prop.burnStuff)
                            : b.stuff != null ? FuelOf(b.stuff.stuff) : Fuel.Wood, dt, false);
                    BoxBits(bd, dt, f);

                    // The heat around it, on a coarse timer.
                    if (now >= b.tick)
                    {
                        // Every half second a burning object heats its surroundings with 0.45 over
                        // its extents plus PuffSize. Repeated over several ticks, this is what
                        // carries fire to nearby wood and bodies.
                        b.tick = now + 0.5f;
                        HeatAround(bd.center, bd.extents.magnitude + PuffSize, 0.45f, b.player);
                    }

                    Consider(bd.center, bd.extents.magnitude * 2f + 1f);
                }
            }

            // Drop the burnt ones that are gone or back on their feet.
            if (now >= _burntAt)
            {
                // Every half second, burnt civs, rivals and opponents are checked. Only those
                // three kinds are ever added to _burnt, which the final fallback in the test below
                // relies on.
                _burntAt = now + 0.5f;
                for (int i = _burnt.Count - 1; i >= 0; i--)
                {
                    Blaze b = _burnt[i];
                    // A civ is gone when its root is inactive or it stands again. A rival is gone
                    // once it is no longer defeated or no longer Takes damage. An opponent is gone
                    // once it is removed, off or alive again.
                    bool gone = b.kind == Kind.Civ
                        ? b.civ == null || b.civ.root == null || !b.civ.root.gameObject.activeSelf
                            || (!b.civ.isDead && b.civ.state == "stand")
                        : b.kind == Kind.Rival ? (b.rival == null || !b.rival.Defeated || !b.rival.Takes)
                        : b.opp == null || b.opp.corpseRemoved || SwingOpponentDirector.Off(b.opp) || !b.opp.Dead;
                    if (gone)
                    {
                        Uncharr(b);
                        // Removing the key from _blazeOf is what allows this body to catch fire
                        // again.
                        object key = b.kind == Kind.Civ ? (object)b.civ
                            : (b.kind == Kind.Rival ? (object)b.rival : (object)b.opp);
                        if (key != null)
                        {
                            _blazeOf.Remove(key);
                        }
                        _burnt.RemoveAt(i);
                    }
                }
            }

            // The paint cools on its own, whether or not the fire's still here.
            for (int i = _cooling.Count - 1; i >= 0; i--)
            {
                Blaze b = _cooling[i];
                // The glow fades as the square of the time left in a 45 s window. For example, 15
                // s after glowFrom, e = 2/3 and the glow is about 0.44.
                float e = Mathf.Clamp01(1f - (now - b.glowFrom) / 45f);
                SetGlow(b, e * e);
                if (e <= 0)
                {
                    _cooling.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Sets the glow of every cooling or burnt blaze as it would be at time t. Each blaze is
        /// set only once, even when it sits in both lists.
        /// </summary>
        private void CoolAt(float t)
        {
            for (int i = 0; i < _cooling.Count; i++)
            {
                CoolOne(_cooling[i], t);
            }
            for (int i = 0; i < _burnt.Count; i++)
            {
                // Contains scans _cooling for each burnt blaze, so the cost grows with the product
                // of the two list lengths.
                if (!_cooling.Contains(_burnt[i]))
                {
                    CoolOne(_burnt[i], t);
                }
            }
        }

        /// <summary>
        /// Skips blazes that are not charred or have no renderers. It uses the same 45 s squared
        /// fade as the cooling loop in StepBlazes.
        /// </summary>
        private static void CoolOne(SwingFire.Blaze b, float t)
        {
            if (b == null || !b.charred || b.rends == null)
            {
                return;
            }
            float e = Mathf.Clamp01(1f - (t - b.glowFrom) / 45f);
            SetGlow(b, e * e);
        }
    }
}
