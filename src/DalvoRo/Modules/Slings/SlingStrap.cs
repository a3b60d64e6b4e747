/*
 * Simulates one gun sling as a Verlet chain of Nodes points hung between two swivels and draws it
 * as a dynamic mesh with a fabric sub-mesh and a metal sub-mesh. The owner calls Tick each frame
 * with the eye, body and hand transforms, and FixedStep each physics step for the grip handles.
 * Tick turns the profile's local mount points into world swivel positions and rebuilds the chain
 * through Settle when needed. It then lets SlingGrips pin held nodes, runs fixed 90 Hz sub-steps
 * with contact passes, and has Build lay a Catmull-Rom spline through the nodes and rewrite the
 * vertex buffers. Hardware shapes are built once into static arrays, and index buffers are fixed
 * in the constructor, so Build only rewrites positions, normals and fabric UVs.
 */
using System;
using DalvoRo.Modules.Slings;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace DalvoRo.Modules.Slings;

// One sling on one gun
//   - 24 nodes Verlet integrated 
//   - 8 around, 3 subdivisions
//   - Swivels turn toward the way the strap hangs
//   - Solver considers world colliders, the gun body, both hands, player body 
//   - Simulation pauses when the strap rests and no hand is bothering it
//   - Handle is off when the player is away from the gun
//  - Nodes are pinned to the grabbing hands and to the swivels at both ends 



sealed class SlingStrap
{
	
	/// <summary>
	/// Rings counts spline cross-sections: three per gap between nodes plus the last node, so 23 *
	/// 3 + 1 = 70.
	/// </summary>
	internal const int Nodes = 24, Sub = 3, Rings = (Nodes - 1) * Sub + 1;

	/// <summary>
	/// Strap cross-section in metres: 32 mm wide and 2.1 mm thick, before the end and glide
	/// thickening applied in Build.
	/// </summary>
	const float Width = 0.032f, Thick = 0.0021f;

	static readonly Vector3 Gravity = new(0f, -9.81f, 0f);
	
	/// <summary>
	/// Distances are in metres and are compared against squared magnitudes. Step equals the fixed
	/// 1/90 s used inside Simulate.
	/// </summary>
	const float
		Step = 1f / 90f, HandRadius = 0.05f,
		SwivelOut = 0.006f, SwivelReach = 0.018f, GlideAt = 0.22f,
		DrawDistance = 35f, FullDistance = 12f, WakeReach = 0.90f,
		CollideDistance = 8f, Damping = 0.96f, FoldLength = 0.045f;
	
	/// <summary>
	/// Iterations is the number of constraint passes per sub-step. MaxSteps caps the sub-steps
	/// taken in one frame.
	/// </summary>
	const int Iterations = 8, MaxSteps = 4;
	
	/// <summary>
	/// Squared thresholds for the sleep test. A mount moving more than 0.6 mm, or an inner node
	/// moving more than 0.4 mm in one step, counts as motion.
	/// </summary>
	const float SleepMove2 = 0.0006f * 0.0006f ,
		SleepSpeed2 = 0.0004f * 0.0004f,SleepAfter = 0.6f; 

	/// <summary>
	/// Extra strap length in metres beyond the mount-to-mount chord, indexed by the length setting
	/// and clamped to the first or last entry.
	/// </summary>
	static readonly float[] Slacks = { 0.30f, 0.50f, 0.75f };


	internal Gun Gun { get; }
	internal Rigidbody Body => _body;

	/// <summary>
	/// Mount points and the strap's forward and side directions, kept in the rigidbody's local
	/// space so they follow the gun as it moves and turns.
	/// </summary>
	readonly Vector3 _rearL, _frontL, _fwdL, _sideL;
	readonly SlingGrips _handles;

	/// <summary>
	/// Mesh buffers. The first _hwBase vertices are the fabric, 8 per ring. The rest are hardware,
	/// in the order two D-rings, two cups, one glide.
	/// </summary>
	readonly Il2CppStructArray<Vector3> _v, _n; readonly Il2CppStructArray<Vector2> _uv; readonly int _hwBase;


	/// <summary>
	/// Verlet state: _p holds the current node positions and _o the previous ones, so _p - _o is
	/// the motion of the last step.
	/// </summary>
	readonly Vector3[] _p = new Vector3[Nodes], _o = new Vector3[Nodes];
	/// <summary>
	/// Per-ring data filled by Build: spline centre points, unit tangents, width directions, and
	/// cumulative arc length in _s.
	/// </summary>
	readonly Vector3[] _ring = new Vector3[Rings], _tan = new Vector3[Rings], _wid = new Vector3[Rings];
	readonly float[] _s = new float[Rings];
	readonly GameObject _object; readonly Mesh _mesh;
	readonly MeshRenderer _renderer; readonly Rigidbody _body;
	readonly Renderer _donor;
	/// <summary>
	/// Two material slots, matching the fabric sub-mesh 0 and the metal sub-mesh 1.
	/// </summary>
	readonly Il2CppReferenceArray<Material> _materials = new(2);

	/// <summary>
	/// _pinA and _pinB are the swivels from the previous tick, where the sub-step pin interpolation
	/// starts. _lastRear and _lastFront detect mount motion and jumps. _heldAt and _otherHeldAt are
	/// the hand targets for held nodes.
	/// </summary>
	Vector3 _pinA, _pinB, _lastRear, _lastFront, _heldAt, _otherHeldAt;

	/// <summary>
	/// _acc is accumulated time not yet simulated, _rest is the target node spacing, and _still is
	/// how many seconds the strap has stayed at rest.
	/// </summary>
	float _acc, _rest, _still;
	/// <summary>
	/// _colour and _length start at -1, so the first Tick always loads materials and counts as a
	/// length change.
	/// </summary>
	int _frame, _colour = -1, _length = -1;
	/// <summary>
	/// Held node indices. Only values above 0 are treated as held.
	/// </summary>
	int _heldNode = -1, _otherHeldNode = -1;
	bool _live, _shown, _asleep;

 

	// Hardware shape
	
	static Vector3[] _ringV, _ringN, _cupV, _cupN, _glideV, _glideN;
	/// <summary>
	/// Hardware shapes in their own local space, built once by BuildHardware and shared by every
	/// strap. The index arrays count from 0 within their own vertex arrays.
	/// </summary>
	static int[] _ringT, _cupT, _glideT;

	
	internal SlingStrap(Gun gun, Rigidbody body, SlingProfile profile)
	{
		Gun = gun; _body = body;
		_rearL = profile.Rear;
		_frontL = profile.Front;

		Transform bodyTransform = body.transform;
		Vector3 a = bodyTransform.TransformPoint(_rearL), b = bodyTransform.TransformPoint(_frontL);
		Vector3 fwd = (b - a).normalized;
		// The side direction comes from the fire point's right axis, else the trigger grip's, else
		// the body's, whichever exists first.
		Vector3 side = gun.firePointTransform ? gun.firePointTransform.right
			: gun.triggerGrip ? gun.triggerGrip.transform.right : bodyTransform.right;
		// Side is made perpendicular to the mount axis. If it lies along the axis, fwd × up is
		// used instead.
		side = Perp(side, fwd, Vector3.Cross(fwd, Vector3.up));
		Vector3 trig = gun.triggerGrip ? gun.triggerGrip.transform.position : a;
		// away points from the trigger grip to the mount midpoint, with its along-axis part
		// removed. If it is longer than 1 cm and side points against it, side is flipped, so the
		// swivels offset toward that side.
		Vector3 away = (a + b) * 0.5f - trig; away -= fwd * Vector3.Dot(away, fwd);
		if (away.sqrMagnitude > 1e-4f && Vector3.Dot(away, side) < 0f) side = -side;

		// Stored as local directions so Tick can rebuild them in world space after the gun
		// rotates.
		_fwdL = bodyTransform.InverseTransformDirection(fwd);
		_sideL = bodyTransform.InverseTransformDirection(side);

		_donor = SlingLook.Donor(gun);

		// The static hardware must exist before the vertex count below reads its array lengths.
		BuildHardware();

		// 8 vertices per ring × 70 rings gives 560 fabric vertices.
		_hwBase = 8 * Rings;
		// With 144 vertices per D-ring, 37 per cup and 120 for the glide, this totals 560 + 288 +
		// 74 + 120 = 1042.
		int verts = _hwBase + 2 * _ringV.Length + 2 * _cupV.Length + _glideV.Length;
		_v = new(verts); _n = new(verts); _uv = new(verts);

		_object = new("GalriBex gun sling");
		// The object is never moved here, so its transform stays at the origin and Build can write
		// vertices directly in world space.
		UnityEngine.Object.DontDestroyOnLoad(_object);
		_mesh = new() { name = "GalriBex sling" };
		// Marked dynamic because Build rewrites the buffers on most ticks.
		_mesh.MarkDynamic();
		_object.AddComponent<MeshFilter>().sharedMesh = _mesh;
		_renderer = _object.AddComponent<MeshRenderer>();
		_renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
		_renderer.receiveShadows = true;
		// The renderer stays off until a Tick has both materials in place.
		_renderer.enabled = false;

		// Sub-meshes: Fabric : metal
		var Fabric = new Il2CppStructArray<int>(6 * 4 * (Rings - 1));
		int f = 0;
		// Each ring has four faces, each a two-vertex edge. A face joins its pair to the same pair
		// 8 indices further on in the next ring, as two triangles, giving 4 × 6 × 69 = 1656
		// indices.
		for (int ring = 0; ring < Rings - 1; ring++)
			for (int q = 0; q < 4; q++)
			{
				int a0 = ring * 8 + q * 2, a1 = a0 + 1, b0 = a0 + 8, b1 = a1 + 8;
				Fabric[f++] = a0; Fabric[f++] = b0; Fabric[f++] = a1;
				Fabric[f++] = a1; Fabric[f++] = b0; Fabric[f++] = b1;
			}
		// Both D-rings, both cups and the glide each contribute their own triangle list.
		int metal = 2 * _ringT.Length + 2 * _cupT.Length + _glideT.Length;
		Il2CppStructArray<int> Steel = new(metal);
		TriangleCursor i = default; i.Indices = Steel; i.Count = 0; i.VertexBase = _hwBase;
		// This order must match the order in which Build places hardware vertices: rear D-ring,
		// front D-ring, rear cup, front cup, glide.
		Place(_ringT, _ringV.Length, ref i); Place(_ringT, _ringV.Length, ref i);
		Place(_cupT, _cupV.Length, ref i); Place(_cupT, _cupV.Length, ref i);
		Place(_glideT, _glideV.Length, ref i);

		// Hardware UVs are set once to a single point because Build never writes them.
		for (int v = _hwBase; v < verts; v++) _uv[v] = new(0.5f, 0.5f);
		_mesh.vertices = _v; _mesh.normals = _n; _mesh.uv = _uv;
		_mesh.subMeshCount = 2;
		_mesh.SetTriangles(Fabric, 0);
		_mesh.SetTriangles(Steel, 1);

		// If SlingGrips construction throws, _handles stays null. Every later use goes through ?.,
		// so the strap still simulates and draws.
		try
		{
			_handles = new(gun, body, _rearL, _frontL);
		}
		catch (Exception e)
		{
			_handles = null;
			MelonLogger.Warning($"[GunSlings] Strap is not grabbable on {gun.name}: {e.Message}");
		}
	}

	
	/// <summary>
	/// Forwards the physics step to the grip handles only; the strap itself advances in Tick.
	/// </summary>
	internal void FixedStep(float dt) => _handles?.FixedStep(dt);

	internal void Destroy()
	{
		// Exceptions from the handles are swallowed so the object and mesh are still destroyed.
		try { _handles?.Destroy(); } catch { }
		if (_object) UnityEngine.Object.Destroy(_object);
		if (_mesh) UnityEngine.Object.Destroy(_mesh);
	}

	/// <summary>
	/// Hide turns the renderer off and clears the simulation, so the next drawn Tick rebuilds the
	/// chain through Settle.
	/// </summary>
	internal void Hide()
	{
		if (_shown && _renderer) _renderer.enabled = false;
		_shown = false; _live = false; _asleep = false; _still = 0f;
		_handles?.Disarm();
		_heldNode = _otherHeldNode = -1;
	}

	/// <summary>
	/// Snap does the same reset as Hide but leaves the renderer as it is. Because _live is false,
	/// the next Tick resettles the chain.
	/// </summary>
	internal void Snap()
	{
		_live = false; _asleep = false; _still = 0f;
		_handles?.Disarm();
		_heldNode = _otherHeldNode = -1;
	}

	internal void Tick(float dt, Vector3 eye, Transform chest, Transform pelvis, Transform left, Transform right, int colour, int length)
	{
		if (!_body || !_object) { Hide(); return; }

		Transform bodyTransform = _body.transform;
		
		Vector3 a = bodyTransform.TransformPoint(_rearL);
		Vector3 b = bodyTransform.TransformPoint(_frontL);
		
		Vector3 fwd = bodyTransform.TransformDirection(_fwdL);
		Vector3 side = bodyTransform.TransformDirection(_sideL);
		
		// The distance from the eye to the nearer mount decides drawing, grip updates, collision
		// and simulation rate.
		float distance2 = Mathf.Min((a - eye).sqrMagnitude, (b - eye).sqrMagnitude);
		if (distance2 > DrawDistance * DrawDistance || !Finite(a) || !Finite(b))
		{
			Hide();
			return;
		}

		// A new length setting forces a resettle with the new slack.
		if (length != _length) { _length = length; _live = false; _asleep = false; }

		bool grabbed = _handles is { Held: true } or { NativeHeld: true };
		bool moved = (a - _lastRear).sqrMagnitude > SleepMove2 ||
		             (b - _lastFront).sqrMagnitude > SleepMove2;
		// A sleeping strap returns early only while nothing can disturb it. Otherwise it wakes
		// with an empty time accumulator.
		if (_asleep)
		{
			if (_live && _shown && !moved && !grabbed &&
			    colour == _colour && !HandNear(left) && !HandNear(right)) return;
			_asleep = false; _still = 0f; _acc = 0f;
		}

		// Example: a 0.6 m chord at length 1 gives slack 0.5, so _rest = 1.1 / 23 ≈ 0.048 m.
		float chord = (b - a).magnitude, slack = Slacks[Mathf.Clamp(length, 0, Slacks.Length - 1)];
		_rest = (chord + slack) / (Nodes - 1);

		// Once live, the hang directions aim at the third node from each end. Before that they aim
		// straight down.
		Vector3 ha = Hang(a, _live ? _p[2] : a + Vector3.down, side, fwd);
		Vector3 hb = Hang(b, _live ? _p[Nodes - 3] : b + Vector3.down, side, fwd);
		// Each swivel sits 6 mm out along side and 18 mm along its hang direction.
		Vector3 sw = a + side * SwivelOut + ha * SwivelReach;
		Vector3 bw = b + side * SwivelOut + hb * SwivelReach;

		// Sudden jump of > 1.5 m apart reset the sim
		bool leapt = _live && ((a - _lastRear).sqrMagnitude > 1.5f * 1.5f ||
		             (b - _lastFront).sqrMagnitude > 1.5f * 1.5f);
		// On a jump, grips are released before the chain resettles.
		if (leapt) { _handles?.Disarm(); _heldNode = _otherHeldNode = -1; }
		if (!_live || leapt) Settle(sw, bw, chord, slack);
		// The last mount positions are stored only after the jump test has used them.
		_lastRear = a; _lastFront = b;

		// Grip latch
		if (distance2 < 3f * 3f)
			_handles?.Update(_p, Nodes, _rest, left, right);
		else
			_handles?.Disarm();
		// Grips are updated only within 3 m of the eye. The node indices read back here are what
		// Pin, Constrain and Contact treat as fixed.
		_heldNode = _handles?.NodeA ?? -1;
		_otherHeldNode = _handles?.NodeB ?? -1;
		if (_heldNode > 0) _heldAt = _handles.PositionA;
		if (_otherHeldNode > 0) _otherHeldAt = _handles.PositionB;
		// grabbed is recomputed from the actual held nodes; the earlier handle-based value served
		// only the wake test.
		grabbed = _heldNode > 0 || _otherHeldNode > 0;

		// Fixed 90 Hz steps taken from real time
		// - at most MaxSteps sub-steps per frame
		// - a gun beyond 12 m is simulated less often:
		int interval = distance2 < 12f * 12f ? 1 : distance2 < 25 * 25 ? 2 : 4;
		// The frame counter decides which frames run when interval is 2 or 4.
		_frame++;
		// Each frame adds at most 0.05 s to the accumulator.
		_acc += Mathf.Clamp(dt, 0f, HandRadius);
		bool simulated = false;
		if (interval == 1 || _frame % interval == 0)
		{
			// Example: _acc 0.016 s gives 1 step and carries 0.0049 s. _acc 0.05 s gives 4 steps
			// and drops the remainder, so slow frames do not build up debt.
			int steps = Mathf.Min((int)(_acc / Step), 4);
			_acc = steps == MaxSteps ? 0f : _acc - steps * Step;
			for (int c = 0; c < steps; c++)
			{
				// k reaches 1 on the last sub-step, so the ends finish exactly at this tick's
				// swivels, while earlier sub-steps move them smoothly from the previous pins.
				float k = (c + 1f) / steps;
				Simulate(Vector3.Lerp(_pinA, sw, k), Vector3.Lerp(_pinB, bw, k), a, b);
			}

			if (steps > 0)
			{
				simulated = true;
				
				// Order matters: body contacts first, then hands only when nothing is held, then
				// world rays within 8 m. Pin runs last so held nodes end exactly on the hands.
				Torso(chest, pelvis);
				if (!grabbed) { Hand(left); Hand(right); }
				if (distance2 < CollideDistance * CollideDistance) Collide();
				Pin();
			}
		}

		// The ends are forced onto the swivels every tick, including frames skipped by the
		// interval.
		_pinA = sw; _pinB = bw;
		_p[0] = sw; _p[Nodes - 1] = bw;
		// Pinning again keeps held nodes on the hands even when no step ran.
		if (grabbed) Pin();

		// A strap that has been still for 0.6 seconds is not simulated any more .
		if (simulated)
		{
			// moved2 is the largest squared motion of any inner node over the last sub-step.
			float moved2 = 0f;
			for (int c = 1; c < Nodes - 1; c++)
				moved2 = Mathf.Max(moved2, (_p[c] - _o[c]).sqrMagnitude);
			// Stillness is scaled by interval because only every interval-th frame reaches here.
			// Any motion or grip resets it.
			_still = !moved && !grabbed && moved2 < SleepSpeed2 ? _still + dt * interval : 0f;
			// Sleep also requires the strap to be shown with its current colour, so the mesh and
			// materials are up to date before updates stop.
			if (_still > SleepAfter && colour == _colour && _shown) _asleep = true;
		}

		// Off screen & nothing about it changed
		if (_shown && !_renderer.isVisible && colour == _colour)
		{
			// While off screen, only the bounds are refreshed, so culling notices when the nodes
			// come into view; Build is skipped.
			_mesh.bounds = NodeBounds();
			return;
		}
		Build(a, b, side, ha, hb);

		// Materials are reloaded on a colour change or when either has been destroyed. If either
		// cannot be obtained, the strap hides.
		if (colour != _colour || !_materials[0] || !_materials[1])
		{
			_colour = colour;
			_materials[0] = SlingLook.GetFabric(colour, _donor);
			_materials[1] = SlingLook.GetMetal(_donor);
			if (!_materials[0] || !_materials[1]) { Hide(); return; }
			_renderer.sharedMaterials = _materials;
		}
		if (!_shown) { _renderer.enabled = true; _shown = true; }
	}


	// ------------------------------------------------------------------
	
	void Settle(Vector3 a, Vector3 b, float chord, float slack)
	{
		// Uses the shallow-parabola estimate: a sag s over chord c adds about 8s²/(3c) of length,
		// solved here for s. A 0.6 m chord with 0.5 m slack gives s ≈ 0.335 m. The chord is
		// floored at 0.05 m.
		float sag = Mathf.Sqrt(3f * Mathf.Max(chord, 0.05f) * slack / 8f);
		for (int i = 0; i < Nodes; i++)
		{
			float k = i / (float)(Nodes - 1);
			// 4k(1 − k) is 0 at both ends and 1 at the middle, so the midpoint hangs the full sag
			// below the chord.
			_o[i] = _p[i] = Vector3.Lerp(a, b, k) + Vector3.down * (sag * 4f * k * (1f - k));
		}
		
		_pinA = a; _pinB = b; _acc = 0f;
		// Twenty constraint passes with no held nodes (index -1) pull the spacing toward _rest.
		// After the collision pass, _o copies _p so the chain starts at rest.
		for (int it = 0; it < 20; it++)
			SlingSolver.Constrain(_p, a, b, _rest, -1, default, -1, default);
		Collide();
		for (int i = 0; i < Nodes; i++) _o[i] = _p[i];
		_live = true;
	}
	
	void Simulate(Vector3 a, Vector3 b, Vector3 rear, Vector3 front)
	{
		const float dt = 1f / 90f;
		// Verlet update: new = x + (x − old) × 0.96 + g × dt². Damping removes 4% of the carried
		// motion each step.
		Vector3 a0 = Gravity * (dt * dt);
		for (int i = 1; i < Nodes - 1; i++)
		{
			Vector3 x = _p[i];
			_p[i] = x + (x - _o[i]) * Damping + a0;
			_o[i] = x;
		}

		
		// The end nodes are placed on the pins with zero velocity before the constraints run.
		_p[0] = _o[0] = a; _p[Nodes - 1] = _o[Nodes - 1] = b;
		for (int it = 0; it < Iterations; it++)
		{
			Constrain(a, b);
			// Bending runs on the odd passes, 4 of the 8.
			if ((it & 1) == 1) Bend();
		}

		
		// One more distance pass after the last Bend restores the spacing.
		Constrain(a, b);

		// Keep the strap off the gun body between the mounts
		Vector3 axis = front - rear; float len2 = Mathf.Max(axis.sqrMagnitude, 1e-6f);
		// Pushes nodes 2 to Nodes − 3 out of a 28 mm capsule around the rear-to-front segment. A
		// node lying exactly on the axis is pushed down.
		for (int i = 2; i < Nodes - 2; i++)
		{
			Vector3 x = _p[i];
			float k = Mathf.Clamp01(Vector3.Dot(x - rear, axis) / len2);
			Vector3 p = rear + axis * k, d = x - p;
			float r = d.sqrMagnitude;
			if (r >= 0.028f * 0.028f) continue;
			Vector3 n = r > 1e-8f ? d / Mathf.Sqrt(r) : Vector3.down;
			Contact(i, p + n * 0.028f, n, 0.5f);
		}
	}

	// Keep distance by _rest
	void Constrain(Vector3 a, Vector3 b) =>
		SlingSolver.Constrain(_p, a, b, _rest, _heldNode, _heldAt, _otherHeldNode, _otherHeldAt);

	/// <summary>
	/// Moves held nodes onto their hand positions with zero velocity.
	/// </summary>
	void Pin()
	{
		if (_heldNode > 0) { _p[_heldNode] = _heldAt; _o[_heldNode] = _heldAt; }
		if (_otherHeldNode > 0) { _p[_otherHeldNode] = _otherHeldAt; _o[_otherHeldNode] = _otherHeldAt; }
	}

	/// <summary>
	/// Measured to the middle node, with the same 0.9 m reach that Hand uses.
	/// </summary>
	bool HandNear(Transform hand) => hand && (hand.position - _p[Nodes / 2]).sqrMagnitude < WakeReach * WakeReach;
	
	/// <summary>
	/// Treats the hand as a 5 cm sphere, and only when the hand is within WakeReach of the middle
	/// node. The first two and last two nodes are exempt. A node at the exact centre is skipped
	/// because it has no push direction.
	/// </summary>
	void Hand(Transform hand)
	{
		if (!hand) return;
		Vector3 h = hand.position;
		if ((h - _p[Nodes / 2]).sqrMagnitude > WakeReach * WakeReach) return;
		for (int i = 2; i < Nodes - 2; i++)
		{
			Vector3 d = _p[i] - h; float q = d.sqrMagnitude;
			if (q >= HandRadius * HandRadius || q < 1e-8f) continue;
			Vector3 n = d / Mathf.Sqrt(q);
			Contact(i, h + n * HandRadius, n, 0.5f);
		}
	}

	/// <summary>
	/// Expand adds 0.06 to the total size, 3 cm per side, covering strap width and hardware beyond
	/// the node centres.
	/// </summary>
	Bounds NodeBounds()
	{
		Vector3 lo = _p[0], hi = _p[0];
		for (int i = 1; i < Nodes; i++) { lo = Vector3.Min(lo, _p[i]); hi = Vector3.Max(hi, _p[i]); }
		
		Bounds b = new((lo + hi) * 0.5f, hi - lo); b.Expand(0.06f);
		return b;
	}
	
	void Bend() => SlingSolver.Bend(_p, _rest, _heldNode, _otherHeldNode);

	
	/// <summary>
	/// Contacts never move held nodes. Callers pass 0.5 for body and hand contacts and 0.3 for
	/// world hits. The previous position goes to the solver by ref and is written back.
	/// </summary>
	void Contact(int i, Vector3 corrected, Vector3 normal, float retained)
	{
		if (i == _heldNode || i == _otherHeldNode) return;
		Vector3 q = _o[i];
		SlingSolver.Contact(_p[i], corrected, normal, retained, ref q);
		_p[i] = corrected; _o[i] = q;
	}

	/// <summary>
	/// Treats the torso as a 13 cm capsule from the pelvis to 12 cm above the chest. It is skipped
	/// when the middle node is more than 1.6 m from the hip.
	/// </summary>
	void Torso(Transform chest, Transform pelvis)
	{
		if (!chest || !pelvis) return;
		Vector3 up = chest.position + Vector3.up * 0.12f, hip = pelvis.position;
		if ((_p[Nodes / 2] - hip).sqrMagnitude > 1.6f * 1.6f) return;
		Vector3 axis = up - hip; float len2 = Mathf.Max(axis.sqrMagnitude, 1e-6f);
		for (int i = 1; i < Nodes - 1; i++)
		{
			Vector3 x = _p[i];
			float k = Mathf.Clamp01(Vector3.Dot(x - hip, axis) / len2);
			Vector3 p = hip + axis * k, d = x - p;
			float r = d.sqrMagnitude;
			if (r >= 0.13f * 0.13f || r <= 1e-8f) continue;
			Vector3 n = d / Mathf.Sqrt(r);
			Contact(i, p + n * 0.13f, n, 0.5f);
		}
	}
	
	
	/// <summary>
	/// Casts a ray along each segment from the previous node, 4 mm past this one. A correction made
	/// earlier in the loop moves the start of the next ray. Hits on any rigidbody other than the
	/// gun's are ignored.
	/// </summary>
	void Collide()
	{
		for (int i = 1; i < Nodes - 1; i++)
		{
			Vector3 from = _p[i - 1], d = _p[i] - from;
			float full = d.magnitude;
			// Segments shorter than 0.01 mm or longer than 1.5 m are skipped.
			if (full < 1e-5f || full > 1.5f) continue;
			if (!Physics.Raycast(from, d / full, out var hit, full + 0.004f, Physics.DefaultRaycastLayers,
				    QueryTriggerInteraction.Ignore)) continue;
			Rigidbody owner = hit.collider ? hit.collider.attachedRigidbody : null;
			if (owner && owner != _body) continue;
			Vector3 corrected = hit.point + hit.normal * 0.004f;
			Contact(i, corrected, hit.normal, 0.3f);
		}
	}
	
	void Build(Vector3 rear, Vector3 front, Vector3 side, Vector3 nA, Vector3 nB)
	{
		// Hardware must sit on the gun
		int i = 0;
		// Segment indices are clamped at the ends, so the end segments reuse the endpoint as their
		// outer neighbour. Each segment gives samples at t = 0, 1/3 and 2/3.
		for (int node = 0; node < Nodes - 1; node++)
		{
			Vector3 p0 = _p[Mathf.Max(node - 1, 0)], p1 = _p[node],
				p2 = _p[node + 1], p3 = _p[Mathf.Min(node + 2, Nodes - 1)];
			for (int s = 0; s < Sub; s++) _ring[i++] = CatmullRom(p0, p1, p2, p3, s / (float)Sub);
		}

		_ring[Rings - 1] = _p[Nodes - 1];

		// _s holds the cumulative arc length of the spline, so _s[Rings − 1] is the drawn strap
		// length.
		_s[0] = 0f;
		for (int node = 1; node < Rings; node++)
			_s[node] = _s[node - 1] + (_ring[node] - _ring[node - 1]).magnitude;
		float total = _s[Rings - 1];

		
		for (int node = 0; node < Rings; node++)
		{
			// Tangents use a central difference. A zero-length difference falls back to the
			// previous tangent, or straight down at ring 0.
			Vector3 k = _ring[Mathf.Min(node + 1, Rings - 1)] - _ring[Mathf.Max(node - 1, 0)];
			_tan[node] = k.sqrMagnitude > 1e-10f ? k.normalized
				: node > 0 ? _tan[node - 1] : Vector3.down;
		}
		
		// nu and nv are the width directions at the mounts, perpendicular to both the hang
		// direction and side.
		Vector3 nu = Vector3.Cross(nA, side).normalized, nv = Vector3.Cross(nB, side).normalized;

		// The width direction is carried along by re-projecting the previous one onto each
		// tangent's normal plane, which keeps the strap from spinning about itself.
		_wid[0] = Perp(nu, _tan[0], side);
		for (int node = 1; node < Rings; node++)
			_wid[node] = Perp(_wid[node - 1], _tan[node], _wid[node - 1]);

		// Twists over the full length
		Vector3 vv = Perp(nv, _tan[Rings - 1], _wid[Rings - 1]);
		// A flat strap looks the same when flipped, so vv is sign-matched and the leftover twist
		// is at most 90°. Ring n is then rotated by twist × n / 69; twists under 0.5° are ignored.
		if (Vector3.Dot(vv, _wid[Rings - 1]) < 0f) vv = -vv;
		float twist = Vector3.SignedAngle(_wid[Rings - 1], vv, _tan[Rings - 1]);
		if (Mathf.Abs(twist) > 0.5f)
			for (int node = 1; node < Rings; node++)
				_wid[node] = Quaternion.AngleAxis(twist * node / (Rings - 1f), _tan[node]) * _wid[node];

		
		float glide = total * GlideAt;
		int glide0 = 0;
		for (int node = 0; node < Rings; node++)
		{
			float at = _s[node];
			// Thickness bands: 2.1× within 45 mm of either end, 1.9× up to 22% of the length,
			// single elsewhere. glide0 ends up as the last ring at or before the glide point.
			float t = at < FoldLength || at > total - FoldLength ? Thick * 2.1f : at < glide ? Thick * 1.9f : Thick;
			if (at <= glide) glide0 = node;
			
			Vector3 o = _ring[node], across = _wid[node];
			
			Vector3 b = Vector3.Cross(_tan[node], across).normalized;
			Vector3 ah = across * (Width * 0.5f), av = b * (t * 0.5f);
			
			// The v coordinate advances by 1 every 8 mm of arc length, so the fabric texture
			// repeats every 8 mm whatever the slack.
			float vOn = at / 0.008f;
			// Each ring has eight vertices, two per face, duplicated at the corners so each face
			// keeps its own normal: top, +side edge, bottom, −side edge. Top and bottom normals
			// lean 0.35 toward their own edge.
			int q = node * 8;
			
			Vector3 f = (b - across * 0.35f).normalized, c = (b + across * 0.35f).normalized;
			Put(q + 0, o - ah + av, f, 0.0f, vOn);
			Put(q + 1, o + ah + av, c, 1.0f, vOn);
			
			Put(q + 2, o + ah + av, across, 1f, vOn);
			Put(q + 3, o + ah - av, across, 0.97f, vOn);
			
			Put(q + 4, o + ah - av, (-b + across * 0.35f).normalized, 1.0f, vOn);
			Put(q + 5, o - ah - av, (-b - across * 0.35f).normalized, 0.0f, vOn);

			Put(q + 6, o - ah - av, -across, 0.0f, vOn);
			Put(q + 7, o - ah + av, -across, 0.03f, vOn);
		}

		// Hardware sits on the gun and is a separate sub-mesh
		int v = _hwBase;
		// D-rings sit 6 mm out and 9 mm along the hang direction at each mount. Cups sit 1.5 mm
		// out with their local z along side. The Frame columns become each shape's x, y and z.
		v = Place(_ringV, _ringN, v, Frame(nu, nA, side, rear + side * SwivelOut + nA * 0.009f));
		v = Place(_ringV, _ringN, v, Frame(nv, nB, side, front + side * SwivelOut + nB * 0.009f));
		v = Place(_cupV, _cupN, v, Frame(nu, Vector3.Cross(side, nu), side, rear + side * 0.0015f));
		v = Place(_cupV, _cupN, v, Frame(nv, Vector3.Cross(side, nv), side, front + side * 0.0015f));
		// The glide ring index is kept off both ends so its width and tangent come from interior
		// samples.
		int g0 = Mathf.Clamp(glide0, 1, Rings - 2);
		Vector3 across0 = Vector3.Cross(_wid[g0], _tan[g0]).normalized;
		Place(_glideV, _glideN, v, Frame(_wid[g0], _tan[g0], across0, _ring[g0]));

		// All three buffers are reassigned because Build changed all of them. The bounds come from
		// the nodes.
		_mesh.vertices = _v; _mesh.normals = _n; _mesh.uv = _uv;
		_mesh.bounds = NodeBounds();
	}

	void Put(int i, Vector3 p, Vector3 n, float u, float vv)
	{
		_v[i] = p; _n[i] = n; _uv[i] = new(u, vv);
	}

	/// <summary>
	/// Transforms a static shape into the shared buffers and returns the next free vertex index, so
	/// the calls chain.
	/// </summary>
	int Place(Vector3[] v, Vector3[] n, int at, Matrix4x4 m)
	{
		for (int i = 0; i < v.Length; i++)
		{ _v[at + i] = m.MultiplyPoint3x4(v[i]); _n[at + i] = m.MultiplyVector(n[i]); }
		return at + v.Length;
	}

	/// <summary>
	/// Columns 0–2 are the images of the local axes and column 3 is the origin. MultiplyPoint3x4
	/// applies the translation; MultiplyVector does not.
	/// </summary>
	static Matrix4x4 Frame(Vector3 x, Vector3 y, Vector3 z, Vector3 origin)
	{
		Matrix4x4 m = new();
		m.SetColumn(0, x); m.SetColumn(1, y); m.SetColumn(2, z);
		m.SetColumn(3, new Vector4(origin.x, origin.y, origin.z, 1f));
		return m;
	}

	
	// Direction the strap hangs from a mount
	
	static Vector3 Hang(Vector3 mount, Vector3 toward, Vector3 side, Vector3 fwd) =>
		Perp(toward - mount, side, Perp(Vector3.down, side, -Vector3.Cross(side, fwd)));

	/// <summary>
	/// Removes v's component along the axis and normalises it. If nothing is left, it tries
	/// fallback the same way, then axis × up, or axis × right when the axis is nearly vertical.
	/// Hang uses it to aim the mount-to-node direction across side, falling back to down and then
	/// to −(side × fwd).
	/// </summary>
	static Vector3 Perp(Vector3 v, Vector3 axis, Vector3 fallback)
	{
		Vector3 p = v - axis * Vector3.Dot(v, axis);
		if (p.sqrMagnitude > 1e-8f) return p.normalized;
		p = fallback - axis * Vector3.Dot(fallback, axis);
		return p.sqrMagnitude > 1e-8f ? p.normalized
			: Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
	}

	/// <summary>
	/// Uniform Catmull-Rom: t = 0 returns p1 and t = 1 returns p2.
	/// </summary>
	static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
	{
		float t2 = t * t, t3 = t2 * t;
		return 0.5f * (2f * p1 + (p2 - p0) * t +
		               (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
		               (3f * p1 - p0 - 3f * p2 + p3) * t3);
	}

	static bool Finite(Vector3 v) => SlingProfile.Finite(v);

	
	// Hardware
	static void BuildHardware()
	{
		// Runs once; later straps reuse the static arrays.
		if (_ringV != null) return;

		// The D-ring is a stadium of two 35 mm straights and two 7.5 mm-radius semicircles,
		// perimeter ≈ 0.117 m. It is sampled at Nodes = 24 points, each a six-sided tube section
		// of 2.2 mm radius.
		_ringV = new Vector3[6 * Nodes];
		_ringN = new Vector3[6 * Nodes];
		const float span = 0.070f;
		const float reach = 0.0075f, straight = span * 0.5f, rim = Mathf.PI * reach;
		float total = span + 2f * rim;
		for (int s = 0; s < Nodes; s++)
		{
			float c = total * s / Nodes;
			Vector3 o; Vector3 across;
			// Path order: bottom straight at y = −reach toward +x, right semicircle, top straight
			// back toward −x, left semicircle.
			if (c < straight)
			{
				o = new(-straight * 0.5f + c, -reach, 0f); across = Vector3.down;
			}
			else if (c < straight + rim)
			{
				float angle = (c - straight) / reach - Mathf.PI * 0.5f;
				across = new(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
				o = new Vector3(straight * 0.5f, 0f, 0f) + across * reach;
			}
			else if (c < straight + rim + straight)
			{
				o = new(straight * 0.5f - (c - straight - rim), reach, 0f); across = Vector3.up;
			}
			else
			{
				float angle = (c - span - rim) / reach + Mathf.PI * 0.5f;
				across = new(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
				o = new Vector3(-straight * 0.5f, 0f, 0f) + across * reach;
			}

			for (int j = 0; j < 6; j++)
			{
				float angle = j * Mathf.PI * 2f / 6f;
				// The across direction and z span the tube cross-section, and each vertex normal
				// equals its offset direction.
				Vector3 dy = across * Mathf.Cos(angle) + Vector3.forward * Mathf.Sin(angle);
				_ringV[s * 6 + j] = o + dy * 0.0022f; _ringN[s * 6 + j] = dy;
			}
		}

		
		// 24 samples × 6 sides give quads whose indices wrap in both directions, closing the tube:
		// 864 indices.
		_ringT = new int[6 * 24 * 6];
		int q = 0;
		for (int node = 0; node < Nodes; node++)
			for (int j = 0; j < 6; j++)
			{
				int node1 = (node + 1) % Nodes, j1 = (j + 1) % 6;
				int r0 = node * 6 + j, r1 = node1 * 6 + j, s0 = node * 6 + j1, s1 = node1 * 6 + j1;
				_ringT[q++] = r0; _ringT[q++] = r1; _ringT[q++] = s0;
				_ringT[q++] = r1; _ringT[q++] = s1; _ringT[q++] = s0;
			}

		// Swivel cups
		_cupV = new Vector3[12 * 3 + 1];
		// Each cup has 12 segments: a back rim, a front rim with outward normals, the front rim
		// again with forward-leaning normals, and an apex 4.2 mm forward. Radius 7.2 mm, depth 6
		// mm.
		_cupN = new Vector3[12 * 3 + 1];
		for (int s = 0; s < 12; s++)
		{
			// The divisor is 12, giving 30° per segment.
			float angle = s * Mathf.PI * 2f / FullDistance;
			Vector3 n = new(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
			_cupV[s] = n * 0.0072f + Vector3.back * (SwivelOut * 0.5f); _cupN[s] = n;
			_cupV[12 + s] = n * 0.0072f + Vector3.forward * (SwivelOut * 0.5f); _cupN[12 + s] = n;
			_cupV[24 + s] = n * 0.0072f + Vector3.forward * (SwivelOut * 0.5f);
			_cupN[24 + s] = (n * 0.35f + Vector3.forward).normalized;
		}

		_cupV[36] = Vector3.forward * 0.0042f; _cupN[36] = Vector3.forward;
		// 12 segments × (2 wall + 1 cap) triangles = 108 indices.
		_cupT = new int[12 * 9];
		q = 0;
		for (int s = 0; s < 12; s++)
		{
			int s1 = (s + 1) % 12;
			_cupT[q++] = s; _cupT[q++] = s1; _cupT[q++] = 12 + s;
			_cupT[q++] = s1; _cupT[q++] = 12 + s1; _cupT[q++] = 12 + s;
			_cupT[q++] = 24 + s; _cupT[q++] = 24 + s1; _cupT[q++] = 36;
		}

		// The glide is five boxes: top and bottom 40.5 mm bars, a shorter centre bar set back, and
		// two end posts at ±18.85 mm, 5 × 24 = 120 vertices.
		var vertices = new List<Vector3>();
		var normals = new List<Vector3>();
		var triangles = new List<int>();
		Box(vertices, normals, triangles, new(0f,  0.0106f, 0.0022f), new(0.0405f, 0.0028f, 0.0040f));
		Box(vertices, normals, triangles, new(0f, -0.0106f, 0.0022f), new(0.0405f, 0.0028f, 0.0040f));
		Box(vertices, normals, triangles, new(0f,  0f, -0.0026f), new(0.0349f, 0.0028f, 0.0040f));
		Box(vertices, normals, triangles, new( 0.01885f, 0f, 0f), new(0.0028f, 0.024f, 0.0064f));
		Box(vertices, normals, triangles, new(-0.01885f, 0f, 0f), new(0.0028f, 0.024f, 0.0064f));
		_glideV = vertices.ToArray(); _glideN = normals.ToArray(); _glideT = triangles.ToArray();
	}

	/// <summary>
	/// Each of the six faces gets four corners with a flat outward normal and two triangles. The
	/// swap on negative faces keeps the winding facing out. Each box adds 24 vertices and 36
	/// indices.
	/// </summary>
	static void Box(List<Vector3> v, List<Vector3> n, List<int> t, Vector3 c, Vector3 size)
	{
		Vector3 half = size * 0.5f;
		Vector3[] axis = { Vector3.right, Vector3.up, Vector3.forward };
		for (int a = 0; a < 3; a++)
			for (int sign = -1; sign <= 1; sign += 2)
			{
				Vector3 dir = axis[a] * sign, u = axis[(a + 1) % 3], vv = axis[(a + 2) % 3];
				if (sign < 0) (u, vv) = (vv, u);
				Vector3 o = c + Vector3.Scale(dir, half);
				Vector3 uu = Vector3.Scale(u, half), wv = Vector3.Scale(vv, half);
				int i = v.Count;
				v.Add(o - uu - wv); v.Add(o + uu - wv); v.Add(o + uu + wv); v.Add(o - uu + wv);
				for (int q = 0; q < 4; q++) n.Add(dir);
				t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
			}
	}

	/// <summary>
	/// Offsets a shape's indices by the cursor's vertex base, then advances the base by that
	/// shape's vertex count.
	/// </summary>
	private static void Place(int[] tris, int count, ref TriangleCursor item)
	{
		foreach (int t in tris)
			item.Indices[item.Count++] = item.VertexBase + t;
		item.VertexBase += count;
	}

	/// <summary>
	/// Passed by ref so Count and VertexBase carry over from one Place call to the next.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
	private struct TriangleCursor
	{
		public Il2CppStructArray<int> Indices;
		public int Count;
		public int VertexBase;
	}
}
