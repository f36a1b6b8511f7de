/*
 * Declares the state for the prison bus job's partial class: a `Phase` enum, per-vehicle records
 * for the two `Rig` slots and the `Raider` entries, records for people leaving, running off or
 * speaking later, lists of spawned cars, men, buses and choppers kept under "gone" names, the
 * dressing looks and colours, and the audio paths to preload. Every field here has an initializer
 * or a default; the code that reads and changes them lives in the class's other parts.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

namespace Swing.UnityPort
{
	public sealed partial class SwingJobBus : MonoBehaviour
	{
		float _crimeWaveUntil = -1f;
		SwingJobHands _hands = new SwingJobHands();

		float _dirAlong = 1f;
		int _roofFrame = -99;

		/// <summary>
		/// These counters start at -1 rather than 0, so a stored zero can still be told apart from
		/// a value never set.
		/// </summary>
		int _uGuards = -1;
		int _uOfficers = -1;
		int _uFree = -1;
		List<SwingActor> _rest = new List<SwingActor>(11);
		List<int> _restSlot = new List<int>(11);
		List<SwingActor> _line = new List<SwingActor>(11);
		List<SwingActor> _running = new List<SwingActor>(11);
		bool _restInCage = true;

		float _manHitAt = -99f;

		/// <summary>
		/// Each `Leaver` holds one actor with a time, a started flag, a pair of positions and a
		/// pace.
		/// </summary>
		sealed class Leaver
		{
			public SwingActor a;
			public float at;
			public bool started;
			/// <summary>
			/// The tuple names its two positions `e` and `i`, inside a field that is also named
			/// `e`.
			/// </summary>
			public (Vector3 e, Vector3 i) e;
			public float pace;
		}

		readonly List<Leaver> _leaving = new List<Leaver>(11);

		float _fightersAt = -1f;
		int _uCrew = -1;
		int _uSwat = -1;
		int _uCops = -1;
		readonly List<SwingOpponent> _crewMen = new List<SwingOpponent>(10);
		readonly List<SwingOpponent> _allyBuf = new List<SwingOpponent>(8);
		readonly List<SwingOpponent> _crewBuf = new List<SwingOpponent>(10);
		readonly List<Vector3> _barkAt = new List<Vector3>(10);

		/// <summary>
		/// While this is NaN, every `&lt;`, `&gt;` or `==` comparison with it is false, so a test
		/// has to use `float.IsNaN` to spot the unset state.
		/// </summary>
		float _passS = float.NaN;

		float _overAt = -1f;

		readonly List<Runner> _runners = new List<Runner>(11);

		/// <summary>
		/// A `Runner`'s `caught`, `dead` and `away` flags are separate bools, so more than one can
		/// be true at once.
		/// </summary>
		sealed class Runner
		{
			public SwingActor a;
			public Vector3 hide;
			public Vector3 far;
			public bool caught;
			public bool dead;
			public bool away;
		}

		/// <summary>
		/// A `Later` pairs a time with a clip path, a speaker and a line of text.
		/// </summary>
		readonly List<Later> _later = new List<Later>(4);

		sealed class Later
		{
			public float at;
			public string clip;
			public string who;
			public string text;
		}

		/// <summary>
		/// The choice shows its left side in the neutral colour and its right side in the villain
		/// colour from `SwingUI`.
		/// </summary>
		readonly SwingChoice _choice = new SwingChoice
		{ LeftColour = SwingChoice.Neutral, RightColour = SwingUI.VillainC };

		readonly List<GoneCar> _goneCars = new List<GoneCar>(4);
		readonly List<SwingActor> _goneMen = new List<SwingActor>(16);
		readonly List<SwingJobBusBody.Built> _goneBuses = new List<SwingJobBusBody.Built>(2);

		/// <summary>
		/// `block` is typed as `object`, so it can hold the per-instance `block` objects that `Rig`
		/// and `Raider` each create.
		/// </summary>
		sealed class GoneCar
		{
			public SwingTraffic.Car car;
			public object block;
		}

		/// <summary>
		/// `Off` is the first member, so an unassigned `Phase` value defaults to `Off`.
		/// </summary>
		enum Phase
		{
			Off,
			Brief,
			Bus,
			Guards,
			Cage,
			Rest,
			Kill,
			Drop,
			Passed,
			Failed,
			Escort,
			Stand,
			Ask,
			Catch,
			Arrive,
		}

		sealed class Rig
		{
			public string name;
			public bool isBus;
			public SwingTraffic.Car car;
			public SwingTraffic.Car probe;
			public float s;
			public float speed;
			public float halfL;
			public float halfW;
			public float wear0;
			/// <summary>
			/// The gaps start at positive infinity, so any finite distance measured later compares
			/// as smaller.
			/// </summary>
			public float gapStreet = float.PositiveInfinity;
			public float gapBlock = float.PositiveInfinity;
			public float gapPeople = float.PositiveInfinity;
			public readonly List<SwingOpponent> aboard = new List<SwingOpponent>(4);
			/// <summary>
			/// Each `Rig` gets its own new object here, giving it an identity no other rig shares.
			/// </summary>
			public readonly object block = new object();
			public float lat;
			public float latV;
			public bool off;
			public AudioSource engine;
			public float scanAt;
			public float blockedT;
			public int outN;
			public float outAt;
			public float door0;
			public float door1;
			public Transform barRed;
			public Transform barBlue;
			public Vector3 restAt;
			public Vector3 lastAt;
			public float restYaw;
			public float restS;
			public float moved;
		}

		/// <summary>
		/// There are two fixed slots, and each `Rig` records through `isBus` whether it is the bus.
		/// </summary>
		readonly Rig[] _rigs = new Rig[2];
		float _rightSign = 1f;
		float _innerLat = -5.6f;
		float _centreLat = -8.4f;

		sealed class Raider
		{
			public string name;
			public Raid raid;
			public bool truck;
			public bool police;
			public bool gun;
			public float markZ;
			public bool atHim;
			public SwingVan van;
			public SwingTraffic.Car car;
			public Ride ride;
			/// <summary>
			/// `then` is set to `Away` explicitly, while `ride` keeps the enum default, `In`.
			/// </summary>
			public Ride then = Ride.Away;
			public bool onPath;
			public float s;
			public float lat;
			public float latTo;
			public float latV;
			public float speed;
			public float yaw;
			public Vector3 at;
			public readonly List<Vector3> path = new List<Vector3>(4);
			public int pathI;
			public float hold;
			public bool stopThere;
			/// <summary>
			/// With `until` at infinity, a time check against it never passes until a finite value
			/// is assigned.
			/// </summary>
			public float until = float.PositiveInfinity;
			public readonly List<SwingOpponent> aboard = new List<SwingOpponent>(3);
			public float burst;
			public float fireT;
			public float cool;
			public int unit = -1;
			public float gap = float.PositiveInfinity;
			public int outN;
			public int want;
			public float outAt;
			/// <summary>
			/// Like `_passS`, `turnS` starts as NaN, so plain comparisons on it are false until it
			/// is set.
			/// </summary>
			public float turnS = float.NaN;
			public float restT;
			public float moved;
			public float wear0;
			public float scanAt;
			public bool stood;
			public bool spoke;
			public bool shotUp;
			public Vector3 last;
			public bool leaving;
			public bool retire;
			public AudioSource engine;
			public Transform barRed;
			public Transform barBlue;
			public readonly object block = new object();
		}

		readonly List<Raider> _raiders = new List<Raider>(6);
		readonly List<Raider> _goneRaiders = new List<Raider>(6);
		readonly List<Raid> _owed = new List<Raid>(4);
		readonly List<SwingStoryDamChopper> _goneHelis = new List<SwingStoryDamChopper>(2);
		float _boxS = float.NaN;

		/// <summary>
		/// `raid` on a new `Raider` defaults to `Alongside`, the first member.
		/// </summary>
		enum Raid
		{
			Alongside,
			Box,
			Behind,
			NearHim,
			Heli,
		}

		enum Ride
		{
			In,
			Pace,
			Stop,
			Out,
			Away,
			Off,
		}

		/// <summary>
		/// A fixed array of twelve slots whose entries start null.
		/// </summary>
		readonly SwingActor[] _ready = new SwingActor[12];

		readonly List<AudioClip> _clips = new List<AudioClip>(24);
		int _settle = -1;

		/// <summary>
		/// The entry order here is Swat, Cop, Crew, Guard.
		/// </summary>
		static readonly SwingArmyBodies.Look[] Looks =
		{
			SwingArmyBodies.Look.Swat,
			SwingArmyBodies.Look.Cop,
			SwingArmyBodies.Look.Crew,
			SwingArmyBodies.Look.Guard,
		};

		readonly SwingCastDresser _dress = new SwingCastDresser("the prison bus");
		readonly SwingCastDresser.Look[] _manDress = new SwingCastDresser.Look[2];
		/// <summary>
		/// `InmateSkins` is static, so it is initialized before any instance field initializer
		/// runs; that is why this array gets length six even though `InmateSkins` is declared below
		/// it.
		/// </summary>
		readonly SwingCastDresser.Look[] _skinDress = new SwingCastDresser.Look[InmateSkins.Length];
		static readonly string[] InmateSkins = { "#B97854", "#E0B48C", "#6B4226", "#C98E66", "#8D5A3C", "#F1C9A5" };
		/// <summary>
		/// The head and hands value `0xB97854` is the same colour as the first entry of
		/// `InmateSkins`.
		/// </summary>
		static readonly SwingBystanders.Outfit Orange = new SwingBystanders.Outfit
		{
			head = 0xB97854, chest = 0xD8641E, arms = 0xD8641E, hands = 0xB97854,
			pelvis = 0xD8641E, legs = 0xD8641E, feet = 0x1A1A1C, hair = 0x1A120C,
		};
		/// <summary>
		/// The head value `0x8D5A3C` is the same colour as the fifth entry of `InmateSkins`.
		/// </summary>
		static readonly SwingBystanders.Outfit CrewDress = new SwingBystanders.Outfit
		{
			head = 0x8D5A3C, chest = 0x17181B, arms = 0x17181B, hands = 0x101012,
			pelvis = 0x1E2026, legs = 0x1E2026, feet = 0x0D0D0F, hair = 0x120C08,
		};
		static readonly Color GuardInk = new Color(0.84f, 0.84f, 0.80f);
		static readonly Color PrisonerInk = new Color(0.95f, 0.72f, 0.48f);

		/// <summary>
		/// The 42 paths are grouped by their folder prefix: voice lines under `VO`, then two
		/// `Music` tracks and one `SFX` engine sound.
		/// </summary>
		static readonly string[] _preload =
		{
			"VO/job_bus_colonel_who", "VO/job_bus_colonel_how", "VO/job_bus_colonel_then",
			"VO/job_bus_colonel_killed", "VO/job_bus_colonel_done", "VO/job_bus_shark_who",
			"VO/job_bus_shark_how", "VO/job_bus_shark_then", "VO/job_bus_shark_done",
			"VO/job_bus_guard_out", "VO/job_bus_man_door", "VO/job_bus_man_hello_colonel",
			"VO/job_bus_man_hello_shark", "VO/job_bus_man_hit", "VO/job_bus_prisoner_us",
			"VO/job_bus_freed_back", "VO/job_bus_colonel_esc_who", "VO/job_bus_colonel_esc_how",
			"VO/job_bus_colonel_esc_then", "VO/job_bus_colonel_esc_done",
			"VO/job_bus_colonel_esc_stopped", "VO/job_bus_radio_rolling", "VO/job_bus_radio_left", "VO/job_bus_radio_ahead",
			"VO/job_bus_radio_behind", "VO/job_bus_radio_back", "VO/job_bus_radio_blown",
			"VO/job_bus_radio_clear", "VO/job_bus_radio_air", "VO/job_bus_radio_heli_down",
			"VO/job_bus_radio_bring", "VO/job_bus_radio_letgo", "VO/job_bus_radio_caught",
			"VO/job_bus_crew_charge", "VO/job_bus_witness_blown", "VO/job_bus_guard_choice",
			"VO/job_bus_radio_swat", "VO/job_bus_radio_police_air", "VO/job_bus_witness_hit",
			"Music/job_convoy_roll", "Music/job_convoy_fight", "SFX/car_eng_mid_on_1",
		};
	}
}
