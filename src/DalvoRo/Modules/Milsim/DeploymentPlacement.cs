/*
 * Picks a standing spot near a team waypoint for one squad member. TryResolve first tries twelve
 * spread-out ring positions. It then tries thirteen close fallback bays, ending at the waypoint
 * itself, and returns the first candidate that has ground under it and room for a standing body.
 * Each rejected candidate adds to one shared Failure tally that reports why no spot was found.
 */
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

internal static class DeploymentPlacement
{
    // Adult crew-space model.  Radius is the capsule tested against buildings and
    // equipment.
    internal const float StandingHeight = 1.8f;
    internal const float BodyRadius = 0.28f;

    internal static Vector3 Direction(int slot)
    {
        // Steps by the golden angle so successive values fan out without lining up; adding 1 keeps
        // slot 0 off the +X axis.
        float angle=(slot+1)*137.508f*Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));
    }

    internal static bool TryResolve(Vector3 origin,int slot,int memberCount,out Vector3 destination)
    {
        Failure discard;
        return TryResolve(origin,slot,memberCount,out destination,out discard);
    }

    internal static bool TryResolve(Vector3 origin,int slot,int memberCount,out Vector3 destination,out Failure failure)
    {
        failure=default;
        for(int ring=0;ring<12;ring++)
        {
            // Stepping by the member count keeps members on distinct values when slots are below
            // memberCount, so slot 2 of 4 tries 2, 6, 10 and so on. Integer division puts values
            // 0–7 at 3.6 m, values 8–15 at 6.4 m, and so on.
            int value=slot+ring*Math.Max(1,memberCount);
            float distance=3.6f+value/8*2.8f;
            if(TryCandidate(origin+Direction(value)*distance,out destination,ref failure))return true;
        }
        // Bays 0–3 sit 0.65 m out, bays 4–7 sit 1.2 m out and bays 8–11 sit 1.75 m out.
        for(int bay=0;bay<13;bay++)
        {
            // The final bay is the team waypoint itself.
            float distance=bay==12?0:0.65f+bay/4*0.55f;
            if(TryCandidate(origin+Direction(slot+bay)*distance,out destination,ref failure))return true;
        }
        destination=default;
        return false;
    }

    private static bool TryCandidate(Vector3 reference,out Vector3 destination,ref Failure failure)
    {
        destination=reference;
        // A point where the ground probe fails is rejected and counted as a floor miss.
        if(!SpawnGroundProbe.TryGround(reference,out Vector3 ground,false,0.55f)){failure.MissingFloor++;return false;}
        // Rise by only a small margin above the probed floor.
        destination=ground+Vector3.up*0.12f;
        // The capsule spans from the lifted point up to StandingHeight and ignores triggers, and
        // any collider other than the local player's own rig rejects the spot.
        foreach(Collider hit in Physics.OverlapCapsule(destination+Vector3.up*BodyRadius,destination+Vector3.up*(StandingHeight-BodyRadius),BodyRadius,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore))
        {
            // Skips entries whose Unity object has already been destroyed.
            if(!(bool)hit)continue;
            var owner=hit.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>();
            if(owner&&owner==BoneLib.Player.RigManager)continue;
            failure.Obstructed++;
            // Only the first blocker's name is kept across all candidates.
            failure.FirstBlocker??=hit.name;
            return false;
        }
        return true;
    }

    internal struct Failure
    {
        internal int MissingFloor,Obstructed;
        internal string FirstBlocker;
        /// <summary>
        /// Includes the body dimensions so a logged failure shows which size was tested.
        /// </summary>
        public override string ToString()=>$"floorMisses={MissingFloor} obstructed={Obstructed} firstBlocker={FirstBlocker??"none"} height={StandingHeight:0.00} radius={BodyRadius:0.00}";
    }
}
