/*
 * Builds the lab's flat table of tunable rows, one per setting, for every animal form the giant
 * can take. A single static method appends rows in a fixed section order, each made by the helper
 * L. The order runs from settings shared by every form, through each form's size, run, moves,
 * lenses, air and muscles, to each form's blow timings. The bear and wolf moves are added through
 * Beats, with indices running on across both animals. The finished list is returned as an array,
 * so the row order set here is the order the caller receives.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingAnimalLab : MonoBehaviour
    {
        /// <summary>
        /// Each L call passes, in order, a form tag, a group heading, a label, a dotted field path,
        /// then min, max, step, a unit, a help line, a second dotted name or null, a flag, and a
        /// set of choice names or null. The form tag is "ALL" for rows shared by every form, "*"
        /// for rows whose path carries a {F} token, or a single form's name. The flag is true only
        /// on the ten size rows, the ones whose help says the body is made again. No row before the
        /// end depends on any other, so rows can be moved within a section freely.
        /// </summary>
        private static Tpl[] BuildTable()
        {
            // 160 is only a starting capacity. The rows added below come to more than that once
            // the muscle loops and the bear and wolf beats are counted, and a List<T> grows as
            // needed, so the number bounds nothing.
            List<Tpl> l = new List<Tpl>(160);

            // ---- EVERY ANIMAL, in any form ---------------------------------------
            l.Add(L("ALL","EVERY FORM","pace","SwingApexGiant.PaceK",                            0.4f,   2.5f, 0.05f,"×",  "Every land form's run and burst, over its own table's.", "character.giant pace", false, null));
            // The range runs from 0.6 to 1 in hundredths. At 1, per its help line, a form runs
            // flat out only with the stick at the very edge, and at 0.6 it does so from a bit over
            // half a push. This row has no second dotted name, like most rows in this section.
            l.Add(L("ALL","EVERY FORM","run at stick","SwingApexGiant.StickRunAt",              0.6f,   1f,   0.01f,  "",   "How far the stick is pushed before a form runs flat out (on a pad; there is no sprint button). 1: only at its very edge.", null, false, null));
            // A degree threshold from 10 to 120 in steps of 5. At 45, per the help line, a stick
            // 60° off the facing turns the form on the spot, while one 30° off walks it round a
            // curve.
            l.Add(L("ALL","EVERY FORM","turn on the spot from","SwingApexGiant.TurnAt",          10f,    120f, 5f,    "°",  "Stood, the stick this far off where it faces and it turns where it stands first (feet stepping round) instead of walking a curve onto it.", null, false, null));
            // This multiplier applies over each form's own PACE "turn on the spot" row. Per its
            // help line a bigger form is slower by the root of its size, so a form at 4× its
            // reference turns at half its spin rate times this factor.
            l.Add(L("ALL","EVERY FORM","turn on the spot speed","SwingApexGiant.TurnK",          0.3f,   3f,   0.05f, "×",  "Every form's turn on the spot over its own (each form's PACE 'turn on the spot'; a bigger one is slower round by the root of its size).", null, false, null));
            // The range is 15 to 180° in steps of 5. At 180 a full push walks off without
            // finishing the turn at all, while at 15 it comes almost all the way round before it
            // goes.
            l.Add(L("ALL","EVERY FORM","full push walks off from","SwingApexGiant.TurnGoFrom",  15f,    180f, 5f,    "°",  "A full push lets it walk on along its heading from this many degrees short of the way it's turning to (a light push turns it all the way round first).", null, false, null));
            // The range starts at 90, so a pivot is only ever offered for a stick pulled at least
            // square to the way the form is going. The range ends at 175, just short of directly
            // behind.
            l.Add(L("ALL","EVERY FORM","pivot from","SwingApexGiant.PivotAt",                    90f,    175f, 5f,    "°",  "Going, the stick pulled this far round behind it and it plants and pivots tight instead of looping round.", null, false, null));
            // A multiplier from 1 to 5. At 1, a pivot's planted feet grip no harder than the
            // form's own running-turn grip from its PACE "grip in a turn" row.
            l.Add(L("ALL","EVERY FORM","pivot grip","SwingApexGiant.PivotGrip",                  1f,     5f,   0.1f,  "×",  "How hard its planted feet turn its way round in a pivot, over its grip in a running turn. More: tighter.", null, false, null));
            // At 1, a pivot brakes at the form's own PACE braking. Per the help line, the elephant
            // ignores this and stays at its own braking.
            l.Add(L("ALL","EVERY FORM","pivot braking","SwingApexGiant.PivotBrake",              1f,     3f,   0.05f, "×",  "How much harder it brakes in a pivot than its own braking (the elephant's tonnes always at its own).", null, false, null));
            // This multiplier applies over each form's PACE "jump" row. With a form jump of 1
            // height and this at 1.5, the apex comes to 1.5 body heights.
            l.Add(L("ALL","EVERY FORM","jump","SwingApexGiant.LeapK",                            0.4f,   2.5f, 0.05f,"×",  "Every form's jump apex, over its own table's.", "character.giant jump", false, null));
            // The help line names only the cat and the ape, although the per-form WallLeapers rows
            // further down also carry a leap strength for every form.
            l.Add(L("ALL","EVERY FORM","wall leaps","SwingApexGiant.WallLeapK",                  0.3f,   3f,   0.05f, "×",  "The cat's and the ape's leaps off a face.", "character.wall leaps", false, null));
            // Unlike the other rows here, the unit is a count of the giant's own wounds. It runs
            // from 1 to 12 in halves, so half-wound values are allowed.
            l.Add(L("ALL","EVERY FORM","wounds to kill a giant","SwingApexGiant.Toughness",      1f,     12f,  0.5f,  "×",  "How many of his own wounds a giant takes before it falls.", "character.a giant takes", false, null));
            // The minimum is 0, which per the help line switches hit-stop off entirely rather than
            // shortening it.
            l.Add(L("ALL","EVERY FORM","hit-stop","SwingApexGiant.HitStopK",                     0f,     3f,   0.05f, "×",  "How long the game holds still when a form's blow or body lands on someone, over the code's (0: never).", null, false, null));
            // The only row in this section whose path names SwingLooseCars, and its unit is m/s².
            // At 25.2 it is about 2.6 times real gravity, which per the help line gives throws
            // their quick arc.
            l.Add(L("ALL","EVERY FORM","car gravity","SwingLooseCars.CarG",                        5f,     50f,  0.1f,  "m/s²", "How fast a thrown or knocked car falls, and the arc its throws are aimed on (9.8 is real; 25.2 gives a throw its quick arc).", null, false, null));
            // The blows any animal's drawn limb lands with.
            l.Add(L("ALL","AIMED BLOWS (EVERY ANIMAL)","reach past touching","SwingContact.AssistMargin",   0f,   15f,  0.25f, "m",    "How far short an aimed blow may fall and still be bent onto them (times the root of the animal's size). 0: exact contact only.", null, false, null));
            // This row works with AssistMargin above. The margin sets how short a blow may fall
            // and still be helped, and this sets the share of the gap that is closed. At 0.5, a
            // fist 2 m short is bent about 1 m of the way.
            l.Add(L("ALL","AIMED BLOWS (EVERY ANIMAL)","how much it bends","SwingContact.AssistStrength",0f,  1f,    0.05f, "",     "How much of the gap the bend closes: 1 reaches them, 0 no help.", null, false, null));
            // This caps the bend from the two rows above in degrees of limb turn, from 0 to 120.
            // At 0 no limb is turned, whatever the margin and strength are.
            l.Add(L("ALL","AIMED BLOWS (EVERY ANIMAL)","limb turns at most","SwingContact.AssistMaxTurn",0f, 120f,   1f,   "°",     "The most its drawn limb is turned toward them.", null, false, null));
            // A car hit by any animal's blow.
            l.Add(L("ALL","BLOWS ON CARS (EVERY ANIMAL)","car springs off a blow","SwingLooseCars.BlowRestitution",0f, 1f, 0.05f,"",
                "How much a struck car bounces away at a slow blow. 0: it leaves at the limb's own speed. 1: at twice it, like a steel ball. A crumpling car is about 0.25, and gives back less the harder it is hit.", null, false, null));
            // The maximum is 1.5, above the 1 of a full grip. The help line gives only the 0 end:
            // a glancing limb slips off.
            l.Add(L("ALL","BLOWS ON CARS (EVERY ANIMAL)","a glancing blow's grip","SwingLooseCars.BlowFriction",0f,1.5f,0.05f,"",
                "How much a limb sliding across a car drags it along. 0: a glancing limb slips off it.", null, false, null));
            // At 1 the blow counts where it touched. Values below 1 move the lever arm toward the
            // car's middle, trading spin and rolling for straight shove, and values up to 1.5 push
            // it past the contact point.
            l.Add(L("ALL","BLOWS ON CARS (EVERY ANIMAL)","spin and roll from a blow","SwingLooseCars.BlowLever",0f,1.5f,0.05f,"×",
                "How far off the car's middle a blow counts as landing. 1: where it touched. Lower: more shove, less spin and rolling over.", null, false, null));
            // The unit is kilojoules, from 5 to 200 in steps of 5. Per the help line a car has six
            // lives, so at 50 kJ a car takes six blows that each leave at least 50 kJ in its
            // metal.
            l.Add(L("ALL","BLOWS ON CARS (EVERY ANIMAL)","blow that costs a car a life","SwingLooseCars.BlowWreckKJ",5f,200f,5f,"kJ",
                "The energy a blow must leave in a car's metal to take one of its six lives. Higher: cars last longer under his fists.", null, false, null));
            // Only whole numbers from 1 to 6 are allowed. At 30 frames a second and a value of 3,
            // each frame's car motion is cut into three steps of about 11 ms.
            l.Add(L("ALL","BLOWS ON CARS (EVERY ANIMAL)","steps in a slow frame","SwingLooseCars.StepsMost",1f,6f,1f,"",
                "How many steps a long frame is cut into, so loose cars fly at real speed at a low frame rate. 1: one step a frame, and they drift in slow motion under 30 frames a second.", null, false, null));
            // Per the help line the value is speed squared over gravity times limb length. Taking
            // 9.8 for gravity, 20 and 36 m/s put the giant ape's limb near 6.6 m long. Bigger
            // forms therefore get faster top strikes at the same setting.
            l.Add(L("ALL","BLOWS ON CARS (EVERY ANIMAL)","a limb's top speed","SwingContact.LimbFroude",5f,40f,1f,"",
                "The fastest a limb can strike anything at its size: its speed squared, over gravity times its length. 20: the giant ape's fist tops out at 36 m/s.", null, false, null));
            // A multiplier over the limb's own weight. Per the help line, 2.5 makes the giant
            // ape's fist land as 16 tonnes, which puts that fist near 6.4 tonnes on its own.
            l.Add(L("ALL","BLOWS ON CARS (EVERY ANIMAL)","body behind a limb","SwingContact.LimbBrace",1f,6f,0.25f,"×",
                "How much weight is behind a limb's own blow (a punch, a swipe), over the limb's own. 2.5: the giant ape's fist lands as 16 tonnes.", null, false, null));
            // Unlike LimbBrace, this is a share of the limb's own weight rather than a multiple of
            // it, so it runs only from 0.05 to 1.
            l.Add(L("ALL","BLOWS ON CARS (EVERY ANIMAL)","a striding limb's weight","SwingContact.LimbSwing",0.05f,1f,0.05f,"×",
                "What a hand or foot swung forward in its stride lands with, of the limb's own weight. Lower: the cars he runs through are knocked less far by his hands.", null, false, null));
            // This one scales a foot's strike speed by the giant's own speed rather than by the
            // limb's size, and it sits under SwingApexGiant rather than SwingContact.
            l.Add(L("ALL","BLOWS ON CARS (EVERY ANIMAL)","a walking foot's speed","SwingApexGiant.TreadSwing",1f,6f,0.25f,"×",
                "The fastest a walking or running foot strikes a car, times his own speed. Lower: cars he walks through are shoved, not hit.", null, false, null));

            // ---- EACH FORM'S SIZE ------------------------------------------------
            l.Add(L("CAT",Size,"size","SwingApexGiant.CatScale",2f,10f,0.1f,"×",
                "Times a big cat. The body is made again at it a moment after you let go.", "character.giant cat", true,null));
            // Min 0, max 1 and step 1 allow exactly two values, and the two choice names map onto
            // them in order: 0 is LION and 1 is TIGER. Adding a third kind would need both a third
            // name and the max raised to 2.
            l.Add(L("CAT",Size,"lion or tiger","SwingApexGiant.CatKind",0f,1f,1f,"",
                "Which big cat. The body is made again.", "character.giant cat is a", true,new[]{"LION","TIGER"}));
            // The only size row given in metres rather than as a multiple of a real animal,
            // running from 8 to 50 m in whole metres.
            l.Add(L("SNAKE",Size,"length","SwingApexGiant.SnakeLength",8f,50f,1f,"m",
                "Nose to tail. The body is made again at it.", "character.giant snake", true,null));
            // Its minimum of 1.5 is higher than the elephant's and crocodile's 1, so the shark
            // never drops to real great white size here.
            l.Add(L("MEGALODON",Size,"size","SwingApexGiant.SharkScale",1.5f,5f,0.1f,"×",
                "Times a great white. The body is made again at it.", "character.giant megalodon", true,null));
            // The bear, wolf and elephant size rows sit side by side, but each has its own range;
            // only the bear and the wolf share the same 1.5 to 10.
            l.Add(L("BEAR",Size,"size","SwingApexGiant.BearScale",1.5f,10f,0.1f,"×",
                "Times a grizzly. The body is made again at it.", "character.giant bear", true,null));
            l.Add(L("WOLF",Size,"size","SwingApexGiant.WolfScale",1.5f,10f,0.1f,"×",
                "Times a grey wolf. The body is made again at it.", "character.giant wolf", true,null));
            // The elephant's size tops out at 5×, the lowest ceiling of the multiple-based size
            // rows.
            l.Add(L("ELEPHANT",Size,"size","SwingApexGiant.ElephantScale",1f,5f,0.1f,"×",
                "Times a cow elephant. The body is made again at it.", "character.giant elephant", true,null));
            // The second dotted name holds two names joined by a bar, the only row to do so. Per
            // the help line, 17.5× is the King Kong silverback at 9 m on all fours, which puts the
            // zoo's ape near 0.5 m.
            l.Add(L("APE",Size,"size","SwingApexGiant.ApeScale",4f,30f,0.5f,"×",
                "Times the zoo's ape: 17.5 is the King Kong silverback, 9 m on all fours. The body is made again at it.",
                "character.giant gorilla|character.giant ape", true,null));
            // Steps are halves here, as on the ape and crocodile rows, where the other size rows
            // step in tenths.
            l.Add(L("EAGLE",Size,"size","SwingApexGiant.EagleScale",2f,20f,0.5f,"×",
                "Times a bald eagle. The body is made again at it.", "character.giant eagle", true,null));
            // The crocodile's moves rows below quote their defaults "at 5×", a point inside this 1
            // to 12 range.
            l.Add(L("CROCODILE",Size,"size","SwingApexGiant.CrocScale",1f,12f,0.5f,"×",
                "Times the zoo's crocodile. The body is made again at it.", "character.giant crocodile", true,null));

            // ---- EVERY FORM'S RUN AND JUMP ---------------------------------------
            l.Add(L("*",Pace,"cruise","SwingApexGiant.Paces[{F}].cruise",                            1f,     60f,  0.5f,  "m/s", "Its run on the stick, at its reference size (bigger runs faster by the root of its size).", null, false, null));
            // Burst is a multiple of cruise, not a speed. With cruise 20 m/s and burst 1.5, top
            // speed with RT held is 30 m/s at the reference size. By the cruise row's root rule, a
            // form at 4× that size runs twice as fast at both.
            l.Add(L("*",Pace,"burst","SwingApexGiant.Paces[{F}].burst",                              1f,     3f,   0.05f, "×",   "RT held: its top speed over its cruise.", null, false, null));
            // Acceleration, braking and grip are all in g. At 0.5 g a form gains about 4.9 m/s
            // each second, so from rest it reaches a 20 m/s cruise in about 4 s.
            l.Add(L("*",Pace,"acceleration","SwingApexGiant.Paces[{F}].accel",                       0.1f,   3f,   0.05f, "g",   "How hard it gets going.", null, false, null));
            // This is the braking that the EVERY FORM "pivot braking" row multiplies.
            l.Add(L("*",Pace,"braking","SwingApexGiant.Paces[{F}].brake",                            0.1f,   3f,   0.05f, "g",   "How hard it stops.", null, false, null));
            // This is the grip that the EVERY FORM "pivot grip" row multiplies. It bounds turning
            // at speed together with the "tightest turn" row below.
            l.Add(L("*",Pace,"grip in a turn","SwingApexGiant.Paces[{F}].grip",                      0.1f,   4f,   0.05f, "g",   "How tight it can turn at speed: less is a wider circle.", null, false, null));
            // This per-form spin is what the EVERY FORM "turn on the spot speed" multiplies. Per
            // the help line it also caps how far the pivot turns the form.
            l.Add(L("*",Pace,"turn on the spot","SwingApexGiant.Paces[{F}].spin",                    20f,    400f, 5f,    "°/s", "How fast it turns round where it stands off the stick, at its reference size (bigger is slower by the root of its size), and the most its pivot turns it.", null, false, null));
            // The unit is the form's own body heights, so a form of 3 m height at 0.5 jumps 1.5 m
            // before the EVERY FORM jump multiplier.
            l.Add(L("*",Pace,"jump","SwingApexGiant.Paces[{F}].jump",                                0f,     3f,   0.05f, "heights", "Its jump's apex, in its own body heights (0: none).", null, false, null));
            // The value is a share from 0 to 1. At 0.5, half the speed a push asks for waits until
            // the body has come round to the stick's way.
            l.Add(L("*",Pace,"pivot off a stand","SwingApexGiant.Paces[{F}].pivot",                  0f,     1f,   0.05f, "",    "Off a standstill, how much of its speed waits for its body to come round (0: the stick's way at once).", null, false, null));
            // The value is in seconds. Here 0 means burst for as long as RT is held, not no burst
            // at all.
            l.Add(L("*",Pace,"burst lasts","SwingApexGiant.Paces[{F}].burstFor",                     0f,     5f,   0.1f,  "s",   "Seconds of burst in it (0: as long as RT is held).", null, false, null));
            // The radius is in the form's own lengths. At 0 the grip row alone sets the turn, so
            // only values above 0 set a floor on the turn circle.
            l.Add(L("*",Pace,"tightest turn","SwingApexGiant.Paces[{F}].turnR",                      0f,     1f,   0.01f, "lengths", "Its tightest turn's radius in its own lengths (0: its grip's only).", null, false, null));
            // The shark's cruise, burst and turn are rows of their own, with named fields rather
            // than the {F} Paces rows, and burst here is a speed in m/s rather than a multiple.
            l.Add(L("MEGALODON",Pace,"cruise","SwingApexGiant.MegaCruise",                           8f,     50f,  1f,    "m/s", "Its swim on the stick.", "character.megalodon cruise", false, null));
            // The ranges overlap: cruise can go up to 50 m/s and burst can go down to 15. Nothing
            // in the table keeps burst above cruise.
            l.Add(L("MEGALODON",Pace,"burst","SwingApexGiant.MegaTop",                               15f,    90f,  1f,    "m/s", "RT held.", "character.megalodon burst", false, null));
            // A plain multiplier with no reference given, from 0.4 to 2.
            l.Add(L("MEGALODON",Pace,"turn","SwingApexGiant.MegaTurn",                               0.4f,   2f,   0.05f, "×",   "How hard it turns.", "character.megalodon turn", false, null));
            // A cling time in seconds. Per the help line, once it runs out the cat slides down the
            // face.
            l.Add(L("CAT",Moves,"clings to a face","SwingApexGiant.CatClingFor",                  0.5f,   4f,   0.1f,  "s",   "On a face this long, then it slides.", "character.giant cat clings", false, null));
            // The cat's back, tail and head as it walks and runs; each at zero is held still.
            l.Add(L("CAT",Moves,"back's swing","SwingBigCatRig.CatBackK",                         0f,     2.5f, 0.05f, "×",   "How far its back rolls, sways and folds with each stride, over the code's, the zoo's cats with it (0: a plank).", null, false, null));
            // Each swing row scales the code's own motion. Per the help line it also scales the
            // zoo's cats, so changing it affects those animals as well as the giant.
            l.Add(L("CAT",Moves,"tail's swing","SwingBigCatRig.CatTailK",                         0f,     3f,   0.05f, "×",   "How wide its tail sways side to side, over the code's, the zoo's cats with it (0: held still).", null, false, null));
            // At 0 the head is carried level, with no dip as a forepaw takes weight.
            l.Add(L("CAT",Moves,"head's swing","SwingBigCatRig.CatHeadK",                         0f,     3f,   0.05f, "×",   "How far its head dips as each forepaw takes its weight, over the code's, the zoo's cats with it (0: carried level).", null, false, null));
            // The cat's climb up a face.
            l.Add(L("CAT",Moves,"climb: chest off the face","SwingBigCatRig.ClingChestOff",       0.4f,   0.8f,  0.01f, "height",
                "How far off a face its chest rides as it clings and climbs, of its standing height (0.8: as high as it stands).", null, false, null));
            // The unit is the cat's own length. At 0.25 and a 10 m cat, a forepaw reaches 2.5 m up
            // the face each step, and the hind paws reach a little less.
            l.Add(L("CAT",Moves,"climb: paw's reach",      "SwingBigCatRig.ClingReach",           0.1f,   0.4f,  0.01f, "lengths",
                "How far up a face each forepaw reaches in a step, in its own lengths, its hind paws a little less.", null, false, null));
            // Degrees of side bend from girdle to girdle, up to 40. This row acts only on a face,
            // separately from the walking "back's swing" row.
            l.Add(L("CAT",Moves,"climb: back's swing",     "SwingBigCatRig.ClingBendDeg",         0f,     40f,   1f,    "deg",
                "Up a face, how far its back bends from side to side with its reaching paws (girdle to girdle).", null, false, null));
            // The roll lifts the reaching side off the face, up to 20° in half-degree steps.
            l.Add(L("CAT",Moves,"climb: shoulders' roll",  "SwingBigCatRig.ClingRollDeg",         0f,     20f,   0.5f,  "deg",
                "Up a face, how far each girdle rolls its reaching side up off the face.", null, false, null));
            // This rate is relative to the cat's size's own pace, so it holds its meaning as the
            // size row changes.
            l.Add(L("CAT",Moves,"climb pace",              "SwingApexGiant.CatClimbK",            0.3f,   3f,    0.05f, "×",
                "How fast it crawls up a face, over its size's own.", null, false, null));
            // The bear's and the wolf's back, tail and head with each stride.
            l.Add(L("BEAR",Moves,"back's swing",         "SwingBeastRig.BearBackK",            0f,     2.5f, 0.05f, "×",   "How far its back rolls, sways and bunches with each stride, over the code's, the zoo's bears with it (0: a plank).", null, false, null));
            // Like the cat rows, these scale the zoo's bears too, not only the giant.
            l.Add(L("BEAR",Moves,"tail's swing",          "SwingBeastRig.BearTailK",            0f,     3f,   0.05f, "×",   "How far its tail sways as it goes and lags its hips' rise and fall, over the code's, the zoo's bears with it.", null, false, null));
            // Per the help line one row covers two motions: a side swing at a walk and a nod at a
            // run.
            l.Add(L("BEAR",Moves,"head's swing",          "SwingBeastRig.BearHeadK",            0f,     3f,   0.05f, "×",   "How far its head swings side to side at a walk and nods at a run, over the code's, the zoo's bears with it.", null, false, null));
            // The wolf rows repeat the bear's three with their own fields under SwingBeastRig. The
            // wolf's back "bends" where the bear's "sways".
            l.Add(L("WOLF",Moves,"back's swing",         "SwingBeastRig.WolfBackK",            0f,     2.5f, 0.05f, "×",   "How far its back rolls, bends and folds with each stride, over the code's, the zoo's wolves with it (0: a plank).", null, false, null));
            // The tail's sway and its lag behind the hips share this one multiplier.
            l.Add(L("WOLF",Moves,"tail's swing",          "SwingBeastRig.WolfTailK",            0f,     3f,   0.05f, "×",   "How far its tail sways as it goes and lags its hips' rise and fall, over the code's, the zoo's wolves with it.", null, false, null));
            // Like the bear row above it, one multiplier covers both the walk's side swing and the
            // run's nod.
            l.Add(L("WOLF",Moves,"head's swing",          "SwingBeastRig.WolfHeadK",            0f,     3f,   0.05f, "×",   "How far its head swings side to side at a walk and nods at a run, over the code's, the zoo's wolves with it.", null, false, null));
            // The bear's climb up a face, and its charge's launch.
            l.Add(L("BEAR", Moves, "climb: chest off the face", "SwingBeastRig.BearFaceChest", 0.36f, 0.6f, 0.005f, "×",
                "How far off a face its chest rides as it climbs, of its size (0.445: its chest's own depth, its belly just clear of the wall).", null, false, null));
            // The unit is a share of the arm, so at 0.6 a forepaw takes hold at six tenths of an
            // arm's length above the shoulder.
            l.Add(L("BEAR", Moves, "climb: forepaw's reach", "SwingBeastRig.BearFaceReach", 0.4f, 0.9f, 0.01f, "arm",
                "How high over its shoulder a forepaw takes hold as it climbs, of its arm.", null, false, null));
            // Tuck in degrees up to 30, which rounds the back as the hind feet come up under it.
            l.Add(L("BEAR", Moves, "climb: back's tuck", "SwingBeastRig.BearFaceTuckDeg", 0f, 30f, 1f, "deg",
                "How far its pelvis tucks under as its hind feet come up the face under it (its back rounds).", null, false, null));
            // The launch time is a share of the move's time. At 0.2 of a 1 s move, the charge's
            // speed builds over 0.2 s off the hind legs; at 0 it all arrives in the frame of the
            // press.
            l.Add(L("BEAR", Moves, "charge: its launch", "SwingApexGiant.BearChargeLaunch", 0f, 0.4f, 0.01f, "move", "How long its charge's launch takes off its hind legs, of its move time (0: all of its speed in the press's frame).", null, false, null));
            // The ape's climb.
            l.Add(L("APE",Moves,"climb rate",           "SwingApexGiant.ApeClimbK",              0.3f,   3f,    0.05f, "×", "Its climb's rate over its size's own: its pace up a face, its hands' reach for each hold and its haul over the top, all that much quicker.", "character.giant ape climbs", false, null));
            // Measured over the arm's length. At 2 a hand searches twice an arm for a hold on RT
            // or LT.
            l.Add(L("APE",Moves,"hold search reach",    "SwingApexGiant.ApeReachK",              0.5f,   3f,    0.05f, "×", "How far a hand searches for a hold (RT, LT), over its arm.", null, false, null));
            // At 1.05, per the help line, the ape never swings over the top of a hold. Values
            // below 1 make the grip slide before the swing reaches level.
            l.Add(L("APE",Moves,"swing's top",          "SwingApexGiant.ApeTopK",                0.6f,   1.6f,  0.01f, "×", "Past this, over the speed that swings it level with its hold, its grip slides (1.05: it never goes over the top of a hold).", null, false, null));
            // One multiplier sets how fast the arm and legs let out at an arc's end, and also how
            // a hand caught short straightens its arm.
            l.Add(L("APE",Moves,"arm's give",           "SwingApexGiant.ApeGiveK",               0f,     1.5f,  0.05f, "×", "How fast its arm and legs let out again at the end of an arc, and a hand caught short lets its arm out to straight.", null, false, null));
            // In m/s at the slider's size, a separate knob from the "climb rate" multiplier above.
            l.Add(L("APE",Moves,"climb pace",           "SwingApexGiant.ApeClimbRate",           1f,     20f,   0.25f, "m/s", "Its mean pace up a face at the slider's size.", null, false, null));
            // The group is given as a string rather than the Moves name. Per the help line the row
            // shows only once the ape has climbed. A duty of 0.69 keeps each limb on the face for
            // 69% of a cycle.
            l.Add(L("APE","ITS CLIMB'S GAIT",           "duty factor",      "SwingApexGiant.LabApeClimb.duty",          0.3f,  0.95f, 0.01f, "",  "Each limb on the face for this share of the cycle (a wild gorilla's 0.69). Shows once it has climbed.", null, false, null));
            // At 0.62, each hand lands 0.62 of a cycle after the foot below it, which per the help
            // line gives the order left foot, right hand, right foot, left hand.
            l.Add(L("APE","ITS CLIMB'S GAIT",           "limb phase",       "SwingApexGiant.LabApeClimb.limbPhase",     0f,    1f,    0.01f, "",  "Each hand comes down this share of a cycle after the foot below it (0.62: left foot, right hand, right foot, left hand).", null, false, null));
            // Per the help line this never falls under the speed that carries a swing to the
            // "arc's top" angle below, so raising that angle can override a low setting here.
            l.Add(L("APE",Moves,"fastest swing",        "SwingApexGiant.ApeSwingTop",            5f,     40f,   0.5f,  "m/s", "The speed at the bottom of a swing its pump builds to, at the slider's size (never under the one that carries it to the arc's top below).", null, false, null));
            // Capped at 89, just short of level. 85 lays the ape out nearly level for the
            // street-crossing reach.
            l.Add(L("APE",Moves,"arc's top",            "SwingApexGiant.ApeArcMost",             60f,    89f,   1f,    "deg", "How far up its front its pump builds a swing (85: laid out nearly level, the reach that crosses a street).", null, false, null));
            // In the hang's length, up to 0.3. The pump runs only while the stick is held.
            l.Add(L("APE",Moves,"pump: legs",           "SwingApexGiant.ApePumpK2",              0f,     0.3f,  0.01f, "hang", "How far its legs curl up its line through the fast part of a swing (the stick held). 0: no pump.", null, false, null));
            // This arm pull adds to the legs' pump, and only while the swing is well short of its
            // top.
            l.Add(L("APE",Moves,"pump: arm",            "SwingApexGiant.ApePullK",               0f,     0.4f,  0.01f, "hang", "How far its arm bends on top of that while the swing is well short of its top (the pull-up through the bottom).", null, false, null));
            // Per the help line, 0.6 is 144 W/kg at ×17.5, so 1 gives 240 W/kg. Lower power means
            // more swings to build to the top.
            l.Add(L("APE",Moves,"muscle power",         "SwingApexGiant.ApePowerK",              0.1f,   2f,    0.05f, "×", "The most work its pump and its arm do a second, over its climb's own (0.6: 144 W/kg at ×17.5). How many swings it takes to build.", null, false, null));
            // The time in seconds for the arm's pull to ramp in as a hand closes, given at the
            // slider's size.
            l.Add(L("APE",Moves,"catch softness",       "SwingApexGiant.ApeCatchSoft",           0.02f,  0.5f,  0.01f, "s", "How long its arm's pull takes to come on as a hand closes, at the slider's size.", null, false, null));
            // The pull's cap in g, from 1.5 to 6. Past it the line runs out through the hand
            // rather than holding.
            l.Add(L("APE",Moves,"grip",                 "SwingApexGiant.ApeGripG",               1.5f,   6f,    0.05f, "g", "The most its arm's pull and its weight together turn its way; past it the line runs out through its hand.", null, false, null));
            // The gorilla's back with each stride and up a face; each at zero is a plank.
            l.Add(L("APE",Moves,"back's swing",         "SwingPrimate.GorillaBackK",           0f,     2.5f,  0.05f, "×",   "How far its shoulders and hips turn and roll against each other each stride, its back bunches in the bound and its hips trail its chest in a turn, over the code's. 0 is the old plank.", null, false, null));
            // These degrees apply at each back joint, on top of the girdle swing from
            // GorillaBackK.
            l.Add(L("APE",Moves,"back's own bend",      "SwingPrimate.GorillaKinkDeg",         0f,     5f,    0.05f, "deg", "Each of its back's joints' own bend with each stride (to the side walking, bunched and stretched bounding), on top of its girdles' swing.", null, false, null));
            // Per joint, so a back of several joints bends its total to the side of the higher
            // hand.
            l.Add(L("APE",Moves,"climb: back's bend",   "SwingPrimate.GorillaClimbBendDeg",    0f,     12f,   0.25f, "deg", "Up a face, how far each of its back's joints bends to the side of its higher hand (its flank under the reaching arm drawn long).", null, false, null));
            // This stretches the wind-up of every blow named in the help line, but per that line
            // the first move still starts on the press.
            l.Add(L("APE",Moves,"blow's wind-up",       "SwingApexGiant.ApeWindK",               0.4f,   2.5f,  0.05f, "×", "How long each blow (X X X, B B, the throw) is drawn back before it goes. Longer reads heavier; its first move still starts on the press.", null, false, null));
            // Per the help line, pressing X again picks up the next blow from halfway through this
            // recovery.
            l.Add(L("APE",Moves,"blow's recovery",      "SwingApexGiant.ApeRecoverK",            0.4f,   2.5f,  0.05f, "×", "How long its fist takes back to its knuckles after a blow. X again goes into the next from half way.", null, false, null));
            // A floor only: per the help line a far target always gets as much body as its reach
            // needs.
            l.Add(L("APE",Moves,"body into a blow",     "SwingApexGiant.ApeCommitK",             0f,     2.5f,  0.05f, "×", "The least of its body that goes into a blow at someone near (a far one always gets what its reach needs).", null, false, null));
            // The distance is over a tenth of the ape's size. At 1 and size 17.5, that is 1.75
            // times this factor. At 0 it never leaves its stance.
            l.Add(L("APE",Moves,"drive on planted feet", "SwingApexGiant.ApeGlideK",              0f,     1.5f,  0.05f, "×", "How far it drives forward over its planted hands and feet for one out of reach, over a tenth of its size. 0: it never leaves its stance.", null, false, null));
            // At 1, per the help line, the charge turns 70° a second, so 2 gives 140° and 0 runs
            // dead straight.
            l.Add(L("APE",Moves,"charge steers",        "SwingApexGiant.ApeChargeHomeK",         0f,     3f,    0.05f, "×", "How hard RT's charge turns onto the one it was aimed at (70 degrees a second at 1). 0: dead straight.", null, false, null));
            // A speed in m/s along the aim. Together with the lift row, it sets the launch whose
            // fall follows the car gravity row.
            l.Add(L("APE",Moves,"throw's speed",        "SwingApexGiant.ApeThrowSpeed",          8f,     50f,   0.5f,  "m/s", "How fast one thrown from its hand leaves it, the way it's aimed.", null, false, null));
            // Added upward on top of the throw's speed. At 0 the throw leaves flat along the aim.
            l.Add(L("APE",Moves,"throw's lift",         "SwingApexGiant.ApeThrowLift",           0f,     25f,   0.5f,  "m/s", "How much of the throw goes up.", null, false, null));
            // At 1 the knuckles start a twenty-fifth of the ape's size past its middle and drift
            // to a seventeenth. At 0 the sweep stops at the middle.
            l.Add(L("APE",Moves,"charge's plough",      "SwingApexGiant.ApePloughK",             0f,     2f,    0.05f, "×", "How far across its path its leading forearm is swept as RT's charge arrives at someone (1: its knuckles a twenty-fifth of its size past its middle, drifting on to a seventeenth). 0: only as far as its middle.", null, false, null));
            // Per the help line, 0.2 is 1.75 m at ×17.5, so a kerb at a fifth of that is 0.35 m.
            // At 0, everything in the street stops the ape.
            l.Add(L("APE",Moves,"goes through things under", "SwingApexGiant.ApeSmallK", 0f, 0.4f, 0.01f, "height", "What in the street is small to it, as a share of its height on all fours (0.2: 1.75 m at ×17.5): posts, bollards, hydrants, bins, benches and signs go over or are gone through, and a kerb a fifth of that is walked over. 0: everything stops it as before.", null, false, null));
            // The gorilla's hands and shoulders on a hold.
            l.Add(L("APE",Moves,"fingers close in",              "SwingPrimate.ApeGripClose",          0.02f, 0.3f, 0.01f, "s",    "How long its fingers take to close on a hold as its hand lands on it, and to open before the hand leaves.", null, false, null));
            // Degrees up to 85. Past this the hand turns on the hold rather than the wrist bending
            // further.
            l.Add(L("APE",Moves,"wrist's side bend",             "SwingPrimate.ApeWristMost",          20f,   85f,  1f,    "deg",  "How far its wrist bends sideways on a hold as its body swings under it; past this the hand turns on the hold.", null, false, null));
            // At 0 a hooked palm stays flat on its face. Up to 24° it turns on its fingers along
            // the edge.
            l.Add(L("APE",Moves,"hooked hand's turn",            "SwingPrimate.ApeHookTurn",           0f,    24f,  1f,    "deg",  "How far a hand hooked over a ledge or round a corner turns on its fingers as its arm swings along the edge. 0: its palm stays flat on its face.", null, false, null));
            // Per g of pull, capped at 45 in all per the help line. At 40 a 1 g pull lifts the
            // shoulder 40° and a 2 g pull stops at 45.
            l.Add(L("APE",Moves,"shoulder's rise a g",           "SwingPrimate.ApeGirdleGive",         0f,    40f,  1f,    "deg",  "How far each g of its arm's pull draws its shoulder up its collar bone toward its ear, past where the arm's lift has it (45 at the most). 0: the shoulder only follows the arm.", null, false, null));
            // A spring rate in Hz given at ×17.5. It works with the damping row below as one
            // spring.
            l.Add(L("APE",Moves,"shoulder's spring",             "SwingPrimate.ApeGirdleHz",           0.5f,  6f,   0.1f,  "Hz",   "How quickly its shoulder girdle gives under a catch and comes back, at the slider's ×17.5.", null, false, null));
            // The range stays below 1, so the shoulder always rides a little past and back.
            l.Add(L("APE",Moves,"shoulder's damping",            "SwingPrimate.ApeGirdleZeta",         0.2f,  0.98f, 0.02f,"",     "Under 1 it rides a little past and back as a catch's pull comes on.", null, false, null));
            // At 1 the hips hang right under the gripping shoulder, and at 0 the spine lies along
            // the arm's line.
            l.Add(L("APE",Moves,"hangs tilted",                  "SwingPrimate.ApeHangTilt",           0f,    1f,   0.05f, "",     "How far its trunk turns under the gripping shoulder on a hang (1: its hips right under that joint; 0: its spine along its arm's line).", null, false, null));
            // In hangs of about 16 m each, so 1.2 reaches a wall about 19 m off. At 0, LT does
            // nothing on the street.
            l.Add(L("APE",Moves,"hold from the street",          "SwingApexGiant.ApeStreetHold",       0f,    1.2f, 0.05f, "hangs","How far from a wall (in its arm's hangs, about 16 m each) LT on the street still reaches up and takes a hold on it, to swing or climb from. 0: never a bare wall from the street (LT does nothing there; the chest-beat is D-pad down).", null, false, null));
            // A share of LT's reach. At 0.5 with LT reaching 16 m, RT takes a wall on the right
            // nearer than 8 m and any wall nearer than 4 m.
            l.Add(L("APE",Moves,"RT takes a wall",           "SwingApexGiant.ApeStreetHoldRT",     0f,    1f,   0.05f, "×",    "RT is its charge on the street. It takes a hold instead on a wall it faces or the crosshair is on overhead (as far off as LT reaches); on a wall beside it on its right nearer than this share of LT's distance; on any wall nearer than half that. 0: only faced or looked at; 1: a wall on its right as far off as LT.", null, false, null));
            // Only a clock: per the help line the arc, the holds reached and the landing speed are
            // unchanged at any rate. At 2, two seconds of swing pass in each real second.
            l.Add(L("APE",Moves,"swing rate",                     "SwingApexGiant.ApeSwingRate",  0.6f,  2.2f,  0.05f, "×", "How many seconds of its swing pass in one of yours: its pendulum's beat and its flight from hold to hold, faster than a body its size really swings. A clock only: the arc, the holds it reaches and the speed it lands with are the same at any rate. 1: its real beat.", null, false, null));
            // The gorilla's legs hung from its hands.
            l.Add(L("APE",Moves,"legs hang loose",               "SwingPrimate.ApeLegTone",      0f,    4f,    0.05f, "x", "Its legs' muscle tone hung from its hands, against gravity on them (1: as strong as gravity; 0: dead weight on its hips; higher: held stiffly in their hang).", null, false, null));
            // Tone for the tucked legs, against the loose "legs hang loose" tone above.
            l.Add(L("APE",Moves,"legs' tuck",                    "SwingPrimate.ApeLegTuckTone",  0.5f,  8f,    0.1f,  "x", "How hard its legs are drawn up in a tuck (its pump, the street near, a rise): higher snaps them up, lower lets the swing throw them about even tucked.", null, false, null));
            // At 1 the hips and knees stop dead. Lower values let the legs swing on after each
            // swing.
            l.Add(L("APE",Moves,"legs' damping",                 "SwingPrimate.ApeLegZeta",      0.1f,  1.5f,  0.05f, "", "Its hips' and knees' damping hung loose (1: they stop dead; low: they swing on a long while after each swing).", null, false, null));
            // In g, a cap on how much of the hips' acceleration reaches the legs. At 0 the legs
            // hang as if the ape were still.
            l.Add(L("APE",Moves,"legs feel its swing",           "SwingPrimate.ApeLegAccMost",   0f,    10f,   0.25f, "g", "The most of its hips' acceleration its legs are thrown by (0: they hang as if it were still; high: every hand-over cracks them like a whip).", null, false, null));
            // Per metre, with a very small range up to 0.03 in thousandths.
            l.Add(L("APE",Moves,"legs trail the air",            "SwingPrimate.ApeLegDrag",      0f,    0.03f, 0.001f,"/m", "The air's drag on its legs: higher trails them further behind its way at speed.", null, false, null));
            // At 0 the legs move as one. At 1 the left is more bent and quicker to tuck, the right
            // looser and later.
            l.Add(L("APE",Moves,"legs out of step",              "SwingPrimate.ApeLegDephase",   0f,    2f,    0.05f, "", "How unlike its two legs are (0: they move as one; 1: the left the more bent and the quicker to tuck, the right looser and later).", null, false, null));
            // Per the help line, 1300°/s over a 120 Hz frame is 1300 / 120, about 10.8° a frame.
            l.Add(L("APE",Moves,"legs' fastest turn",            "SwingPrimate.ApeLegTurnMost",  400f,  3000f, 50f,  "deg/s", "The fastest a leg's bone turns on its hips (1300 is 10.8 degrees a 120 Hz frame).", null, false, null));
            // The crocodile's jump, swim and dive are quoted at 5× size.
            l.Add(L("CROCODILE",Moves,"jump","SwingApexGiant.CrocJump", 0.1f, 1.5f, 0.05f, "heights", "Its jump, at 5×.", "character.giant crocodile jump", false, null));
            // Given in m/s at 5×.
            l.Add(L("CROCODILE",Moves,"swim","SwingApexGiant.CrocSwim", 2f, 16f, 0.5f, "m/s", "Its swim, at 5×.", "character.giant crocodile swim", false, null));
            // One rate covers both sinking on LT and rising on A.
            l.Add(L("CROCODILE",Moves,"dive and rise","SwingApexGiant.CrocDiveRate", 0.4f, 5f, 0.1f, "m/s", "A rises, LT sinks in the water, at 5×.", "character.giant crocodile dive", false, null));
            // A multiplier on the snake's crawl up a face.
            l.Add(L("SNAKE",Moves,"climbs","SwingApexGiant.SnakeClimbK", 0.3f, 3f, 0.05f, "×", "Its crawl up a face.", "character.giant snake climbs", false, null));
            // The eagle's flight.
            l.Add(L("EAGLE","ITS FLIGHT",                   "a stroke's push",  "SwingApexGiant.StrokePush", 0.2f, 5f, 0.02f, "m/s", "A full wingbeat's push along its way, at 8× (its size scales it).",
                null, false, null));
            // Lift per full wingbeat in m/s, quoted at 8× like the push above.
            l.Add(L("EAGLE","ITS FLIGHT",                   "a stroke's heave", "SwingApexGiant.StrokeHeave",     0.5f, 8f,   0.1f,  "m/s", "A full wingbeat's lift, at 8×.",
                null, false, null));
            // The stoop's cap in m/s, from 20 to 140.
            l.Add(L("EAGLE","ITS FLIGHT",                   "top speed",        "SwingApexGiant.TopSpeed",       20f,   140f, 1f,   "m/s", "A stoop's fastest, capped for play.",
                null, false, null));
            // The most load in g that the pull-out from a dive may reach.
            l.Add(L("EAGLE","ITS FLIGHT",                   "pull-out load",    "SwingApexGiant.PullG",     1f,   10f,  0.1f,  "g", "The most its wings and body take pulling out of a dive.",
                null, false, null));
            // Over a natural stroke. At 2 a wing can be thrown down twice as fast.
            l.Add(L("EAGLE","ITS FLIGHT",                   "wings' quickness", "SwingApexGiant.WingQuick",       0.5f, 4f,   0.05f, "×", "How fast a wing can be thrown down, over a natural stroke.",
                null, false, null));
            // Extra field of view in degrees at the eagle's fastest speed.
            l.Add(L("EAGLE","ITS FLIGHT",                   "lens in a rush",   "SwingApexGiant.EagleRushFov", 0f, 30f, 1f, "°", "How much the lens opens at its fastest.",
                null, false, null));
            // Every form's leaps off a face.
            l.Add(L("*",Leaps,"strength","SwingApexGiant.WallLeapers[{F}].strength", 0f, 3f, 0.05f, "×", "Its leap off a face, over the cat's.", null, false, null));
            // The cling time in seconds for each form. At 0 the form does not hold a face.
            l.Add(L("*",Leaps,"cling",   "SwingApexGiant.WallLeapers[{F}].cling",    0f, 5f, 0.1f,  "s", "How long it holds a face.", null, false, null));
            // A whole count from 0 to 6, where 0 means no limit rather than no leaps.
            l.Add(L("*",Leaps,"leaps in a chain","SwingApexGiant.WallLeapers[{F}].chain", 0f, 6f, 1f, "", "Face to face without touching down (0: no limit).", null, false, null));

            // ---- THE THIRD-PERSON LENS -------------------------------------------
            l.Add(L("*",Lens3,"back","SwingApexGiant.Frames[{F}].back",       0f,  3f,  0.01f,"lengths", "The lens behind it, in its own lengths.", null, false, null));
            // The two "up" rows give height in the form's own heights and in its own lengths, as
            // two separate fields.
            l.Add(L("*",Lens3,"up (heights)","SwingApexGiant.Frames[{F}].upH", 0f,  4f,  0.05f,"heights", "The lens over its feet, in its own heights.", null, false, null));
            // Like "up (heights)", this raises the lens, but it is measured in the form's length.
            l.Add(L("*",Lens3,"up (lengths)","SwingApexGiant.Frames[{F}].upL", 0f,  2f,  0.01f,"lengths", "The lens over its feet, in its own lengths.", null, false, null));
            // The minimum of -1 lets the lens look a length behind the form.
            l.Add(L("*",Lens3,"aim ahead","SwingApexGiant.Frames[{F}].ahead", -1f, 3f,  0.01f,"lengths", "Where the lens looks: this far ahead of it.", null, false, null));
            // The aim height row is in heights, and it is paired with the lengths row below.
            l.Add(L("*",Lens3,"aim height (heights)","SwingApexGiant.Frames[{F}].aimH",-1f,2f,0.01f,"heights", "Where the lens looks: this high, in its heights.", null, false, null));
            // The same aim height as the row above, measured in lengths.
            l.Add(L("*",Lens3,"aim height (lengths)","SwingApexGiant.Frames[{F}].aimL",-1f,1f,0.01f,"lengths", "Where the lens looks: this high, in its lengths.", null, false, null));
            // Negative values move the lens to the left of the form.
            l.Add(L("*",Lens3,"over his shoulder","SwingApexGiant.Frames[{F}].side",  -1f,1f,  0.01f,"lengths", "The lens to its right, in its lengths.", null, false, null));
            // Degrees added to the game's lens. Negative values down to -20 narrow it.
            l.Add(L("*",Lens3,"wider","SwingApexGiant.Frames[{F}].wider",     -20f,40f,1f,   "°",   "Degrees on the game's lens.", null, false, null));
            // The wide view, the view button's second.
            l.Add(L("*",Wide,"back","SwingApexGiant.Lenses[{F}].back", 1f, 16f, 0.1f,  "×", "The WIDE view (the view button's second): its distance over his own camera's.", "character.{f} wide camera: back", false, null));
            // The second dotted name carries a lowercase {f} token, where the path carries {F}.
            l.Add(L("*",Wide,"up",  "SwingApexGiant.Lenses[{F}].up",   0f, 24f, 0.2f,  "m", "The WIDE view: higher.", "character.{f} wide camera: up", false, null));
            // Degrees of extra field of view for the WIDE view.
            l.Add(L("*",Wide,"wider","SwingApexGiant.Lenses[{F}].wider",  0f, 30f, 1f,    "°", "The WIDE view: wider.", "character.{f} wide camera: lens", false, null));

            // ---- THE FIRST-PERSON LENS: ONE EYE, ONE FORM'S --------------------------
            l.Add(L("*",Eye,"eye ahead","SwingApexGiant.Eyes[{F}].fwd", -1f, 1f, 0.01f,"", "First person: the eye ahead of its head.", null, false, null));
            // Both eye offsets run from -1 to 1 with no unit given.
            l.Add(L("*",Eye,"eye up",   "SwingApexGiant.Eyes[{F}].up",  -1f, 1f, 0.01f,"", "First person: the eye over its head.", null, false, null));

            // ---- AIR: EVERY FORM -------------------------------------------------
            var AB = "SwingApexGiant.AirSpecs[{F}].";
            // With ω0² = stiffness · g / height, a 2 m form at 20 has ω0² = 98, so ω0 is about 9.9
            // rad/s. Every Air path is AB followed by a field name, giving
            // "SwingApexGiant.AirSpecs[{F}].stiff".
            l.Add(L("*",Air,"stiffness",      AB + "stiff",      2f,   80f,  1f,    "",   "Its muscles' pull toward its own pose (ω0² = stiffness · g / its height).", null, false, null));
            // The muscles' strength in the air, as a multiplier of their own.
            l.Add(L("*",Air,"strength in the air",AB + "airK",    0.1f, 2f,   0.05f, "×",  "Its muscles in the air, over their own.", null, false, null));
            // The muscles' strength standing, as its own multiplier separate from the air one.
            l.Add(L("*",Air,"strength stood",AB + "standK",  0.1f, 2f,   0.05f, "×",  "Its muscles on its feet, over their own.", null, false, null));
            // How hard it rights itself in the air, with no unit, from 0 to 12.
            l.Add(L("*",Air,"righting in the air",AB + "rightAir", 0f,   12f,  0.1f,  "",   "How hard it turns itself feet-down in the air.", null, false, null));
            // The same righting on the ground, with a lower cap of 8.
            l.Add(L("*",Air,"righting on the ground",AB + "rightGround", 0f, 8f, 0.1f,  "",   "How hard it rights itself lying down.", null, false, null));
            // In units of √(height / g). For a 2 m form that unit is about 0.45 s, so 1 means
            // righting in about 0.45 s.
            l.Add(L("*",Air,"time to upright",AB + "rightTau",  0.1f, 2f,   0.05f, "",   "In its own time (√(height / g)).", null, false, null));
            // A cap on the turn rate while righting, with no unit given.
            l.Add(L("*",Air,"fastest turn",   AB + "rightMax",   0.5f, 6f,   0.1f,  "",   "Its fastest turn righting itself.", null, false, null));
            // At 0 a spin never dies down through this term.
            l.Add(L("*",Air,"spin damping",   AB + "yawDamp",    0f,   1.5f, 0.05f, "",   "How fast a spin dies.", null, false, null));
            // The strength right after a blow, as a share from 0 to 1.
            l.Add(L("*",Air,"a blow's drop",  AB + "hitDrop",    0f,   1f,   0.01f, "",   "Its strength right after a blow.", null, false, null));
            // In the form's own time, as for "time to upright".
            l.Add(L("*",Air,"back after a blow",AB + "knockFor",  0.1f, 4f,   0.05f, "",   "In its own time.", null, false, null));
            // Elbows, knees and hocks on landing, as a share from 0 to 1.
            l.Add(L("*",Air,"a landing's limbs",AB + "impactLimb",0f,   1f,   0.01f, "",   "Elbows, knees and hocks on landing.", null, false, null));
            // In the form's own time, from 0.1 to 3.
            l.Add(L("*",Air,"a landing lasts",AB + "impactFor", 0.1f, 3f,   0.05f, "",   "In its own time.", null, false, null));
            // How far the legs reach for the ground, from 0 to 2.
            l.Add(L("*",Air,"legs reach",     AB + "reach",      0f,   2f,   0.05f, "",   "Its legs reaching for the ground.", null, false, null));
            // How well the head keeps level, from 0 to 2.
            l.Add(L("*",Air,"head levels",    AB + "headLevel",  0f,   2f,   0.05f, "",   "Its head keeping level.", null, false, null));
            // The tail's swing used to turn the body, from 0 to 3.
            l.Add(L("*",Air,"tail swings",    AB + "tailSwing",  0f,   3f,   0.05f, "",   "Its tail swung to turn it.", null, false, null));
            // The get-up's scramble, from 0 to 2.
            l.Add(L("*",Air,"scramble up",    AB + "scramble",   0f,   2f,   0.05f, "",   "Its get-up's scramble.", null, false, null));
            // Per the help line this acts on a bird's wings.
            l.Add(L("*",Air,"wings",          AB + "wings",      0f,   2f,   0.05f, "",   "A bird's wings bracing and beating.", null, false, null));
            // Per the help line this acts on a shark's thrash on land.
            l.Add(L("*",Air,"thrash",         AB + "thrash",     0f,   2f,   0.05f, "",   "A shark's thrash on land.", null, false, null));
            // Friction along the ground, up to 1.5.
            l.Add(L("*",Air,"ground friction",AB + "mu",         0f,   1.5f, 0.05f, "",   "Its slide along the ground.", null, false, null));
            // A cap in seconds before the form is helped up.
            l.Add(L("*",Air,"lies down at most",AB + "downMost",   0.5f, 12f,  0.5f,  "s",  "Before it's helped up.", null, false, null));
            // The get-up's cap in seconds, the only row here with an empty help line.
            l.Add(L("*",Air,"a get-up at most",AB + "riseMost",   0.5f, 10f,  0.5f,  "s",  "", null, false, null));
            // Part by part, the body's own names.
            var muscles = new[] { "root","spine","neck","head","upper legs","middle legs","lower legs","feet","tail","tail tip","wing tips","fins","snout" };
            // Each name's position in the muscles array is the array index in its path, so "root"
            // writes s[0] and "snout" writes s[12]. Reordering the names re-points each label at
            // another slot.
            for (int i = 0; i < muscles.Length; i++)
            {
                // The index is turned into text, so AB + "s[3]" becomes
                // "SwingApexGiant.AirSpecs[{F}].s[3]" for the head.
                l.Add(L("*",Muscle, muscles[i] + ": strength", AB + "s[" + i.ToString() + "]",    0f, 3f,   0.05f, "", "This part's muscle, of the body's own (0: limp).", null, false, null));
            }
            // This loop runs after the strength loop, so the list holds all 13 strengths first,
            // then all 13 dampings, rather than alternating by part.
            for (int i = 0; i < muscles.Length; i++)
            {
                // At 1 a part has no overshoot. This loop adds the second block of 13 rows.
                l.Add(L("*",Muscle, muscles[i] + ": damping",  AB + "z[" + i.ToString() + "]",    0f, 2f,   0.05f, "", "This part's damping (1: no overshoot).", null, false, null));
            }
            // Each part's joint range off straight.
            for (int i = 0; i < muscles.Length; i++)
            {
                // The third block of 13 gives degrees off straight, up to 180, making 39 muscle
                // rows in all.
                l.Add(L("*",Muscle, muscles[i] + ": bend", AB + "bend[" + i.ToString() + "]", 0f, 180f, 1f, "°", "Its joints' range off straight.", null, false, null));
            }

            // ---- THE BEAR'S AND THE WOLF'S MOVES, BEAT BY BEAT --------------------
            var bearNames = new[] { "hook","cross","rake","maul","rear up","drop","slam" };
            // The wolf's six moves follow the bear's seven.
            var wolfNames = new[] { "snap","snap again","hold","lunge","roll","howl" };
            // The bear's moves take indices 0 to 6.
            for (int i = 0; i < bearNames.Length; i++) Beats(l, "BEAR", bearNames[i], i);
            // The offset of 7 starts the wolf right after the bear's last index, so the wolf takes
            // 7 to 12 with no overlap. A new bear move would need this offset raised to match.
            for (int i = 0; i < wolfNames.Length; i++) Beats(l, "WOLF", wolfNames[i], 7 + i);

            // ---- EVERY BLOW'S WIND-UP AND RECOVERY ---------------------------------
            l.Add(L("CAT",Blows,"every blow: wind-up","SwingBigCatRig.BlowWindK",    0.3f,   3f,   0.05f, "×", "How long each swipe, bite and pin is drawn back before it lands, over the code's, the zoo's cats with it.", null, false, null));
            // Cat wind-up and recovery, like the rig rows above, also scale the zoo's cats.
            l.Add(L("CAT",Blows,"every blow: recovery","SwingBigCatRig.BlowRecoverK", 0.3f,   3f,   0.05f, "×", "How long it takes to settle after each swipe, bite and pin, over the code's, the zoo's cats with it.", null, false, null));
            // Per the help line the elephant's wind-up also covers its charge's build.
            l.Add(L("ELEPHANT",Blows,"every blow: wind-up","SwingElephantRig.BlowWindK",    0.3f,   3f,   0.05f, "×", "How long each stomp, tusk, trunk blow and its charge's build is drawn back before it lands, over the code's, the zoo's elephants with it.", null, false, null));
            // The help line lists the stomp, tusk and trunk blows, but not the charge.
            l.Add(L("ELEPHANT",Blows,"every blow: recovery","SwingElephantRig.BlowRecoverK", 0.3f,   3f,   0.05f, "×", "How long it takes to settle after each stomp, tusk and trunk blow, over the code's, the zoo's elephants with it.", null, false, null));
            // The crocodile's fields sit under SwingApexGiant rather than a rig, and no zoo
            // animals are named with them.
            l.Add(L("CROCODILE",Blows,"every blow: wind-up","SwingApexGiant.CrocWindK",     0.3f,   3f,   0.05f, "×", "How long its snap, death roll, lunge, ambush and tail are drawn back before they land, over the code's.", null, false, null));
            // This recovery covers the same moves as the wind-up above.
            l.Add(L("CROCODILE",Blows,"every blow: recovery","SwingApexGiant.CrocRecoverK", 0.3f,   3f,   0.05f, "×", "How long it takes to settle after its snap, death roll, lunge, ambush and tail, over the code's.", null, false, null));
            // The coil time for the snake's strike and lunge.
            l.Add(L("SNAKE",Blows,"every blow: wind-up","SwingApexGiant.SnakeWindK",     0.3f,   3f,   0.05f, "×", "How long its strike and its lunge stay coiled before they go, over the code's.", null, false, null));
            // The recoil and settle after a strike or a lunge.
            l.Add(L("SNAKE",Blows,"every blow: recovery","SwingApexGiant.SnakeRecoverK", 0.3f,   3f,   0.05f, "×", "How long it takes to recoil and settle after a strike or a lunge, over the code's.", null, false, null));
            // An eagle's talons, over the code's.
            l.Add(L("EAGLE",Blows,"every blow: wind-up","SwingApexGiant.EagleWindK",     0.3f,   3f,   0.05f, "×", "How long its talons take to swing out to a grab or a strike, over the code's.", null, false, null));
            // How long the talons take to come back after a rake or a miss.
            l.Add(L("EAGLE",Blows,"every blow: recovery","SwingApexGiant.EagleRecoverK", 0.3f,   3f,   0.05f, "×", "How long its talons take to come back in after a rake or a miss, over the code's.", null, false, null));
            // The shark's bites, over the code's numbers.
            l.Add(L("MEGALODON",Blows,"every blow: wind-up","SwingApexGiant.MegaWindK",     0.3f,   3f,   0.05f, "×", "How long its jaws are thrown open before a bite snaps shut, over the code's.", null, false, null));
            // This recovery also covers the thrash, which the wind-up row does not list.
            l.Add(L("MEGALODON",Blows,"every blow: recovery","SwingApexGiant.MegaRecoverK", 0.3f,   3f,   0.05f, "×", "How long it takes to come out of a bite or a thrash, over the code's.", null, false, null));

            // ToArray returns the rows in the order they were added.
            return l.ToArray();
        }
    }
}
