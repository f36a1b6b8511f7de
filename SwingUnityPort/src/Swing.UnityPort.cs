using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
// ---- ISwingInteractLine — something that offers a one-line prompt when looked at.
public interface ISwingInteractLine {
    string InteractLine { get; }
}

// ---- ISwingInteractable — something the player can reach and use.
public interface ISwingInteractable {
    /// <summary>
    /// Check this before calling Interact(). The interface itself does not stop Interact() from
    /// being called when this is false.
    /// </summary>
    bool CanInteract { get; }
    string InteractVerb { get; }
    Bounds InteractBounds { get; }
    float InteractReach { get; }
    Transform InteractRoot { get; }
    /// <summary>
    /// This adds into a list the caller supplies, so one list can be reused from frame to frame.
    /// Whether it is cleared first is not fixed here, so a caller that wants only these renderers
    /// should clear it before the call.
    /// </summary>
    void InteractRenderers(List<Renderer> into);
    void Interact();
}

// ---- ISwingMeleeVictim — something that can take a punch.
public interface ISwingMeleeVictim {
    bool PunchThreat { get; }
    bool IsDown { get; }
    /// <summary>
    /// fx and fz form the horizontal push, and up is passed separately. A blow with no horizontal
    /// direction passes zero for both fx and fz.
    /// </summary>
    void TakeMeleeBlow(float fx, float fz, float power, float up, bool heavy);
}

// ---- ISwingPersonHold — a person offering a tap and a hold action.
public interface ISwingPersonHold {
    string TapVerb { get; }
    string Tap();
    string HoldVerb { get; }
    Transform PersonRoot { get; }
}

// ---- ISwingRagBody — a body made of point nodes that can be pushed and shifted.
public interface ISwingRagBody {
    /// <summary>
    /// Valid node indices run from 0 to NodeTotal - 1. Every per-node member below takes an index
    /// in that range.
    /// </summary>
    int NodeTotal { get; }
    Vector3 NodePos(int i);
    Vector3 NodeVel(int i);
    /// <summary>
    /// Each call applies to one node only. Pushing the whole body means looping over every index up
    /// to NodeTotal.
    /// </summary>
    void NodeImpulse(int i, Vector3 dv);
    void NodeShift(int i, Vector3 d);
    float NodeInvMass(int i);
    float NodeRadius(int i);
}

// ---- Tone — the material palette.
public enum Tone : byte {
    /// <summary>Bumper steel: satin structural steel, zinc-warm cool. Frame + control arms.</summary>
    Steel,
    /// <summary>Blued spring / axle / control-arm hardware: dark cool oxide.</summary>
    DarkSteel,
    /// <summary>E-coated fascia steel: warm matte charcoal — the cab shell, not rubber.</summary>
    Ecoat,
    /// <summary>Cast aluminium: a silvery engine block / transmission case.</summary>
    Alloy,
    /// <summary>Cast iron: the engine BLOCK — a little darker than alloy.</summary>
    Iron,
    /// <summary>Polished chrome: the plated tie rod.</summary>
    Chrome,
    /// <summary>Black-oxide hardware: cool near-black steel.</summary>
    Black,
    /// <summary>Black rubber: tyres, bumper foam baskets, grommets, jounce stops.</summary>
    Rubber,
    /// <summary>Black automotive plastic.</summary>
    Plastic,
    /// <summary>Textured soft-touch dashboard plastic with micro-grain.</summary>
    DashPlastic,
    /// <summary>Seat fabric: muted upholstery.</summary>
    Fabric,
    /// <summary>Darker seat fabric (bolsters / headrest melange).</summary>
    FabricDark,
    /// <summary>Seat foam: faintly soft off-white.</summary>
    Foam,
    /// <summary>Tan leather: the driver grip.</summary>
    Leather,
    /// <summary>Dark carpet.</summary>
    Carpet,
    /// <summary>Copper: bare voice-coil flex, the starter choke coil.</summary>
    Copper,
    /// <summary>Brass: fitting bodies.</summary>
    Brass,
    /// <summary>Red wire insulation.</summary>
    WireRed,
    /// <summary>Yellow wire insulation.</summary>
    WireYellow,
    /// <summary>Blue wire insulation.</summary>
    WireBlue,
    /// <summary>Green wire insulation.</summary>
    WireGreen,
    /// <summary>Black wire insulation.</summary>
    WireBlack,
    /// <summary>Coolant (green / orange): lamps, hose labels, reservoir.</summary>
    Coolant,
    /// <summary>Engine oil: dipstick tip, filler cap label.</summary>
    Oil,
    /// <summary>Natural unpigmented tank plastic, translucent.</summary>
    TankPlastic,
    /// <summary>Pale tempered glass: the lamp lens.</summary>
    Glass,
    /// <summary>Black polypropylene battery case.</summary>
    BatteryCase,
    /// <summary>The battery's red post.</summary>
    TermRed,
    /// <summary>Dull blue-grey lead: the battery's black post, internal lead.</summary>
    Lead,
    /// <summary>Oxidised corrosion.</summary>
    Rust,
    /// <summary>Dull red heat-treat tint on headers and exhaust.</summary>
    Heat,
    /// <summary>Amber bulb lens: the high-beams.</summary>
    Lamp,
    /// <summary>Gauge dial: matte dark, the ink the needle prints on.</summary>
    Gauge,
    /// <summary>Red tach needle.</summary>
    Needle,
    /// <summary>Black timing belt.</summary>
    Belt,
    /// <summary>Dark hose rubber.</summary>
    Hose,
    /// <summary>Fatigued spring steel: plain, slightly droopy.</summary>
    Spring,
    /// <summary>Red painted struts.</summary>
    Damper,
    /// <summary>A new crimson caliper.</summary>
    Caliper,
    /// <summary>A shiny disc rim band.</summary>
    Disc,
    /// <summary>Wadding / packing felt.</summary>
    Felt,
    /// <summary>Cloth packing flax.</summary>
    Webbing,
    /// <summary>Tempered protective glass.</summary>
    Plexi,
    /// <summary>Pallet timber.</summary>
    Wood,
    /// <summary>Synthetic resin cargo + cylinders.</summary>
    Cargo,
    /// <summary>“Yellow” shipping blocks.</summary>
    Yellow,
    /// <summary>Hazard cylinder markers.</summary>
    Orange,
    /// <summary>Whiteboard marker / blue liquid.</summary>
    Blue,
    /// <summary>Red.</summary>
    Red,
    /// <summary>Unmarked: what things read as when they have no label.</summary>
    White,
    /// <summary>Bay green.</summary>
    Green,
    /// <summary>Off-black vulcanised tyre: the rubber that touches the road.</summary>
    Tyre,
    /// <summary>Flat dead-matte grey primer — the honest new-part undercoat.</summary>
    Primer,
    /// <summary>Cold clear petrol/container plastic, faintly blue-grey (jerry can, cap threads) — not water.</summary>
    Fuel,
    /// <summary>The battery electrolyte: plastic clarity, near-black straw.</summary>
    Acid,
    /// <summary>Ship paint: hull white, and the bright and the deep container blues.</summary>
    HullWhite, BrightBlue, ContBlue,
    /// <summary>End-of-list sentinel.</summary>
    Count,
}

// ---- SwingAirPoseKind — the coordinated airborne poses.
public enum SwingAirPoseKind : int {
    /// <summary>
    /// Zero is the default value of the enum, so an unset pose field reads as None rather than a
    /// real pose.
    /// </summary>
    None = 0,
    /// <summary>Pike bend: knees folded hard to the chest, feet pulled under, arms wrapping the shins — a compact ball.</summary>
    Knees = 1,
    /// <summary>Chest up: thoracic extension, head back, spine curved away, arms thrown wide.</summary>
    Arch = 2,
    /// <summary>Split: hips open hard sideways, thighs flung wide with little forward/back weight, arms high wide.</summary>
    Split = 3,
    /// <summary>Star: arms and splayed legs open and thrown out like a snow angel, body flat.</summary>
    Star = 4,
    /// <summary>Prone slide: belly down, knees bent up and back, head up — the slide / retreat attitude.</summary>
    Slide = 5,
}

// ---- SwingBtn — the controller buttons.
public enum SwingBtn : int {
    /// <summary>
    /// None is zero, so an unassigned button field means no button. Any is the last value, at 20.
    /// </summary>
    None = 0,
    A = 1,
    B = 2,
    X = 3,
    Y = 4,
    LB = 5,
    RB = 6,
    LT = 7,
    RT = 8,
    LS = 9,
    RS = 10,
    LSClick = 11,
    RSClick = 12,
    DPad = 13,
    DPadUp = 14,
    DPadDown = 15,
    DPadLeft = 16,
    DPadRight = 17,
    Start = 18,
    Back = 19,
    Any = 20,
}

// ---- SwingCardRow — a behaviour's contribution to the briefing card's key/value grid.
public struct SwingCardRow {
    /// <summary>
    /// A default row has null strings, and its ink is the default Color (0, 0, 0, 0), which has
    /// zero alpha. Set ink explicitly, or the value will draw with a fully transparent colour.
    /// </summary>
    public string key;
    public string value;
    /// <summary>Ink colour for the value.</summary>
    public Color ink;
}

// ---- SwingCarSoundState — what a car-body component reads from the car each frame, so its sound can
// follow the engine.
public struct SwingCarSoundState {
    /// <summary>Engine revolutions.</summary>
    public float rpm;
    /// <summary>Throttle the player is asking for, 0..1.</summary>
    public float load;
    /// <summary>Ground speed, miles per hour.</summary>
    public float mph;
    /// <summary>Tyre squeal amount, 0..1.</summary>
    public float squeal;
    public float slip;
    public float handbrake;
    /// <summary>Engine health.</summary>
    public float health;
    public bool reverse;
    /// <summary>0 outside, 1 inside the cab.</summary>
    public float interior;
    /// <summary>Overall gain.</summary>
    public float gain;
}

// ---- SwingCharacterRegion — the body regions of a character.
public enum SwingCharacterRegion : int {
    /// <summary>
    /// Regions are numbered 0 to 14 with no gaps, so they can index an array of length 15. Adding
    /// or reordering a region changes that length and moves every index after it.
    /// </summary>
    Head = 0,
    Neck = 1,
    Chest = 2,
    Waist = 3,
    Pelvis = 4,
    Shoulder = 5,
    UpperArm = 6,
    Elbow = 7,
    Forearm = 8,
    Hand = 9,
    Hip = 10,
    Thigh = 11,
    Knee = 12,
    Shin = 13,
    Foot = 14,
}

// ---- SwingCharacterSide — which side of the body a region sits on.
public enum SwingCharacterSide : int {
    /// <summary>
    /// A body part is named by a region together with a side. Centre is zero, so a side left unset
    /// reads as Centre.
    /// </summary>
    Centre = 0,
    Left = 1,
    Right = 2,
}

// ---- SwingGesture — the scripted gestures.
public enum SwingGesture : int {
    /// <summary>
    /// Press is zero, so a default-initialised gesture reads as Press. It does not mean "no
    /// gesture".
    /// </summary>
    Press = 0,
    Hold = 1,
    Tap = 2,
    DoubleTap = 3,
    Tilt = 4,
    Click = 5,
    Release = 6,
    Flick = 7,
}

// ---- SwingLayer — the single source of truth for the Unity layer numbers.
public static class SwingLayer {
    /// <summary>
    /// The numbers fall strictly from World (60) to Ident (-3000). Keep each one distinct, because
    /// two names with the same number cannot be told apart by value.
    /// </summary>
    public const int World = 60;
    public const int Tint = 50;
    public const int Hud = 40;
    /// <summary>
    /// Everything from here down is negative. The only positive values are World, Tint and Hud.
    /// </summary>
    public const int Wheel = -48;
    public const int Card = -50;
    /// <summary>Blank-viewport title/end film.</summary>
    public const int Film = -60;
    public const int Choice = -62;
    public const int Fade = -64;
    public const int Menu = -70;
    /// <summary>Corner notices.</summary>
    public const int Notice = -75;
    public const int Tool = -1000;
    public const int Blackout = -2000;
    public const int Opening = -2500;
    public const int Ident = -3000;
}

// ---- SwingLookDone — the answer to a LookPair persist (a submit or a quick take).
public struct SwingLookDone {
    /// <summary>
    /// A default result has up false, both counts at zero and null strings. A result that was never
    /// filled in therefore looks like an unsuccessful one.
    /// </summary>
    public bool up;
    public int from;
    public int of;
    public string hash;
    public string json;
    public string why;
}

// ---- SwingWheelSlot — one slot on the selection wheel.
public struct SwingWheelSlot {
    /// <summary>
    /// A default slot has a null name and icon, and its wide, locked and mark flags are all false.
    /// </summary>
    public string name;
    public Texture icon;
    public bool wide;
    public bool locked;
    public bool mark;
    public string key;
}
}
