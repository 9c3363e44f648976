/*
 * Runs the game's per-frame loop: Awake builds the camera, scenery, fleet and feedback and loads
 * saved settings, and Update polls the network, reads input and advances the race. Update fills
 * the shared inputs array from the relay or LAN link and from the local player. It then sends key
 * presses to practice, the testing panel, options or menus, and while this instance has authority
 * it steps the race in fixed 1/60 s ticks. Local input goes out at 30 Hz. The drawing helpers show
 * the action panel, the interaction prompt, course markers and banners, and Marker reserves screen
 * rectangles so that labels do not overlap.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using ETouch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using Key = UnityEngine.InputSystem.Key;

namespace Regatta
{
public sealed partial class RegattaGame : MonoBehaviour
{
void Awake()
{
useGUILayout = false;
EnhancedTouchSupport.Enable();
SetupAlpha();
LoadProfile();
ReadBests();
Application.runInBackground = true;
// iPhone follows the display refresh rate but never drops below 60, so a 120 Hz screen gives 120
// and 59.94 rounds to 60; other mobiles get 60 and everything else gets 120.
Application.targetFrameRate = Application.platform == RuntimePlatform.IPhonePlayer ? Mathf.Max(60, Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value)) : Application.isMobilePlatform ? 60 : 120;
// The camera has to exist before scenery.Build, which receives it.
view = new GameObject("Chase camera", typeof(Camera), typeof(AudioListener)).GetComponent<Camera>();
view.tag = "MainCamera";
view.nearClipPlane = 0.08f;
scenery = GetComponent<Scenery>();
scenery.Build(view, race);
festival.Build(transform);
fleet = GetComponent<Fleet>();
fleet.Build();
feedback = gameObject.AddComponent<Feedback>();
feedback.Build();
LoadOptions();
}

void OnDestroy()
{
EnhancedTouchSupport.Disable();
Application.logMessageReceived -= NoteFault;
if (reports)
ReportIO(report.End);
Disconnect();
RestoreGraphics();
festival.Dispose();
DisposeChart();
if (powerAtlas != null)
Destroy(powerAtlas);
Cursor.lockState = CursorLockMode.None;
Cursor.visible = true;
}

/// <summary>
/// Goes back to a one-human lobby: all 8 style slots are cleared and seat 0 takes the profile
/// style; a null message clears any shown error.
/// </summary>
void Home(string message = null)
{
Disconnect();
choosing = false;
run = null;
race.Party.Reset();
recorded = -1;
Array.Clear(race.Styles, 0, 8);
race.Styles[0] = profile.Style;
race.Humans = 1;
race.Start(true);
latched = options = paused = help = lanMenu = addressFocused = false;
error = message;
Array.Clear(inputs, 0, inputs.Length);
}

void StartRace()
{
// Only the authority can start a race, and only once the party is ready, so on a client this call
// does nothing.
if (!Authority || !PartyReady)
return;
lan?.CaptureResults(race);
race.Party.Begin(race);
BeginTrial();
latched = options = paused = help = lanMenu = addressFocused = false;
Array.Clear(inputs, 0, inputs.Length);
}

/// <summary>
/// Both helpers treat a missing device as not pressed, which is why callers can pass kb?.x or
/// pad?.x.
/// </summary>
static bool Tap(ButtonControl key) => key != null && key.wasPressedThisFrame;
static bool Held(ButtonControl key) => key != null && key.isPressed;

void Update()
{
Keyboard kb = Keyboard.current;
Gamepad pad = Gamepad.current;
// The clamp limits catch-up after a stall: a 0.5 s hitch counts as 0.1 s, which is at most 6 fixed
// ticks.
float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
moreInfo = Held(kb?.tabKey) || Held(pad?.selectButton);
// When a relay is present it takes the place of the LAN poll; either one writes remote seats into
// inputs.
if (relay != null)
	relay.Poll(race, inputs);
else
	lan?.Poll(race, inputs);
// While a connection is being recovered the rest of the frame is skipped.
if (RecoverConnection(kb, pad))
	return;
LogResult();
Rematch(dt);
if (race.Done)
	paused = false;
ReadTouch(kb);
// Practice controls come first, then the testing panel, then options; menus only run when
// HandleOptions returns false.
if (race.Practice != null)
RangeKeys(kb, pad);
else if (testingPanel)
	{
	if (Tap(kb?.escapeKey) || Tap(pad?.buttonEast) || Tap(pad?.startButton))
		testingPanel = false;
	}
else if (!HandleOptions(kb, pad))
HandleMenus(kb, pad);
UpdatePauseMix(dt);
if (!checking && Application.isFocused)
	{
	// The cursor is locked only during touch-free play, and it is left alone while checking or
	// while the window is unfocused.
	CursorLockMode mode = Menu || TouchMode ? CursorLockMode.None : CursorLockMode.Locked;
	if (Cursor.lockState != mode) Cursor.lockState = mode;
	Cursor.visible = Menu || touchPreview;
	}
if (Menu || Boat.Sunk > 0f) latched = false;
// The local seat is sampled only when the player can act; otherwise it is zeroed so that held
// input does not carry on through menus, sinking or finishing.
if (!Menu && !Boat.Out && Boat.Finish <= 0f && (checking || Application.isFocused))
	Sample(ref inputs[Local], dt);
else
	inputs[Local] = default;

if (race.Practice == null)
	TrackAlpha(kb, pad);
// Pause stops the simulation only offline; with a LAN session the race keeps running for the other
// players.
if (Authority && (!paused || lan != null) && !race.Lobby && !race.Done)
	{
	accumulator += dt;
	// Fixed-step accumulator: 0.05 s plus 0.01 s left over gives 0.06, which runs 3 ticks and
	// keeps about 0.01 s for the next frame.
	while (accumulator >= 1f / 60f)
		{
		race.Step(inputs);
		if (race.Practice == null) RecordTrial();
		motion.Record(race);
		// Edges are cleared after each tick so that a single press acts on only one step.
		for (int i = 0; i < inputs.Length; i++)
			inputs[i].ClearEdges();
		accumulator -= 1f / 60f;
		}
	}
if (Authority)
	{
	lan?.CaptureResults(race);
	LogResult();
	}

StationEvents();
PulsePad(dt);
sendClock += dt;
if (lan != null && sendClock >= 1f / 30f)
	{
	// The modulo keeps the 30 Hz send phase instead of resetting it to zero.
	sendClock %= 1f / 30f;
	if (relay != null)
		relay.Send(race, inputs[Local]);
	else
		lan.Send(race, inputs[Local]);
	// A client does not step locally, so it clears edges once they are sent; this way each tap is
	// transmitted once.
	if (!Authority)
		inputs[Local].ClearEdges();
	}
}

void HandleMenus(Keyboard kb, Gamepad pad)
{
// The gamepad flag decides whether prompts show pad or keyboard glyphs; any pad button in a menu
// sets it, and any key or a click clears it.
if (Menu && (Tap(pad?.buttonSouth) || Tap(pad?.buttonEast) || Tap(pad?.buttonWest) ||
	Tap(pad?.dpad.up) || Tap(pad?.dpad.down) || Tap(pad?.dpad.left) || Tap(pad?.dpad.right)))
	gamepad = true;
if (Menu && (Held(kb?.anyKey) || Tap(Mouse.current?.leftButton)))
	gamepad = false;
UpdateSpectator(kb, pad);
if (CanRetry && !help && (Tap(kb?.rKey) || Tap(pad?.buttonWest))) { StartRace(); return; }
if (race.Lobby && PartyReady && Authority && !options && !wardrobe && !help && !lanMenu && (Tap(kb?.leftArrowKey) || Tap(pad?.dpad.left)))
	CycleTrack(-1);
if (race.Lobby && PartyReady && Authority && !options && !wardrobe && !help && !lanMenu && (Tap(kb?.rightArrowKey) || Tap(pad?.dpad.right)))
	CycleTrack(1);
if (choosing)
	{
// Heat count toggles between 3 and 5 only for mode entry 1.
if (selection == 1 && (Tap(kb?.tabKey) || Tap(pad?.buttonWest)))
	prixHeats = prixHeats == 3 ? 5 : 3;
	if (Tap(kb?.upArrowKey) || Tap(pad?.dpad.up))
		selection = (selection + ModeNames.Length - 1) % ModeNames.Length;
	if (Tap(kb?.downArrowKey) || Tap(pad?.dpad.down))
		selection = (selection + 1) % ModeNames.Length;
	}
// Escape closes the innermost open overlay first, goes Home from the lobby or results, and
// otherwise toggles pause.
if (Tap(kb?.escapeKey) || Tap(pad?.startButton))
	{
	if (choosing) choosing = false;
	else if (journal) journal = false;
	else if (wardrobe) LeaveWardrobe();
	else if (powerGuide) powerGuide = false;
	else if (help) help = false;
	else if (lanMenu && lan == null) lanMenu = false;
	else if (race.Lobby || race.Done)
		Home();
	else paused = !paused;
	}
// Because && binds tighter than ||, the pad's south button works even while the address field has
// focus, while Enter is ignored there.
if (Menu && (!addressFocused && Tap(kb?.enterKey) || Tap(pad?.buttonSouth)))
	{
	if (!options && !wardrobe && !help && !lanMenu)
		{
		if (paused)
			paused = false;
		else if (choosing)
			BeginSolo();
		else if (race.Lobby && lan == null && Tap(pad?.buttonSouth))
			choosing = true;
		else
			StartRace();
		}
	}
// The east button backs out one level; Home is reached only once nothing else is open and the game
// is not paused.
if (Menu && Tap(pad?.buttonEast))
	{
	if (choosing) choosing = false;
	else if (journal) journal = false;
	else if (wardrobe) LeaveWardrobe();
	else if (powerGuide) powerGuide = false;
	else if (help) help = false;
	else if (paused) paused = false;
	else if (lanMenu && lan == null) lanMenu = false;
	else Home();
	}
}

bool DeckFocus => !Menu && !Spectating && (touchAim || Held(Mouse.current?.rightButton) || Held(Gamepad.current?.leftTrigger)) && race.CanFocus(Local);
/// <summary>
/// Seat 0 is used offline, and a negative network seat is clamped to 0.
/// </summary>
int Local => Returning ? returnSeat : Mathf.Max(0, lan?.Local ?? 0);
/// <summary>
/// Seats 4 to 7 share a ship with the seat four below them, so seat 6 drives ship 2.
/// </summary>
int Owner => Local % 4;
bool Authority => lan == null || lan.IsHost;
bool Menu => race.Lobby || race.Done || paused;
bool CanRetry => paused && lan == null && !race.Done && !race.Lobby && race.Party.Mode != Mode.GrandPrix;
Ship Boat => race.Ships[Owner];
Pirate Me => race.Pirates[Local];

/// <summary>
/// The bottom-right panel shows, in order of precedence, the station strip, the helm speed gauge,
/// the bail prompt or dive and push cooldowns; the full control line is added only while moreInfo
/// is held.
/// </summary>
void ActionPanel()
{
string Cool(float delay) => delay <= 0f ? "Ready" : $"{delay:F1}s";
float bar = height - 81f;
if (Me.Station >= 0)
StationStrip(height - (moreInfo ? 125 : 81));
else if (Me.Driving)
{
float x = width - 209f;
Stamp(plaque, x - 32f, bar, 220f, 60f);
Stamp(cutter, x - HitSlop, bar + 5f, 31f, 31f);
string knots = $"{Boat.Speed:F0} m/s";
Text(x + 13f, bar + 7f, 94f, 32f, knots, 17, Paper, TextAnchor.MiddleLeft, true);
// The trend compares speed magnitude against speedBaseline with a 0.8 deadband, so small wobbles
// still read "Speed".
float delta = Mathf.Abs(Boat.Speed) - Mathf.Abs(speedBaseline);
		bool losing = delta < -0.8f;
		bool gaining = delta > 0.8f;
		string trend = Boat.Speed < -0.2f ? "Reverse" : losing ? "Slowing" : gaining ? "Gaining" : "Speed";
		Text(x + 89f, bar + 7f, 86f, 32f, trend, 14,
			losing ? Coral : gaining ? Sea : Gold, TextAnchor.MiddleRight, true);
Box(x + 14f, bar + 41f, 160f, 5f, Slate, 1f);
// The gauge fills at 19 m/s: 9.5 m/s draws 80 of the 160 px, and anything above 19 turns the full
// bar gold.
float load = Mathf.Clamp01(Mathf.Abs(Boat.Speed) / 19f);
if (load > 0f) Box(x + 14f, bar + 41f, 160f * load, 5f, losing ? Coral : Boat.Speed > 19f ? Gold : Sea, 1f);
// Four tick marks 32 px apart split the bar into fifths.
for (int i = 1; i < 5; i++) Box(x + 13f + i * 32, bar + 40f, 2f, 7f, Ink, 0f);
}
else if (Boat.Water > 0f && Me.Deck == Owner)
{
Stamp(plaque, width - 209f, bar + 13f, 188f, 46f);
Text(width - 209f, bar + 13f, 188f, 46f, gamepad ? "D-pad up   Bail" : "B   Bail water", 16, Gold, TextAnchor.MiddleCenter, true);
}
else if (Me.DiveWait > 0f || Me.ClapWait > 0f || moreInfo)
{
Stamp(plaque, width - 259f, bar + 13f, 237f, 46f);
Text(width - 255f, bar + 13f, 229f, 46f, "Dive  " + Cool(Me.DiveWait) + "    Push  " + Cool(Me.ClapWait), 15, Paper, TextAnchor.MiddleCenter, true);
}
if (!moreInfo)
return;
string help = Me.Driving
	? gamepad ? "LS   Sail      LB   Brace      RS   Look      X   Reset" : "WASD   Sail      Shift   Brace      Mouse   Look      R   Reset"
	: Me.Station >= 0 ? gamepad ? "RT   Fire      RS   Aim      R3   Centre      X   Recall" : "LMB   Fire      Mouse   Aim      C   Centre      R   Recall"
	: gamepad ? "A   Jump      B   Dive      LB   Sprint      L3   Shove      X   Recall" : "Space   Jump     Ctrl   Dive     Shift   Sprint     F   Shove     R   Recall";
	// When a rescue is possible, the reset or recall entry is relabelled as Rescue.
	if (race.CanRescue(Local)) help = help.Replace("Reset", "Rescue").Replace("Recall", "Rescue");
Stamp(plaque, width / 2f - 310f, height - 66f, 620f, 44f);
Text(width / 2f - 310f, height - 66f, 620f, 44f, help, 16, Paper, TextAnchor.MiddleCenter, true);
}

void Prompt(float y)
{
bool mayRescue = race.CanRescue(Local);
// At a cannon station only rescue status is shown, raised 74 px to clear the station strip.
if (Me.Station >= 0 && !mayRescue && Me.Rescue <= 0)
	return;
if (Me.Station >= 0)
	y -= 74f;
if (mayRescue || Me.Rescue > 0 || Me.Bail > 0)
	{
	// The partner seat comes from the Owner mapping: seat 1 pairs with 5, and seat 6 pairs with 2.
	int target = Local < 4 ? Local + 4 : Owner;
	string rescue = mayRescue ? (gamepad ? "X" : "R") + $"   Rescue crew   {Mathf.CeilToInt(race.Pirates[target].Splash)}s" : Me.Rescue > 0 ? "Crew rescued!" : "Bailing water";
	Stamp(brass, width / 2f - 128f, y + 5f, 256f, 39f);
	Text(width / 2f - 128f, y + 5f, 256f, 39f, rescue, 18, Ink, TextAnchor.MiddleCenter, true);
	return;
	}
if (Me.Driving && (Learning && !moreInfo) && Boat.Leaks == 0)
	{
	LessonPrompt(y);
	return;
	}
// The helm hint disappears after the first 5 s unless leaks remain and nobody is paired to fix
// them.
if (Me.Driving && (!moreInfo) && race.Time > 5f && (Boat.Leaks == 0 || race.Paired(Owner)))
	return;
int stationSide = race.NearStation(Local);
string message;
// The first matching condition wins, so their order sets which single action is offered.
if (Me.Driving) message = Boat.Leaks != 0 && !race.Paired(Owner) ? "Leave helm to patch leaks" : "Leave helm";
else if (Me.Grounded && race.Ships[Me.Deck].Pilot == Local) message = "Release wheel";
else if (race.CanTakeHelm(Local)) message = "Take their helm";
else if (race.Battle && Me.Deck == Owner && Boat.FuseTicks > 0) message = "Extinguish fuse";
else if (race.CanPrime(Local) && race.Ships[Me.Deck].FuseSeat < 0) message = "Light fuse";
else if (race.PrizePrompt(Local) is string prize) message = prize;
else if (race.NearLeak(Local) >= 0) message = "Patch leak";
else if (race.NearSail(Local)) message = "Mend sail";
else if (race.NearWheel(Local)) message = "Take helm";
else if (stationSide >= 0) message = stationSide == 0 ? "Mount port cannon" : "Mount starboard cannon";
else if (race.NearLoot(Local)) message = Me.Deck == Owner ? "Refresh brace" : "Raid chest for boost";
else if (Boat.Leaks != 0 && Me.Deck == Owner)
	{
	Box(width / 2f - 165f, y + 5f, 330f, 39f, Ink, 12f);
	Text(width / 2f - 165f, y + 5f, 330f, 39f, "Move beside a marked leak", 17, Gold, TextAnchor.MiddleCenter, true);
	return;
	}
else if (Me.Deck == Owner && race.Paired(Owner) && !DeckFocus && !moreInfo && Me.Grounded && Me.Clap <= 0 && Me.TagWait <= 0 && Boat.Water <= 0 &&
	(Boat.SailDamage > 0 || (Boat.Loot <= 0 && Boat.Cooldown > 0 && race.TagRival(Local, yaw * Mathf.Deg2Rad) < 0)))
	{
	message = Boat.SailDamage > 0 ? "Mend the sail at the mast" : "Chest ready at the bow";
	Text(width / 2f - 155f, y + 5f, 310f, 36f, message, 16, Paper, TextAnchor.MiddleCenter, true);
	return;
	}
else return;
bool patch = message == "Patch leak" || message == "Mend sail";
// Patching uses its own key; when paired it adds Tap or Hold, depending on the toggle preference,
// plus a 2 s hint.
string key = patch ? (gamepad ? "D-pad left" : "V") : gamepad ? "Y" : "E";
bool partner = patch && race.Paired(Owner);
string copy = (partner ? prefs.TogglePatch ? "Tap " : "Hold " : "") + key + "     " + message + (partner ? "   2s" : "");
// The free-form pill width grows with the text, but "Take helm" gives 90 + 9 × 10 = 180, which is
// then raised to the 196 minimum.
float pill = gamepad && patch ? 340f : partner ? 270f : Mathf.Max(196f, 90 + message.Length * 10);
Stamp(brass, (width - pill) / 2f, y + 5f, pill, 39f);
Text((width - pill) / 2f, y + 5f, pill, 39f, copy, 18, Ink, TextAnchor.MiddleCenter, true);
// While patching has not started, a second pill offers the other nearby action on the usual key.
if (patch && Me.PatchTicks == 0 && (race.NearWheel(Local) || stationSide >= 0 || race.NearLoot(Local)))
	{
	string suggested = race.NearWheel(Local) ? "Take helm" : stationSide >= 0 ? "Mount cannon" : "Open chest";
	Stamp(plaque, width / 2f - 104f, y - 34f, 208f, 33f);
	Text(width / 2f - 104f, y - 34f, 208f, 33f, (gamepad ? "Y" : "E") + "   " + suggested, 16, Paper, TextAnchor.MiddleCenter, true);
	}
// The bar fills at 120 ticks, so 60 ticks draws half the pill width.
if (partner && Me.PatchTicks > 0) Box((width - pill) / 2f, y + 45f, pill * Me.PatchTicks / 120f, 7f, Sea, 12f);
}

/// <summary>
/// Projects a world point to a label rect anchored above it. Points that are nearer than 0.5,
/// farther than 65, too close to the screen edges, over the bottom panel or overlapping an earlier
/// label are rejected. Accepted rects are reserved with 4 px padding until occupied is full.
/// </summary>
bool Marker(Vector3 world, float w, float h, out Rect rect)
{
Vector3 p = view.WorldToViewportPoint(world);
rect = new Rect(width * p.x - w * .5f, height * (1f - p.y) - h, w, h);
if (markerCount >= occupied.Length || p.z < .5f || p.z > 65f || rect.x < 12f || rect.xMax > width - 12f || rect.y < 12f || rect.yMax > height - (moreInfo ? 137 : 94))
	return false;
for (int i = 0; i < markerCount; i++)
	if (occupied[i].Overlaps(rect))
		return false;
occupied[markerCount++] = new Rect(rect.x - 4, rect.y - 4, rect.width + 8, rect.height + 8);
return true;
}

void CourseMarkers()
{
	Rect heistMap = HeistMapBounds();
if (!race.Heist)
	{
	System.Numerics.Vector2 objective = race.Arena ? Race.ArenaCenter : Destination();
	Vector3 screen = view.WorldToViewportPoint(At(objective, 10f));
	// Behind the camera the projected x is mirrored, so x > .5 pins the label to the left edge;
	// otherwise it is clamped between the side panels.
	float cx = screen.z < 0f ? (screen.x > .5f ? 386f : width - 334f) : Mathf.Clamp(screen.x * width, 386f, width - 334f);
	float cy = Mathf.Clamp((1f - screen.y) * height, 35f, height * .45f);
	string metres=$"{(objective - Boat.P).Length():F0} m";
	string range=metres;
	// An exact match on a clamp bound means the label is pinned, so an arrow points off-screen.
	if (cx==386f) range="<  " + range;
	if (cx==width-334f) range+="  >";
	// In Afloat mode the distance is hidden inside the safe radius.
	if (race.Party.Mode!=Mode.Afloat || (objective-Boat.P).Length()>race.SafeRadius)
		{
		if (race.Arena) cy=Mathf.Max(80f,cy);
		Stamp(plaque, cx - 50f, cy, 100f, 34f);
		Text(cx - 50f, cy, 100f, 34f, range, 18, Gold, TextAnchor.MiddleCenter, true);
		}
	// Outside a heist the objective label takes the place of the heist map as a reserved area.
	heistMap=new Rect(cx-54f,cy-4f,108f,42f);
	}

	// Fixed HUD panels are reserved before any world marker, so Marker skips labels that would
	// cover them; their sizes track treasure and moreInfo layouts.
	markerCount = 0;
	occupied[markerCount++] = new Rect(16f, 14f, HasTreasure ? 312f : 228f, HasTreasure ? moreInfo ? 252f : 206f : moreInfo ? 124f : 82f);
	occupied[markerCount++] = new Rect(12f, height - 170f, 316f, 166f);
	occupied[markerCount++] = new Rect(width - 276f, 14f, 260f, effectsBottom - 8f);
	occupied[markerCount++] = heistMap;

	if (moreInfo)
	{
	MotionPose me = motion.Poses[Owner];
	for (int i = 0; i < 6; i++)
		if (Boat.Leaking(i))
			{
			System.Numerics.Vector2 p = Deck.Plank(i);
			// Leak markers follow the plank height and sink as water rises, at 0.55 per unit of
			// Water.
			Vector3 at = At(me.Hull + Course.Rotate(p, me.Heading), 2.35f + Deck.Height(p.Y) - Boat.Water * .55f);
			if (Marker(at, 28f, 28f, out Rect rect))
				{
				Box(rect.x, rect.y, 28f, 28f, Ink, 14f);
				Box(rect.x + 2, rect.y + 2, HitSlop, HitSlop, race.NearLeak(Local) == i ? Gold : Coral, 12f);
				Text(rect.x, rect.y, 28f, 28f, "!", 19, Ink, TextAnchor.MiddleCenter, true);
				}
			}
	}
	if (moreInfo && Boat.SailDamage > 0 && Me.Deck == Owner)
	{
	MotionPose me=motion.Poses[Owner];
	if (Marker(At(me.Hull+Course.Rotate(Deck.Mast,me.Heading),4.8f),98,30,out Rect rect))
		{
		Stamp(plaque,rect.x,rect.y,98,30);
		Text(rect.x,rect.y,98,30,"Mend sail",14,Gold,TextAnchor.MiddleCenter,true);
		}
	}

	// This uses the same partner mapping as Prompt.
	int rival = Local < 4 ? Local + 4 : Owner;
if (race.Active(rival) && (moreInfo || race.Pirates[rival].Deck != Owner))
	{
	MotionPose p = motion.Poses[rival];
	if (Marker(At(p.Feet, 4f + p.Height), 110f, 28f, out Rect rect))
		{
		Box(rect.x, rect.y, 110f, 28f, Ink, 12f);
		Text(rect.x, rect.y, 110f, 28f, PirateName(rival), 16, Sea, TextAnchor.MiddleCenter, true);
		}
	}
	for (int other = 0; other < 4; other++)
		{
	Ship target = race.Ships[other];
	// Other ships are labelled only while moreInfo is held or when they are the item target, and
	// never once they have finished or sunk.
	if (!race.Contestant(other) || (!moreInfo && itemTarget != other) || other == Owner || target.Finish > 0f || target.Sunk > 0f)
		continue;
		MotionPose p = motion.Poses[other];
	Vector3 above = At(p.Hull + Course.Rotate(Course.Wheel, p.Heading), 4.7f);
	if (!Marker(above, 92f, 36f, out Rect rect))
		continue;
	bool target2 = itemTarget == other;
	Box(rect.x, rect.y, 92f, 36f, target2 ? Gold : Ink, 9f);
		Text(rect.x, rect.y, 92f, 24f, moreInfo && lan != null && lan.Human(other) ? PirateName(other) : Names[other], 15, target2 ? Ink : Paper, TextAnchor.MiddleCenter, true);
	// The health bar assumes health out of 100, so 50 draws 37 of 74 px.
	Box(rect.x + 9f, rect.y + 25f, 74f * target.Health / 100f, 5f, Fleet.Tint(other), 2f);
		}
}

void Banner(string text)
{
	// The text is measured at the label's font size and scaled to size 35, so a width of 100 at
	// size 20 gives 175 + 54 = 229 px.
	float w=Mathf.Max(90f,label.CalcSize(new GUIContent(text)).x*35f/label.fontSize+54f);
	Stamp(plaque, (width - w) / 2f, height * .23f, w, 72f);
Text((width - w) / 2f, height * .23f, w, 72f, text, 35, Gold, TextAnchor.MiddleCenter, true);
}
}
}
