/*
 * Allows an action at most once per 20 time units by storing the earliest time the next attempt
 * may succeed.
 */
namespace GalriBex.Milsim
{
    internal sealed class VegetationShedCooldown
    {
        const float Cooldown = 20f;
        float _next;

        internal bool TryShed(float now)
        {
            // NaN or infinite times are refused without touching the stored time.
            if (!float.IsFinite(now) || now < _next) return false;
            _next = now + Cooldown;
            return true;
        }

        internal void Reset()
        {
            _next = 0f;
        }
    }
}
