/*
 * Pairs two SlingHandle objects on one strap and coordinates them. Update polls both against the
 * strap points, each excluding the node the other holds, uses SlingGripPolicy to choose which free
 * hand each unheld handle should follow, then has each support the other. FixedStep, Disarm and
 * Destroy forward to both handles, and Disarm also resets the remembered hand targets.
 */
using UnityEngine;

namespace DalvoRo.Modules.Slings
{
    internal sealed class SlingGrips
    {
        private readonly SlingHandle _a;
        private readonly SlingHandle _b;
        private int _targetA;
        private int _targetB;

        internal bool Held => _a.Held || _b.Held;

        internal bool NativeHeld => _a.NativeHeld || _b.NativeHeld;

        internal int NodeA => _a.Held ? _a.Node : -1;

        internal int NodeB => _b.Held ? _b.Node : -1;

        internal Vector3 PositionA => _a.Position;

        internal Vector3 PositionB => _b.Position;

        internal SlingGrips(Il2CppSLZ.Marrow.Gun gun, Rigidbody body, Vector3 rear, Vector3 front)
        {
            _a = new SlingHandle(gun, body, rear, front);
            // If building the second handle throws, the first is destroyed before rethrowing, so
            // no half-built pair is left behind.
            try
            {
                _b = new SlingHandle(gun, body, rear, front);
            }
            catch
            {
                _a.Destroy();
                throw;
            }
        }

        internal void Update(
            Vector3[] p,
            int count,
            float rest,
            Transform left,
            Transform right)
        {
            _a.Poll(p, count, NodeB);
            // _b polls after _a, so it sees the node _a took this frame; NodeA is -1 when _a is
            // not held.
            _b.Poll(p, count, NodeA);
            var rig = BoneLib.Player.PhysicsRig;
            // A hand counts as free only when its transform and rig hand exist and nothing is
            // attached to it.
            bool leftFree = left && rig && rig.leftHand && !rig.leftHand.HasAttachedObject();
            bool rightFree = right && rig && rig.rightHand && !rig.rightHand.HasAttachedObject();
            SlingGripPolicy.Targets(
                _a.Held,
                _b.Held,
                leftFree,
                rightFree,
                _targetA,
                _targetB,
                out _targetA,
                out _targetB);
            _a.Target(
                p,
                count,
                _targetA == 1 ? left :
                    _targetA == 2 ? right : null);
            _b.Target(
                p,
                count,
                _targetB == 1 ? left :
                    _targetB == 2 ? right : null);
            // Support runs after both handles have been targeted, so each sees the other's state
            // from this frame.
            _a.Support(_b, count, rest);
            _b.Support(_a, count, rest);
        }

        internal void FixedStep(float dt)
        {
            _a.FixedStep(dt);
            _b.FixedStep(dt);
        }

        internal void Disarm()
        {
            // Clearing the targets makes the next Update choose hands from scratch. The finally
            // block disarms _b even if _a throws.
            _targetA = _targetB = 0;
            try
            {
                _a.Disarm();
            }
            finally
            {
                _b.Disarm();
            }
        }

        internal void Destroy()
        {
            // The finally block destroys _b even when destroying _a throws.
            try
            {
                _a.Destroy();
            }
            finally
            {
                _b.Destroy();
            }
        }
    }
}
