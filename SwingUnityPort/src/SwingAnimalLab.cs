using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// A room where you learn how a body moves, before there's a game to play in it.
    ///
    /// It stands on the pad of one of the verbs — crouch, a walk, running, leaping, a getup that
    /// lets fly, hanging on by your fingertips, toppling, the key jump — and what it gives you is
    /// that verb's own page of dials, each one read from the game's config at the moment you reach
    /// it. So what you can turn on this page is what that one move is made of. Not the whole
    /// animal, not a ragdoll you can also grip: one move, and the dials that are it, with nothing
    /// else in the room to get confused by.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    public sealed partial class SwingAnimalLab : MonoBehaviour
    {
        /// <summary>
        /// Tab and section titles, written in capitals because that is how they are shown. Each one
        /// is passed to L as a tab or section, so two dials land in the same place only when they
        /// use the same constant.
        /// </summary>
        private const string Pace = "PACE";
        private const string Size = "SIZE";
        private const string Moves = "ITS OWN MOVES";
        private const string Leaps = "WALL LEAPS";
        private const string Lens3 = "THIRD PERSON CAMERA";
        private const string Wide = "WIDE VIEW";
        private const string Eye = "FIRST PERSON";
        private const string Air = "OUT OF CONTROL (THE ACTIVE RAGDOLL)";
        private const string Muscle = "ITS MUSCLES";
        private const string Blows = "ITS BLOWS' TIMING";

        // ---------------------------------------------------- persisted across re-entries

        private static bool _dialsMade;
        /// <summary>
        /// Static, like _dialsMade, so that the count of unsaved changes outlives this component
        /// when the room is left and entered again.
        /// </summary>
        private static int _unsavedAll;

        // ---------------------------------------------------- live references

        private SwingGoreBody _watch;          // null off the stage / off the watched figure
        private object _subjKey;               // which call's figure _subjGore came from
        private SwingGoreBody _subjGore;       // last find for _subjKey; kept so one go of Unwind lands on the figure
        private Transform _subjRoot;           // unwoken when you asked; kept so it stays unwoken once torn off
        private bool _subjHis;                 // the call's own model (a wild thing / a police body)?
        private int _footBoneN;           // joints the old stand-up foot clamps read
        private float _goreLookAt;        // clock for the gizmo draws' own cameras

        // ---------------------------------------------------- recognise the algorithm's model

        private object _rigOf;          // the figure a "PEOPLE" reading this frame was of
        private object _rig;            // everything a walk recognises a leg by (Rigging.Analyse, flattened)
        private System.Collections.IList _partsFor; // that rig's _parts: the spheres they measure a step over
        private CapsuleCollider _hisCap;      // the animal's own collider model, when a prefab carries one

        // ---------------------------------------------------- UI state

        private int _tab;
        private float _scroll;
        private float _scrollTo;
        private float _tabScroll;
        private string _flash;
        private float _moreAt;
        private int _vDir, _hDir;
        private float _vHeld, _hHeld, _vNext, _hNext;
        private bool _ltWas, _rtWas;
        private bool _stickArmed;
        private Vector2 _mouseWas;
        private bool _drag;
        private Rect _askSaveR, _askResetR, _askPlayR;

        // ------------------------------------------------------------ the stage

        private const float U = 6.76f;

        /// <summary>
        /// Static handle to the room's component, kept apart from the per-instance fields below.
        /// </summary>
        private static SwingAnimalLab _it;

        private SwingAnimalLab.Stage _stage;
        private float _stageT;
        private SwingAnimalLab.Focus _focus;
        private SwingPlayerMotor _motor;
        private SwingInput _input;
        private Rigidbody _rb;
        private SwingOpponentDirector _director;
        private bool _villainMade;
        private bool _handed;
        private bool _quieted;
        private bool _wasEnemies;
        private bool _wasSwat;
        private bool _wasPolice;
        private float _forgetAt;
        private bool _heldSettings;
        private bool _handingBack;
        private bool _armed;
        private float _sticksFor;
        private int _speed;

        // ------------------------------------------------------------ the camera

        private bool _orbit;
        private Vector3 _pivot;
        private Vector3 _pivotV;
        private float _heading;
        private float _headingV;
        /// <summary>
        /// Stays false until a pivot has been chosen, so the pivot and its velocity are only read
        /// after that point.
        /// </summary>
        private bool _pivotSet;
        private Camera _cam;
        private bool _orbitLive;
        private bool _camHeld;
        /// <summary>
        /// The camera's position and rotation are held twice: one pair with a 0 suffix, and one
        /// pair for the orbit view.
        /// </summary>
        private Vector3 _camPos0;
        private Vector3 _orbitPos;
        private Quaternion _camRot0;
        private Quaternion _orbitRot;

        // ------------------------------------------------------------ the move

        private int _spotPick;
        private bool _spotsFound;
        private SwingAnimalLab.Move _move;
        private float _moveT;
        private int _moveTo;
        private string _want;
        private string _pickedFor;
        private float _pickAt;
        private float _peopleCheck;

        // ------------------------------------------------------------ what gets drawn

        private const int DrawFeet = 0;
        private const int DrawGait = 1;
        private const int DrawMass = 2;
        private const int DrawCapsules = 3;
        private const int DrawHits = 4;
        /// <summary>
        /// The overlay kinds are numbered 0 to 5 in a row, from DrawFeet to DrawRagdoll. A new kind
        /// should take the next number, and none should reuse an old one.
        /// </summary>
        private const int DrawRagdoll = 5;

        /// <summary>
        /// Builds one dial's template from its tab, section, label and path, the allowed range with
        /// its step and unit, and the text shown about it. The optional cfg, remake and names stay
        /// null, false and null unless a dial asks for them, so most dials can be written as one
        /// short call.
        /// </summary>
        private static SwingAnimalLab.Tpl L(string tab, string section, string label, string path,
                                            float min, float max, float step, string unit,
                                            string about, string cfg = null, bool remake = false,
                                            string[] names = null)
        {
            // Each argument goes into the field of the same name, unchanged; any checks on the
            // range or step are left to whatever reads the template.
            return new SwingAnimalLab.Tpl
            {
                tab = tab, section = section, label = label, path = path, min = min, max = max,
                step = step, unit = unit, about = about, cfg = cfg, remake = remake, names = names,
            };
        }
    }
}
