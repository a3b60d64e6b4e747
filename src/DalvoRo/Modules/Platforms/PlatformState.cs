/*
 * Holds the mutable state of one platform and the flat message shape used to carry it.
 * PlatformState enforces seat ownership and one loaded round at a time, and PlatformMessage
 * mirrors its fields and adds addressing, sequencing and pose data.
 */
using System;
using System.Security.Cryptography;

namespace DalvoRo.Modules.Platforms
{
    internal sealed class PlatformState
    {
        internal readonly ulong[] Seats=new ulong[8];
        internal float Azimuth,Elevation;
        internal int Stock,Charge,Damage;
        internal int Loaded=-1;
        internal bool Jammed;
        internal long Shot;
        /// <summary>
        /// A player holds at most one seat; claiming one's own seat again succeeds, and only the
        /// occupant can release it.
        /// </summary>
        internal bool Seat(ulong player,int role,bool claim,int count)
        {
            if(player==0||role<0||role>=count||count>Seats.Length)return false;
            if(!claim)
                if(Seats[role]==player){Seats[role]=0;return true;}else return false;
            if(Seats[role]==player)return true;
            if(Seats[role]!=0||Array.IndexOf(Seats,player)>=0)return false;
            Seats[role]=player;return true;
        }
        /// <summary>
        /// Loading while a round is already loaded fails and jams the platform when jamOnDouble is
        /// set; a Damage of 3 or more blocks loading.
        /// </summary>
        internal bool Load(int ammo,int charge,bool jamOnDouble)
        {
            if(Jammed||Damage>=3||ammo<0||charge<0)return false;
            if(Loaded>=0){ if(jamOnDouble)Jammed=true; return false;}
            if(Stock<=0)return false;
            Loaded=ammo;Charge=charge;Stock--;return true;
        }
        /// <summary>
        /// Clears every seat and returns a loaded round to stock, capped at capacity.
        /// </summary>
        internal void Transfer(int capacity)
        {
            Array.Clear(Seats);
            if(Loaded>=0)Stock=Math.Min(capacity,Stock+1);
            Loaded=-1;
        }
    }
    internal sealed class PlatformMessage
    {
        internal PlatformOp Op;internal ulong Actor;internal string Epoch="",Nonce="";internal long Sequence;
        internal readonly ulong[] Seats=new ulong[8];internal string Id="",Definition="";internal int Index,Charge,Loaded=-1,Stock,Damage;
        internal bool Jammed;internal float Azimuth,Elevation,X,Y,Z,QX,QY,QZ,QW=1;
        internal long Shot;internal uint Seed;internal ulong Event;internal int Steps;
    }
}
