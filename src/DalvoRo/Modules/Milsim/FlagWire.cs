/*
 * Plain container of flag fields with no logic; the strings start empty rather than null, and
 * Scale starts at 1.
 */
using GalriBex.Handheld;

namespace DalvoRo.Modules.Milsim
{
    internal sealed class FlagWire
    {
        public long Epoch, Request;
        public bool Enabled;
        public FlagState State;
        public string Kind = "";
        public string Scene = "";
        public string Asset = "";
        public string Reason = "";
        public string Selection = "";
        public float Scale = 1f;
    }
}
