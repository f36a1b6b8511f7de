/*
 * Nested helpers for the apex story's cutscenes keep the positions each shot reads while a film
 * plays. TowerScene, FallScene, RevealScene and RivalShot each hold an owner back-reference and
 * fields filled in before the film starts. They turn those fields into eye, look and body points
 * using the owner's film clock (FilmNow, FilmBody) and its live actors, so the same function can
 * follow a moving target or switch targets as time passes. The enums and small structs after them
 * name the story's parts, beats, score cues and states.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryApex : MonoBehaviour, SwingLockOn.IThing
    {
        private sealed partial class TowerScene
        {
            /// <summary>
            /// Adds a cue at the shot's own time. The cue reads ape() when it fires, not when it is
            /// added, and raises all four camera points of the shot by the same amount, so the
            /// framing keeps its shape but ends up level with the target.
            /// </summary>
            internal void LevelWith(SwingCutscene.Shot s)
            {
                cues.Add(new SwingCutscene.Cue
                {
                    at = s.at,
                    note = "level with it",
                    act = () =>
                    {
                        // The rise is measured on world Y but applied along up. For example, with
                        // ape() at y 40 and g0 at y 25, eye, eyeTo, look and lookTo each move 15
                        // units along up.
                        var rise = ape().y - g0.y;
                        s.eye += up * rise;
                        s.eyeTo += up * rise;
                        s.look += up * rise;
                        s.lookTo += up * rise;
                    }
                });
            }

            internal Vector3 HoleLook()
            {
                // These are two unit directions from e5: one toward the point HoleBank above the
                // perch, the other toward the ape.
                var fromHole = (perch + up * HoleBank - e5).normalized;
                var toApe = (ape() - e5).normalized;
                // A Slerp at 0.5 gives the direction halfway by angle between the two. The look
                // point sits 30 units out from e5 along it, so neither target is centred and both
                // stay in frame.
                return e5 + Vector3.Slerp(fromHole, toApe, 0.5f) * 30f;
            }

            internal Vector3 AboveWheel()
            {
                // The look point is a fixed 12 units above the owner's wheel centre.
                return owner.WheelCentre + up * 12f;
            }

            internal Vector3 AboveHole()
            {
                return perch + up * HoleBank;
            }

            internal void PerchBirds()
            {
                // The yaw is taken once, from the perch toward the ape. Both birds use it, each
                // turned 8 degrees outward so they splay apart.
                var yaw = YawOf(ape() - perch);
                for (int i = 0; i < 2; i++)
                {
                    var left = i == 0;
                    // The birds sit 3.5 units to either side of the perch along perchAlong. Only
                    // the calls that report success add to owner._perched, so the count can finish
                    // below two.
                    if (SwingApexBeasts.TowerBird(perch + perchAlong * (left ? -3.5f : 3.5f), owner.WheelCentre, true, yaw + (left ? -8f : 8f)))
                        owner._perched++;
                }
            }

            internal Vector3 TwoShotLook()
            {
                // This depends on FrameTwoShot having set e6, w6 and him. A w6 of 0 aims the
                // 20-unit look point straight at him, 1 aims it at the ape, and values between pan
                // by angle.
                return e6 + Vector3.Slerp((him - e6).normalized, (ape() - e6).normalized, w6) * 20f;
            }

            internal void FrameTwoShot()
            {
                // The ape's point and span default to g0 and span. They are replaced by the live
                // measure only when an ape actor exists.
                var hisHead = owner.HisHeadNow(head);
                var apeAt = g0;
                var apeSpan = span;
                if (owner._ape != null)
                    apeSpan = owner.ApeSpan(out apeAt, false);
                Vector3 eye;
                float fov, weight, behind;
                // When the owner finds no two-shot, the method returns before touching e6, w6, him
                // or s6, so the shot keeps whatever it held.
                if (!owner.TwoShot(hisHead, apeAt, apeSpan, keepSide, out eye, out fov, out weight, out behind))
                    return;
                e6 = eye;
                w6 = weight;
                // The subject point sits 0.75 below his head along up, and both the eye drift and
                // the look use that point.
                him = hisHead - up * 0.75f;
                s6.eye = eye;
                // Over the shot the eye creeps 4% of the way toward him while the field of view
                // narrows by 5%, giving a slow push-in.
                s6.eyeTo = eye + (him - eye) * 0.04f;
                s6.look = s6.lookTo = look6();
                s6.fov = fov;
                s6.fovTo = fov * 0.95f;
                // seeMost is set to the distance behind him less 2, with a floor of 0.3. Being 5 m
                // behind gives 3, while 1.5 m behind gives 0.3.
                s6.seeMost = Mathf.Max(0.3f, behind - 2f);
                Log("film 1: HELD from " + behind.ToString("0.0") + " m behind him, "
                    + (apeAt - eye).magnitude.ToString("0") + " m from it, at " + fov.ToString("0") + "°");
            }

            internal Vector3 FilmLook()
            {
                // The look target is chosen by film-time window: e3 from 6 to 9.4, e4 from 9.4 to
                // 12, e5 from 12 to 14.4, and head at any other time. At t = 10 the camera looks
                // at e4; at t = 3 or t = 20 it looks at head.
                var t = owner.FilmNow;
                if (t >= 6f && t < 9.4f) return e3;
                if (t >= 9.4f && t < 12f) return e4;
                if (t >= 12f && t < 14.4f) return e5;
                return head;
            }
        }

        private sealed class FallScene
        {
            public SwingStoryApex owner;
            public FallKeep k1;
            public float changeAt;
            public Vector3 up;
            public float upright;
            public Vector3 lip;
            public Vector3 outN;
            public Vector3 side;
            public Vector3 e1;

            internal Vector3 OnRoof(Vector3 p)
            {
                // Any point becomes one on the roof: its height is forced to the roof level and it
                // is clamped into the tower's footprint, 2 units in from each edge.
                p.y = owner._roofY;
                p.x = Mathf.Clamp(p.x, owner._tower.min.x + 2f, owner._tower.max.x - 2f);
                p.z = Mathf.Clamp(p.z, owner._tower.min.z + 2f, owner._tower.max.z - 2f);
                return p;
            }

            internal Vector3 BobbedBody()
            {
                // The vertical speed of the ape's feet comes from a 0.05 s backward difference.
                // Near the film's start the earlier sample is clamped to time 0, so the speed
                // reads 0 at t = 0.
                var t = owner.FilmBody;
                var fallSpeed = owner._ape != null
                    ? (owner._ape.FallFeetAt(t).y - owner._ape.FallFeetAt(Mathf.Max(0f, t - 0.05f)).y) / 0.05f
                    : 0f;
                // The offset is min(0.18·upright, −0.1·speed). A fall at 10 units/s gives 1, which
                // is capped to 0.18 when upright is 1. Rising at 2 units/s dips the body by 0.2.
                // With no ape the speed is 0 and the result equals Body().
                return owner.FallBody(t, k1, true, changeAt) + up * Mathf.Min(0.18f * upright, -0.1f * fallSpeed);
            }

            internal Vector3 Body()
            {
                return owner.FallBody(owner.FilmBody, k1, true, changeAt);
            }

            internal Vector3 EagleOrLip()
            {
                // The camera follows the eagle's live position only while chaseBird exists;
                // otherwise it falls back to the lip.
                if (owner.chaseBird == null) return lip;
                return owner.eagleAt;
            }

            internal Vector3 ChaseEye()
            {
                // The eye sits 65% of the way from the eagle's start to the current target, pushed
                // 13 out along outN, 11 along side and 3 up. That point and the target are then
                // passed together to Clear.
                return Clear(Vector3.Lerp(owner.eagleStart, EagleOrLip(), 0.65f) + outN * 13f + side * 11f + up * 3f, EagleOrLip());
            }

            internal Vector3 FirstEye()
            {
                return e1;
            }
        }

        private sealed class RevealScene
        {
            public SwingStoryApex owner;
            public Vector3 head0;
            public Vector3 openingOffset;
            public System.Func<Vector3> head;
            public Vector3 near;
            public Vector3 man;
            public Vector3 up;
            public Vector3 e3;
            public Vector3 e4;
            public Vector3 eyeH;
            public Vector3 e2;

            internal Vector3 ManHead()
            {
                // The live head of the reveal actor is used only once the man is shown. Before
                // that the stored head0 stands in, so shots built on head0 line up at the switch.
                return owner.revealActor != null && owner._manShown ? owner.revealActor.Head : head0;
            }

            internal Vector3 ApeChest()
            {
                // The point lies a quarter of the way from the ape's chest to its head, lifted to
                // at least 4 above its roof feet. owner._ape is read without a null check, so an
                // ape must exist whenever this is called.
                var chest = Vector3.Lerp(owner._ape.Chest, owner._ape.Primate.HeadPos, 0.25f);
                chest.y = Mathf.Max(chest.y, owner._ape.RoofFeet.y + 4f);
                return chest;
            }

            internal Vector3 OpeningEye()
            {
                return ApeChest() + openingOffset;
            }

            internal float Blend()
            {
                // The blend stays 0 until FilmNow reaches HoleBank, then eases to 1 over
                // SwingFormChange.InFor seconds. Halfway through that span it reads 0.5.
                return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((owner.FilmNow - HoleBank) / SwingFormChange.InFor));
            }

            internal Vector3 BlendHead()
            {
                return Vector3.Lerp(ApeChest(), head(), Blend());
            }

            internal Vector3 BlendEye()
            {
                // The anchor slides from the ape's chest to the live head while the camera offset
                // slides from openingOffset to near. Both are driven by the same Blend value, so
                // the opening framing turns into the head framing in one move.
                return BlendHead() + Vector3.Lerp(openingOffset, near, Blend());
            }

            internal void Whoosh()
            {
                SwingSfx.Scene("whoosh", man + up * 3f, 1.2f, 40f, 22000f);
            }

            internal Vector3 HeadLow()
            {
                return head() - up * 0.18f;
            }

            internal Vector3 PullIn()
            {
                // This keeps e3's offset from head0 but hangs it on the live head. The offset
                // shrinks from 100% to 84% between film time 4 and 6.6; at t = 5.3 it is 92%.
                return head() + (e3 - head0) * Mathf.Lerp(1f, 0.84f, Mathf.Clamp01((owner.FilmNow - 4f) / 2.6f));
            }

            internal Vector3 HeadLower()
            {
                return head() - up * 0.12f;
            }

            internal Vector3 CloseEye()
            {
                // The e4 offset from head0 is applied to the live head at a fixed 94%.
                return head() + (e4 - head0) * 0.94f;
            }

            internal Vector3 Look()
            {
                // The look is eyeH before 1.9 s, e2 until 4 s, and the live head after that.
                var t = owner.FilmNow;
                if (t < 1.9f) return eyeH;
                if (t < 4f) return e2;
                return head();
            }
        }

        private sealed class RivalShot
        {
            public Vector3 at;
            public Vector3 offset;
            public SwingStoryApex owner;

            internal Vector3 RivalAt()
            {
                // The street form's position is preferred, then the tower's. With neither, the
                // point falls back to one unit above at.
                Vector3 street, tower, form;
                if (SwingRival.StreetFormOut(out street, out form)) return street;
                if (SwingRival.TowerOut(out tower)) return tower;
                return at + Vector3.up;
            }

            internal Vector3 Eye()
            {
                // The offset is added to the rival's current point, and the sum is passed to Clear
                // along with that point.
                return Clear(RivalAt() + offset, RivalAt());
            }

            internal void EndFilm()
            {
                owner._film = null;
            }
        }

        private struct SpanReach
        {
            public SwingStoryApex owner;
            public float behind;
            public float ahead;
        }

        private enum Bark
        {
            On,
            Hit,
            Off,
            Still,
            Low,
        }

        private struct Chunk
        {
            public Transform t;
            public Vector3 v;
            public Vector3 w;
            public bool rest;
        }

        /// <summary>
        /// Dam shares Ascend's value, so the two names compare equal and a switch can carry only
        /// one of them as a case label.
        /// </summary>
        private enum LastBeat
        {
            Ascend,
            Core,
            Return,
            Charge,
            Aim,
            Struck,
            Beg,
            Lift,
            Throw,
            Sharks,
            Light,
            // The first beat under the name its step reads: StartDamEnding opens on Ascend, and
            // StepDamEnding steps it as Dam (DROP THROUGH THE DISH INTO THE RECEIVER).
            Dam = Ascend,
        }

        private enum Part
        {
            Idle,
            Film,
            ToTower,
            Climb,
            Top,
            Fall,
            After,
            Reveal,
            Man,
            Street,
            Crater,
            SewerLine,
            Sewer,
            Sea,
            DamEnd,
            Apex,
        }

        private enum Score
        {
            Game,
            Hush,
            Climb,
            Crown,
            Fall,
            Land,
            Rung,
            Cat,
            CatSting,
            Wolf,
            WolfSting,
            Sea,
        }

        private enum St
        {
            None,
            Cat,
            Cats,
            Wolf,
            Wolves,
            Drop,
            CatAccel,
            WolfAccel,
        }

        private enum TalonPass
        {
            Free,
            Lift,
            Dive,
            PullUp,
        }
    }
}
