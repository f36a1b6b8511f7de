/*
 * Builds a fire engine's cab interior, its hinged doors and its side compartments from boxes,
 * rounded boxes, cylinders and a torus, and records the doors and roll-up door on the Truck. It
 * also hires crew hands by role for each apparatus that is present and assigns each one a truck,
 * door, exit order and seat. It then lays out the engine crew's working spots and a hose route
 * from the pump outlet to the nozzle. The remaining helpers read each hand's body (its Civ) to
 * judge whether it is on shift, walk it along stored marks by moving its post, let it out of its
 * door in a staggered order, and stand it down. Crew must run before anything reads a hand's car,
 * door or seat, and PostsCrew fills the shared spots that later crew logic uses.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreResponders : MonoBehaviour
    {
        private sealed partial class Response
        {
            /// <summary>
            /// cabB and cabF are the back and front z of the cab. The floor and headliner run
            /// between them. The side walls and posts sit at fixed z values instead, so only the
            /// corners, A pillars, visors and walls follow the bounds.
            /// </summary>
            private void EngineCab(Transform b, float cabB, float cabF,
                                   float cabT, Material gauge, Material chrome)
            {
                Material boa = Mat("Cab liner", 0x6E6B64, 0.15f, 0f); Material dk = Mat("Cab dash", 0x1A1C1F, 0.30f, PumpLevel); Material upl = Mat("Cab seat", 0x26282D, 0.20f, 0f);
                Material gum = Mat("Cab floor", 0x111214, PumpLevel, 0f); Material bk = Mat("Engine black", 0x121315, 0.35f, 0.20f); Material scba = Mat("SCBA yellow", 0xD9B02E, 0.50f, 0.20f);
                // cz is the cab's mid z, and cl is its length less 0.6. For example, cabB 18 and
                // cabF 34 give cz 26 and cl 15.4.
                float cz = (cabB + cabF) * 0.5f; float cl = cabF - cabB - 0.60f;
                B(b, "Cab floor", gum, 16.4f, 0.40f, cl, 0f, 8.4f, cz);
                B(b, "Headliner", boa, 16.6f, 0.30f, cl, 0f, 19.7f, cz);
                B(b, "Cab back wall", boa, 16.6f, 11.1f, 0.30f, 0f, 14.15f, cabB + 0.50f);
                B(b, "Cab front wall", dk, 16.4f, 4.40f, 0.30f, 0f, 10.8f, cabF - 0.35f);
                // sg mirrors every piece in this loop to the left and right walls. Side walls sit
                // at x ±8.25, A pillars at ±7.90 and visors at ±3.95.
                foreach (float sg in new[] { -1f, 1f })
                {
                    float ss = sg * 8.25f;
                    B(b, "Cab side low", boa, 0.30f, 4.2f, 6.40f, ss, 10.7f, 21.8f);
                    B(b, "Cab side top", boa, 0.30f, 1.50f, 6.40f, ss, 18.95f, 21.8f);
                    B(b, "Cab side post", boa, 0.30f, 5.4f, 0.90f, ss, 15.5f, 19.05f);
                    B(b, "Cab side post", boa, 0.30f, 5.4f, 0.90f, ss, 15.5f, 24.55f);
                    B(b, "Cab corner", boa, 0.30f, 11.1f, 0.80f, ss, 14.15f, cabB + 0.40f);
                    B(b, "A pillar", dk, 0.80f, 6.20f, 0.60f, sg * 7.90f, 15.75f, cabF - 0.40f);
                    B(b, "Visor", boa, 4.2f, 0.20f, 1.80f, sg * 3.95f, 19.4f, cabF - 1.30f);
                }

                // Dash, binnacle, gauges, centre stack, column and wheel.
                RB(b, "Dash", dk, 16f, 1.6f, 2.8f, 0.4f, 0f, SightWait, 33.1f);
                B(b, "Dash pad", upl, 15.8f, 0.30f, Enough, 0f, 14.95f, 33.3f);
                RB(b, "Binnacle", dk, 4.0f, 1.4f, 1.6f, 0.4f, -3.95f, 15.1f, 32.2f);
                // Two gauges sit 0.9 either side of the binnacle's centre at x −3.95, in line with
                // the driver's seat and wheel.
                foreach (float gs in new[] { -0.9f, 0.9f })
                {
                    C(b, "Gauge", gauge, Quiet, PumpLevel, -3.95f + gs, PoliceSpeed, 31.38f, 2);
                }
                B(b, "Centre stack", dk, 2.4f, 3.6f, 1.2f, 0f, 12.4f, 32.5f);
                B(b, "Radio", gauge, 1.6f, 1.0f, PumpLevel, 0f, 13.6f, 31.88f);
                B(b, "Siren panel", Mat("Siren panel", 0x8A1010, 0.4f, PumpLevel), 2.0f, 0.70f, PumpLevel, 0f, 12.4f, 31.88f);
                // The fit's wheelUp and wheelBack are added to the column, the wheel and the hub
                // alike, each also shifted 1 up and 22.3 forward, so the three stay lined up.
                // Their different Euler tilts (28, −25 and 65 degrees) angle each part to the same
                // raked column.
                SwingVanBody.CabFit cfg = SwingVanBody.FitOf(new Vector3(-0.55f, 1f, 22.3f));
                B(b, "Column", bk, 0.50f, 0.50f, 2.6f, -3.95f, 12.4f + cfg.wheelUp + 1f, 9.2f - cfg.wheelBack + 22.3f).localRotation = Quaternion.Euler(28f, 0f, 0f);
                Part(b, "Steering wheel", SwingVanBody.Torus(0.2514793f, 0.03254438f), upl, -3.95f, AmbulanceSpeed + cfg.wheelUp + 1f, 8.3f - cfg.wheelBack + 22.3f).localRotation = Quaternion.Euler(-25f, 0f, 0f);
                C(b, "Wheel hub", bk, Quiet, 0.35f, -3.95f, AmbulanceSpeed + cfg.wheelUp + 1f, 8.35f - cfg.wheelBack + 22.3f, 2).localRotation = Quaternion.Euler(65f, 0f, 0f);
                B(b, "Rear mirror", bk, 2.4f, 0.80f, 0.30f, 0f, 18.9f, cabF - 0.8f);

                // Seats, the engine hump, the gear lever and the crew bench with its air packs.
                foreach (float tAt in new[] { -1f, 1f })
                {
                    // The driver and front passenger seats are mirrored at x ±3.95, matching the
                    // binnacle and wheel x on the driver side.
                    float sx = tAt * 3.95f;
                    RB(b, "Seat base", upl, 3.6f, 1.2f, 3.6f, 0.4f, sx, 10.7f, 28.1f);
                    RB(b, "Seat back", upl, 3.6f, 4.3f, 1.0f, 0.4f, sx, 13.25f, 25.3f).localRotation = Quaternion.Euler(-10f, 0f, 0f);
                    RB(b, "Headrest", upl, Enough, 1.4f, 0.8f, 0.35f, sx, 16.2f, 24.6f);
                    B(b, "Seat riser", bk, 3.0f, 1.5f, 3.0f, sx, 9.35f, 28.1f);
                }
                RB(b, "Engine hump", bk, 4.0f, 2.6f, 7.0f, 0.6f, 0f, 9.9f, 28.8f);
                C(b, "Gear lever", chrome, HoseLevel, 1.80f, 0f, 12.0f, 30.1f, 1);
                // The crew bench and its grab bar are placed from the cab's back wall (cabB + 3)
                // so they move with it.
                float rz = cabB + 3f;
                RB(b, "Crew bench", upl, 15.6f, 1.2f, Brake, 0.4f, 0f, 11.9f, rz);
                B(b, "Crew bench base", bk, 15.2f, 2.7f, 3f, 0f, 9.95f, rz);
                for (int c = 0; c < 4; c++)
                {
                    // The four crew seats start at x −5.1 and step by Brake. With c from 0 to 3,
                    // the seat at c = 3 sits at −5.1 + 3·Brake.
                    float cx = -5.1f + c * Brake;
                    RB(b, "Crew seat back", upl, 3.0f, 5.4f, 0.9f, 0.4f, cx, PoliceSpeed, cabB + 1.30f).localRotation = Quaternion.Euler(-6f, 0f, 0f);
                    C(b, "Air pack", scba, 0.75f, Brake, cx, 15.2f, cabB + Enough, 1);
                    B(b, "Air pack strap", bk, 2.4f, 0.3f, 0.3f, cx, 15.2f, cabB + 2.95f);
                }
                B(b, "Crew grab bar", chrome, 14.8f, 0.25f, 0.25f, 0f, 19.1f, rz + 2f);
            }
            /// <summary>
            /// The door pivot h sits on the body side (x = side·8.66) at z1. Every child part uses
            /// local z from 0 back to −dw, so swinging h rotates the whole door about that edge.
            /// For z0 20 and z1 30, dw is 10, the panel centre is at local z −5, and the panel
            /// length is 9.7.
            /// </summary>
            private void EngineDoor(Truck tr, int index, int side, float z0, float z1,
                                     Material red, Material white, Material gold, Material glass,
                                     Material chrome, bool front)
            {
                // Hinged at the back edge.
                Transform h = new GameObject("Door " + index).transform;
                h.SetParent(tr.root, false);
                h.localPosition = new Vector3(side * 8.66f, 0f, z1) / U;
                float dw = z1 - z0, ohw = -dw * 0.5f;
                // outer sets the skin just outside the pivot line on the door's side; turned and
                // own0 fix the two edge posts.
                float outer = side * 0.02f; float turned = -dw + 1.0f; float own0 = -0.6f;
                Sh(B(h, "Door panel", red, 0.180f, 8.2f, dw - 0.3f, outer, 8.7f, ohw));
                B(h, "Door panel top", red, 0.180f, 1.4f, dw - 0.3f, outer, 18.9f, ohw);
                // The first post spans local z −0.6 to −0.15: length 0.45, centre −0.375. The
                // second has length 0.85 and spans from −dw + 0.15 to −dw + 1.0; with dw 10 that
                // is −9.85 to −9.0.
                B(h, "Door post", red, 0.180f, 5.4f, -0.15f - own0, outer, 15.5f, (own0 - 0.15f) * 0.5f);
                B(h, "Door post", red, 0.180f, 5.4f, turned - (-dw + 0.15f), outer, 15.5f, (turned - dw + 0.15f) * 0.5f);
                B(h, "Door window", glass, HoseLevel, 5.4f, dw - 1.6f, outer + side * 0.05f, 15.7f, ohw + 0.2f);

                // The panel's inside: the door card, its posts and the pull handle.
                Material card = Mat("Cab liner", 0x6E6B64, 0.15f, 0f);
                // io sets the inner door card 0.35 inside the pivot line (opposite to side), so
                // card and skin form the door's two faces.
                float io = -side * 0.35f;
                B(h, "Door card", card, 0.25f, 4.2f, dw - 0.6f, io, 10.7f, ohw);
                B(h, "Door card top", card, 0.25f, 1.4f, dw - 0.6f, io, 18.9f, ohw);
                B(h, "Door card post", card, 0.25f, 5.4f, 0.6f, io, 15.5f, -0.3f);
                B(h, "Door card post", card, 0.25f, 5.4f, 1.0f, io, 15.5f, -dw + 0.5f);
                B(h, "Door pull", Mat("Engine black", 0x121315, 0.35f, 0.20f),
                              0.5f, 0.4f, 2.4f, io - side * 0.3f, 12.4f, ohw);
                B(h, "Door stripe", white, PumpLevel, 0.85f, dw - 0.4f, outer + side * MotorLevel, 11.95f, ohw);
                B(h, "Door pinstripe", gold, PumpLevel, 0.16f, dw - 0.4f, outer + side * 0.065f, 11.35f, ohw);
                B(h, "Door handle", chrome, 0.30f, 0.35f, 1.3f, outer + side * HoseLevel, 10.6f, -dw + 1.4f);
                // Only front doors get the badge and the engine-number labels. The labels turn −90
                // or 90 degrees so they read outward on either side.
                if (front)
                {
                    C(h, "Door badge", gold, 0.80f * 2f, 0.080f, outer + side * 0.07f, 8.4f, ohw, 0);
                    C(h, "Door badge red", Mat("Badge red", 0xB01214, 0.6f, 0.20f), 1.18f, PumpLevel, outer + side * 0.09f, 8.4f, ohw, 0);
                    // The number label and the "ENGINE" label share the same text, so both always
                    // show the same number.
                    string en = _engineNo.ToString();
                    Label(h, en, new Vector3((outer + side * 0.16f) / U, 1.2426034f, ohw / U), side > 0 ? -90f : 90f, 0.16f, new Color(0.97f, 0.95f, 0.85f));
                    Label(h, "ENGINE " + en, new Vector3((outer + side * HoseLevel) / U, 0.87278104f, ohw / U), side > 0 ? -90f : 90f, HoseLevel, new Color(0.86f, 0.70f, 0.25f));
                }

                // The door is registered by index in the truck's parallel arrays. doorSign is the
                // opposite sign to side, doorMax is 68, and doorOut holds the offset used for this
                // door, with z 29.5 for a front door and 14.2 otherwise.
                tr.doors[index] = h; tr.doorSign[index] = side < 0 ? 1f : -1f;
                tr.doorMax[index] = 68f; tr.doorOut[index] = new Vector3(side * 1.8721894f, 0f, (front ? 29.5f : 14.2f) / U);
            }
            private void Compartment(Truck tr, Transform b, float sx, float z0, float z1,
                                      Material slats, Material chrome, Material red,
                                      Material inside, Material alu, bool opens)
            {
                // The compartment spans from bot (AmbTankLen) up to top 11.20. dc is its length
                // along z, and pc is its mid z.
                float bot = AmbTankLen, top = 11.20f; float dc = z1 - z0; float pc = (z0 + z1) * 0.5f;
                float wx = sx * 8.65f;
                B(b, "Drum housing", red, 0.6f, 0.70f, dc + 0.2f, sx * 8.8f, top + 0.35f, pc);
                // A closed compartment gets only the drum housing, slats and lift bar. It returns
                // early and leaves tr.rollUp untouched.
                if (!opens)
                {
                    B(b, "Compartment slats", slats, PumpLevel, top - bot, dc - 0.30f, wx, (bot + top) * 0.5f, pc);
                    B(b, "Lift bar", chrome, 0.3f, 0.35f, dc - 0.8f, wx + sx * HoseLevel, bot + 0.45f, pc);
                    return;
                }
                // Open compartment: inside, floor, shelf, blankets and a medic bag.
                B(b, "Compartment inside", inside, PumpLevel, top - bot, dc - 0.30f, sx * 5.20f, (bot + top) * 0.5f, pc);
                B(b, "Compartment floor", alu, Brake, 0.2f, dc - 0.3f, sx * 6.9f, bot + PumpLevel, pc);
                B(b, "Compartment shelf", alu, Brake, 0.2f, dc - 0.3f, sx * 6.9f, top - 3f, pc);
                // Three blankets are stacked 0.58 apart, starting at height EW, near the z0 end;
                // the medic bag sits at the z1 end.
                for (int i = 0; i < 3; i++)
                {
                    B(b, "Blanket", Mat("Blanket grey", 0x6F6A62, PumpLevel, 0f), 2.6f, Quiet, 3.2f, sx * 6.8f, EW + i * 0.58f, z0 + 2.4f);
                }
                B(b, "Medic bag", Mat("Bag red", 0xA31D1D, 0.3f, 0f), 2.4f, 1.8f, 3.0f, sx * 6.8f, bot + 1.1f, z1 - 2.4f);

                // The roll-up door, hinged at its top.
                Transform door = new GameObject("Roll-up door").transform;
                // The pivot is at the compartment's top edge, and the face is centred half its
                // height below it, so rotating the pivot lifts the face up and out. tr.rollUp
                // holds only the last opening compartment built.
                door.SetParent(b, false);
                door.localPosition = new Vector3(wx, top, pc) / U;
                B(door, "Roll-up face", slats, PumpLevel, top - bot, dc - 0.30f, 0f, -(top - bot) * 0.5f, 0f);
                B(door, "Lift bar", chrome, 0.3f, 0.35f, dc - 0.8f, sx * HoseLevel, -(top - bot) + 0.45f, 0f);
                tr.rollUp = door;
            }
            /// <summary>
            /// Of returns the first living hand with the given role, or null. With two Medic hands
            /// it only ever finds the first, which is why Crew seats medics in a separate loop.
            /// </summary>
            private Hand Of(Role r)
            {
                for (int i = 0; i < _hands.Count; i++)
                {
                    if (_hands[i].role == r && !_hands[i].dead)
                    {
                        return _hands[i];
                    }
                }
                return null;
            }

            /// <summary>
            /// fire is true only for looks 1 and 2 (captain and firefighters). voice defaults to −1
            /// unless the caller passes one.
            /// </summary>
            private void Take(Role role, string name, int look, int voice = -1)
            {
                _hands.Add(new Hand
                {
                    role = role, name = name, s = Hire(look),
                    fire = look == 1 || look == 2, voice = voice,
                });
            }

            /// <summary>
            /// Hires the crews for the apparatus that turned out and gives each hand
            /// its truck, door, order and seat.
            /// </summary>
            private void Crew()
            {
                // Seat does nothing when the role was not hired or the truck is absent. Seat 0
                // also makes the hand the truck's wheel.
                void Seat(Role r, Truck tr, int door, int order, int seat)
                {
                    Hand h = Of(r);
                    if (h == null || tr == null)
                    {
                        return;
                    }
                    h.car = tr; h.door = door; h.order = order; h.seat = seat;
                    if (seat == 0)
                    {
                        tr.wheel = h;
                    }
                }
                // Hire every body the apparatus carries: officers, the engine crew, the ambulance.
                if (_p1 != null)
                {
                    // All Take calls come before any Seat call, because Seat finds each hand
                    // through Of and would skip a role not yet hired.
                    Take(Role.Radio, "Officer (radio)", 0);
                    Take(Role.Perimeter, "Officer (perimeter)", 0);
                }
                if (_p2 != null)
                {
                    Take(Role.Tape, "Officer (tape)", 0);
                    Take(Role.Traffic, "Officer (traffic)", 0);
                }
                if (_engine != null)
                {
                    Take(Role.Captain, "Fire captain", 1, store ? 0 : -1);
                    Take(Role.Nozzle, "Firefighter (nozzle)", 2, store ? 1 : -1);
                    Take(Role.Backup, "Firefighter (backup)", 2);
                    Take(Role.Layer, "Firefighter (hose)", 2);
                    Take(Role.Pump, "Firefighter (pump)", 2, store ? 2 : -1);
                }
                if (_amb != null)
                {
                    Take(Role.Medic, "Paramedic", 3);
                    Take(Role.Medic, "Paramedic 2", 3);
                }
                if (_p1 != null)
                {
                    // dr swaps doors by kerb side. When KerbSide is positive, Radio gets door 1
                    // and seat 1 and Perimeter gets door 0 and seat 0 (the wheel). Otherwise Radio
                    // drives from door 0. Radio always has order 0 and leaves first.
                    int dr = KerbSide(_p1) > 0f ? 1 : 0;
                    Seat(Role.Radio, _p1, dr, 0, dr == 0 ? 0 : 1);
                    Seat(Role.Perimeter, _p1, 1 - dr, 1, dr == 0 ? 1 : 0);
                }
                if (_p2 != null)
                {
                    int dr = KerbSide(_p2) > 0f ? 1 : 0;
                    Seat(Role.Tape, _p2, dr, 0, dr == 0 ? 0 : 1);
                    Seat(Role.Traffic, _p2, 1 - dr, 1, dr == 0 ? 1 : 0);
                }
                if (_engine != null)
                {
                    // The pump operator drives from door 0 and the captain rides at door 1.
                    // Nozzle, Backup and Layer share door 2 or 3, chosen by kerb side, and seat 2,
                    // with orders 0, 1 and 2 that stagger their exits.
                    int nd = KerbSide(_engine) > 0f ? 1 : 0;
                    Seat(Role.Pump, _engine, 0, 0, 0);
                    Seat(Role.Captain, _engine, 1, 1, 1);
                    Seat(Role.Nozzle, _engine, nd + 2, 0, 2);
                    Seat(Role.Backup, _engine, nd + 2, 1, 2);
                    Seat(Role.Layer, _engine, nd + 2, 2, 2);
                }
                // Paramedics take the ambulance's doors and seats in turn.
                int gd = 0;
                // gd counts medics as they appear, so the first paramedic gets door, order and
                // seat 0 (the wheel is not set here) and the second gets 1.
                foreach (Hand h in _hands)
                {
                    if (h.role == Role.Medic && _amb != null)
                    {
                        h.car = _amb; h.door = gd; h.order = gd; h.seat = gd; gd++;
                    }
                }
            }

            /// <summary>
            /// Where the engine crew works: the nozzle and backup posts off the store front,
            /// the outlet, crosslay, pump and compartment spots around the engine, the
            /// captain on the sidewalk, and the hose route from the outlet to the nozzle.
            /// </summary>
            private void PostsCrew()
            {
                if (_engine == null)
                {
                    return;
                }
                // _aimL is the unit direction from the nozzle post to the target, and side is it
                // turned a quarter turn. side is then flipped if needed so it points toward the
                // engine's spot.
                _aimL = (_targetL - _nozzleL).normalized;
                Vector2 side = new Vector2(_aimL.y, -_aimL.x);
                Vector3 ctr = OnRoad(_engine.spotL);
                Quaternion q = Quaternion.LookRotation(DirW(_engine.headL), Vector3.up);
                // Ex turns an engine-local offset into a world point using the engine's road
                // centre and heading.
                Vector3 Ex(float x, float y, float z) => ctr + q * new Vector3(x, y, z);
                // Committed to whichever side of the store front this engine is on.
                Vector2 cm = _engine.spotL;
                if (Vector2.Dot(side, cm - _nozzleL) < 0f)
                {
                    side = -side;
                }
                // The backup stands 0.95 behind the nozzle and 0.2 toward the engine. The waiting
                // spot is 0.4 behind and 1.1 to that side.
                Vector2 posN = _nozzleL - _aimL * 0.95f + side * 0.2f;
                _backup = Pg(posN.x, posN.y);
                Vector2 posW = _nozzleL - _aimL * 0.4f + side * 1.1f;
                _waitNozzle = Pg(posW.x, posW.y);
                // rk is +1 or −1 depending on whether the engine's right points along _az. It
                // mirrors the outlet, crosslay and compartment spots to that side. The pump spot
                // uses a fixed x.
                float rk = Vector3.Dot(q * Vector3.right, _az) >= 0f ? 1f : -1f;
                _outlet = Ex(rk * 10.2f / U, 0.9763313f, 0.44378698f);
                _crosslay = Ground(Ex(rk * 1.9721894f, 0f, 0.8579882f));
                _pumpSpot = Ground(Ex(-1.8921894f, 0f, 0.8136094f));
                _compSpot = Ground(Ex(rk * 1.9221894f, 0f, -0.34023666f));
                Vector2 cl = Loc(Ex(0, 0, 3.5502958f));
                // The captain takes x from a point 3.55 ahead of the engine, and y just past
                // _zEdge.
                _captainSpot = Pg(cl.x, _zEdge + 0.95f); // on the sidewalk
                Vector2 mouth = Loc(_outlet);
                Vector2 po = posN;
                // The control points start at the outlet mouth and a point 0.25 further in y, so
                // the hose leaves the outlet straight.
                List<Vector2> p = new List<Vector2> { mouth, new Vector2(mouth.x, mouth.y + 0.25f) };
                // When the store applies or the nozzle post lies beyond _zEdge + 0.2, the route
                // crosses the edge. It dips to _zEdge − 0.3 at 18% of the x distance, then reaches
                // _zEdge + 0.5 at 30%, before curving toward the post.
                if (store || po.y > _zEdge + 0.2f)
                {
                    p.Add(new Vector2(Mathf.Lerp(mouth.x, po.x, 0.18f), _zEdge - 0.3f));
                    p.Add(new Vector2(Mathf.Lerp(mouth.x, po.x, 0.30f), _zEdge + 0.5f));
                    p.Add(new Vector2(Mathf.Lerp(mouth.x, po.x, 0.60f), Mathf.Lerp(_zEdge + 0.5f, po.y, 0.5f) + 0.45f));
                }
                else
                {
                    // Curb-side post: off the outlet first, then ahead of the nozzle.
                    p.Add(Vector2.Lerp(mouth, po, 0.30f) + side * 0.6f);
                    p.Add(Vector2.Lerp(mouth, po, 0.62f) - side * 0.4f);
                }

                // Approach, then out past the nozzle post.
                p.Add(po - _aimL * 0.9f);
                p.Add(po + _aimL * 0.15f);
                // Each segment between control points is sampled ten times with t = j / EnoughFor.
                // The neighbours are clamped at both ends by repeating the end point, and the last
                // control point is appended afterwards. For example, 7 control points give 6
                // segments and 61 samples.
                List<Vector2> fine = new List<Vector2>(2 * 128);
                for (int i = 0; i < p.Count - 1; i++)
                {
                    Vector2 p0 = p[Mathf.Max(0, i - 1)], p1 = p[i], p2 = p[i + 1], p3 = p[Mathf.Min(p.Count - 1, i + 2)];
                    for (int j = 0; j < 10; j++)
                    {
                        fine.Add(SwingStoreResponders.CatmullRom(p0, p1, p2, p3, j / EnoughFor));
                    }
                }
                fine.Add(p[p.Count - 1]);
                _route.Clear(); _routeAt.Clear();
                float len = 0f;
                for (int i = 0; i < fine.Count; i++)
                {
                    // Samples short of _zEdge sit on the road, and the rest sit on the ground,
                    // each raised 0.03. _routeAt records the running arc length that Along looks
                    // up.
                    Vector3 H = P(fine[i].x, fine[i].y);
                    H.y = ((fine[i].y < _zEdge ? SwingStoreResponders.RoadY(H) : Ground(H).y)) + 0.03f;
                    if (i > 0) { len += Vector3.Distance(_route[i - 1], H); }
                    _route.Add(H); _routeAt.Add(len);
                }
                _routeLen = len;
                // The hose leaves at the outlet's height and eases down to the ground.
                for (int i = 0; i < _route.Count && _routeAt[i] < 0.7f; i++)
                {
                    // Over the first 0.7 of length the height eases from the outlet down to the
                    // ground. At 0.35 it uses Smooth(0.5) between the two.
                    Vector3 t = _route[i];
                    t.y = Mathf.Lerp(_outlet.y, t.y, Smooth(_routeAt[i] / 0.7f));
                    _route[i] = t;
                }
                // The feed point is 2.6 before the route's end (never under 0.5 along it), pushed
                // 0.25 along _az and set on the ground.
                _feed = Ground(Along(_route, _routeAt, Mathf.Max(0.5f, _routeLen - 2.6f)) + _az * 0.25f);
            }

            /// <summary>The body is routed, present in the scene and not held off its post.</summary>
            private static bool OnShift(Hand h)
            {
                // postBackAt holds a body off its post until that time. StandDown sets it to
                // float.MaxValue, which keeps OnShift false for good.
                SwingBystanders.Civ c = h.c;
                return c != null && c.routeActive && c.root != null && c.root.gameObject.activeSelf
                    && Time.time >= c.postBackAt;
            }

            /// <summary>On shift, standing and alive.</summary>
            private static bool Standing(Hand h)
            {
                SwingBystanders.Civ c = h.c;
                return OnShift(h) && c.state == "stand" && !c.isDead;
            }

            /// <summary>Standing, not panicking and not held by anyone.</summary>
            private static bool Calm(Hand h)
            {
                SwingBystanders.Civ c = h.c;
                return Standing(h) && c.panicT <= 0.05f && SwingCombatWeb.HeldCountFor(c) == 0;
            }

            /// <summary>Able-bodied: not dead, not in the car, and calm or due back at the post.</summary>
            private static bool Able(Hand h)
            {
                if (h.c == null || h.dead || h.inCar)
                {
                    return false;
                }
                // A hand that is not on shift counts as able only once its postBackAt has passed.
                // A hand inside a car never counts.
                return OnShift(h) ? Calm(h) : UnityEngine.Time.time >= h.c.postBackAt;
            }

            /// <summary>The hand's truck is stuck, so the hand stays with it.</summary>
            private static bool Stays(Hand h)
            {
                return h.car != null && h.car.stuck;
            }


            private static Vector3 Feet(Hand h)
            {
                SwingBystanders.Civ c = h.c;
                // Feet uses the body's real position while on shift and its post target otherwise.
                // It gives Vector3.zero when there is no body.
                return c == null ? Vector3.zero : (OnShift(h) ? c.pos : c.postPos) / U;
            }
            private static Vector3 ChestOf(Hand h)
            {
                SwingBystanders.Civ c = h.c;
                // When off shift or when the chest is still zero, the chest is estimated as 1.3
                // above the post.
                return c == null ? Vector3.zero : (OnShift(h) && c.chest.sqrMagnitude > 0f ? c.chest / U : c.postPos / U + Vector3.up * 1.3f);
            }

            /// <summary>The rig of the hand's body, or null when it is off shift or has none.</summary>
            private static SwingProceduralRig RigOf(Hand h)
            {
                SwingBystanders.Civ c = h.c;
                return c == null || c.mesh == null || !OnShift(h) ? null : c.mesh.Rig;
            }

            /// <summary>Where a carried thing goes: between the wrists.</summary>
            private static Vector3? HandsOf(Hand h)
            {
                SwingProceduralRig rg = RigOf(h);
                // HandsOf gives no value while the hand is in a car or its rig lacks either wrist.
                return h.inCar || rg == null || rg.BoneWristL == null || rg.BoneWristR == null
                    ? new Vector3?()
                    : (rg.BoneWristL.position + rg.BoneWristR.position) * 0.5f;
            }
            /// <summary>
            /// GoTo replaces the path with a Route from the hand's feet. WalkMarks takes a ready
            /// path. Both restart at mark 0 and call Steer at once so the post moves immediately.
            /// </summary>
            private void GoTo(Hand h, Vector3 to, float yaw)
            {
                h.marks.Clear();
                h.marks.AddRange(Route(Feet(h), to));
                h.mark = 0;
                h.markYaw = yaw;
                Steer(h);
            }
            private void WalkMarks(Hand h, List<Vector3> marks, float yaw)
            {
                h.marks.Clear();
                h.marks.AddRange(marks);
                h.mark = 0;
                h.markYaw = yaw;
                Steer(h);
            }

            /// <summary>Drive the body one leg at a time down the hand's stored path.</summary>
            private static void Steer(Hand h)
            {
                // The body is driven only by moving its post. Steer never moves the body directly.
                SwingBystanders.Civ c = h.c;
                if (c == null || h.inCar || h.dead || h.marks.Count == 0)
                {
                    return;
                }
                int last = h.marks.Count - 1;
                // Off shift the hand skips to the last mark, so it is posted straight at its goal.
                if (!OnShift(h))
                {
                    h.mark = last;
                }
                else if (h.mark < last && c.state == "stand")
                {
                    // The next mark is taken once the standing body is within 0.8 of the current
                    // one on the flat.
                    Vector2 dv = Flat(c.pos / U - h.marks[h.mark]);
                    if (dv.sqrMagnitude < 0.8f * 0.8f)
                    {
                        h.mark++;
                    }
                }
                Vector3 m = h.marks[h.mark];
                c.postPos = m * U;
                // Facing points toward the next mark, and only the final mark uses markYaw;
                // degrees are turned into radians.
                c.postFacing = (h.mark == last ? h.markYaw : YawOf(h.marks[h.mark + 1] - m)) * Mathf.Deg2Rad;
            }

            /// <summary>
            /// At the last mark and, when on shift, within reach of it.
            /// </summary>
            private static bool Arrived(Hand h, float within = 0.6f)
            {
                // No body or no path counts as arrived, so callers waiting on Arrived are not held
                // up.
                if (h.c == null || h.marks.Count == 0)
                {
                    return true;
                }
                if (h.mark < h.marks.Count - 1)
                {
                    return false;
                }
                // An off-shift hand counts as arrived as soon as it is on its last mark.
                return OnShift(h) ? Flat(h.c.pos / U - h.marks[h.marks.Count - 1]).sqrMagnitude < within * within : true;
            }
            private static void Face(Hand h, float yaw)
            {
                // The body's facing changes only at the last mark, so it does not fight Steer's
                // heading mid-path.
                h.markYaw = yaw;
                if (h.c != null && (h.marks.Count == 0 || h.mark == h.marks.Count - 1))
                {
                    h.c.postFacing = yaw * Mathf.Deg2Rad;
                }
            }

            /// <summary>
            /// Kneel the body once it is calm and has arrived.
            /// </summary>
            private static void Crouch(Hand h)
            {
                SwingBystanders.Civ c = h.c;
                // Crouching needs a positive h.crouch, a calm body and arrival within 0.5.
                if (h.crouch <= 0f || c == null || !Calm(h) || !Arrived(h, 0.5f))
                {
                    return;
                }
                // The body's crouch is set to h.crouch plus 3·deltaTime, capped at 1.05; h.crouch
                // 1 with deltaTime 0.02 gives 1.05.
                c.crouch = Mathf.Min(1.05f, h.crouch + Time.deltaTime * 3f);
            }

            /// <summary>
            /// Bring one hand out through its door once the truck has parked and
            /// no cutscene is playing.
            /// </summary>
            private void GetOut(Hand h)
            {
                Truck tr = h.car;
                if (tr == null || !tr.parked || tr.leaving || SwingCutscene.Playing || h.home)
                {
                    return;
                }
                // outAt is set once, from the parking time: parkedAt + 0.9 + 0.65·order. Order 2
                // leaves 2.2 after parking.
                if (h.outAt < 0f)
                {
                    h.outAt = tr.parkedAt + 0.9f + 0.65f * h.order;
                }
                if (_t < h.outAt)
                {
                    return;
                }
                // The first pass opens the door. The hand steps out only 0.35 later, at the door's
                // exit point and facing, with postBackAt cleared so it goes straight on shift.
                if (!h.doorDone)
                {
                    h.doorDone = true; h.since = _t;
                    OpenDoor(tr, h.door, h.role == Role.Radio);
                }
                else if (_t - h.since >= 0.35f)
                {
                    h.inCar = false;
                    SwingBystanders.Civ c = h.c;
                    c.postPos = DoorAt(tr, h.door) * U;
                    c.postFacing = DoorYaw(tr, h.door) * Mathf.Deg2Rad;
                    c.postBackAt = 0f;
                    h.marks.Clear();
                    // Only the seat 0 hand clears driverIn, and only when the truck has a shell.
                    if (tr.shell != null && h.seat == 0)
                    {
                        tr.driverIn = false;
                    }
                    h.step = 1;
                    h.since = _t;
                }
            }

            /// <summary>
            /// Put a hand back aboard for good: no more marks or crouch, whatever it
            /// carries is destroyed, and a standing body is held off its post.
            /// </summary>
            private static void StandDown(Hand h)
            {
                // home stops GetOut for good, and outAt and doorDone keep the exit steps from
                // starting again.
                h.inCar = true;
                h.home = true;
                h.outAt = float.MaxValue;
                h.doorDone = true;
                h.marks.Clear();
                h.crouch = 0f;
                if (h.carry != null)
                {
                    UnityEngine.Object.Destroy(h.carry.gameObject);
                    h.carry = null;
                }
                SwingBystanders.Civ c = h.c;
                // Only a living, standing body is held off its post and uncrouched; with
                // postBackAt at float.MaxValue, OnShift stays false.
                if (c != null && c.state == "stand" && !c.isDead)
                {
                    c.postBackAt = float.MaxValue;
                    c.crouch = 0f;
                }
            }
        }
    }
}
