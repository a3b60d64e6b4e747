/*
 * Serializes platform messages into a compact Base64 binary form and parses them back with strict
 * validation. Encode writes a version byte, an op byte and then every field in one fixed order.
 * TryDecode reads the same order with fixed-width types and rejects anything that fails a range or
 * shape check. Any field change must be made in both methods in the same order, and payloads whose
 * first byte differs from Version are refused.
 */
using System.Text;
using UnityEngine;

namespace DalvoRo.Modules.Platforms;
internal static class PlatformWire
{
    internal const int Version=1;
    /// <summary>
    /// BinaryWriter writes strings with a length prefix. Every Seats entry is written while the
    /// decoder reads exactly eight, so a message with any other seat count fails the whole-payload
    /// check on decode.
    /// </summary>
    internal static string Encode(PlatformMessage m){using var ms=new MemoryStream(512);using var w=new BinaryWriter(ms,Encoding.UTF8,true);w.Write((byte)Version);w.Write((byte)m.Op);w.Write(m.Epoch);w.Write(m.Nonce);w.Write(m.Id);w.Write(m.Definition);w.Write(m.Actor);w.Write(m.Sequence);w.Write(m.Shot);w.Write(m.Index);w.Write(m.Charge);w.Write(m.Stock);w.Write(m.Damage);w.Write(m.Loaded);w.Write(m.Jammed);w.Write(m.Azimuth);w.Write(m.Elevation);w.Write(m.X);w.Write(m.Y);w.Write(m.Z);w.Write(m.QX);w.Write(m.QY);w.Write(m.QZ);w.Write(m.QW);w.Write(m.Seed);w.Write(m.Event);w.Write(m.Steps);foreach(var s in m.Seats)w.Write(s);return Convert.ToBase64String(ms.ToArray());}
    /// <summary>
    /// The 2048-character limit is checked before Base64 decoding, which caps the byte buffer at
    /// 1536 bytes. Truncated data throws EndOfStreamException, which is an IOException, and bad
    /// Base64 throws FormatException; the catch below handles both.
    /// </summary>
    internal static bool TryDecode(string payload,out PlatformMessage m){m=null;if(payload==null||payload.Length>2048)return false;try{using var ms=new MemoryStream(Convert.FromBase64String(payload),false);using var r=new BinaryReader(ms,Encoding.UTF8);if(r.ReadByte()!=Version)return false;m=new PlatformMessage{Op=(PlatformOp)r.ReadByte(),Epoch=r.ReadString(),Nonce=r.ReadString(),Id=r.ReadString(),Definition=r.ReadString(),Actor=r.ReadUInt64(),Sequence=r.ReadInt64(),Shot=r.ReadInt64(),Index=r.ReadInt32(),Charge=r.ReadInt32(),Stock=r.ReadInt32(),Damage=r.ReadInt32(),Loaded=r.ReadInt32(),Jammed=r.ReadBoolean(),Azimuth=r.ReadSingle(),Elevation=r.ReadSingle(),X=r.ReadSingle(),Y=r.ReadSingle(),Z=r.ReadSingle(),QX=r.ReadSingle(),QY=r.ReadSingle(),QZ=r.ReadSingle(),QW=r.ReadSingle(),Seed=r.ReadUInt32(),Event=r.ReadUInt64(),Steps=r.ReadInt32()};
        // A false result from the checks below leaves the parsed message in m, so callers should
        // read m only when true is returned. The quaternion must be within 0.02 of unit length:
        // (0,0,0,0.98) gives 0.9604 and is refused.
        for(int i=0;i<8;i++)m.Seats[i]=r.ReadUInt64();
        // Accept only finite, canonical wire data that consumes the whole payload.
        return ms.Position==ms.Length&&Enum.IsDefined(typeof(PlatformOp),m.Op)&&m.Epoch.Length<=32&&m.Nonce.Length<=32&&m.Id.Length<=160&&m.Definition.Length<=64&&m.Sequence>=0&&m.Shot>=0&&m.Steps>=0&&m.Steps<=7200&&m.Index>=0&&m.Index<16&&m.Charge>=0&&m.Charge<8&&m.Stock>=0&&m.Stock<=1000&&m.Damage>=0&&m.Damage<=3&&m.Loaded>=-1&&m.Loaded<8&&PlatformDefinitions.Number(m.Azimuth,-180,180)&&PlatformDefinitions.Number(m.Elevation,-180,180)&&PlatformDefinitions.Number(m.X,-100000,100000)&&PlatformDefinitions.Number(m.Y,-100000,100000)&&PlatformDefinitions.Number(m.Z,-100000,100000)&&PlatformDefinitions.Number(m.QX,-1,1)&&PlatformDefinitions.Number(m.QY,-1,1)&&PlatformDefinitions.Number(m.QZ,-1,1)&&PlatformDefinitions.Number(m.QW,-1,1)&&Mathf.Abs(m.QX*m.QX+m.QY*m.QY+m.QZ*m.QZ+m.QW*m.QW-1)<0.02f;
    }catch(Exception e) when(e is IOException or FormatException or ArgumentException){m=null;return false;}
}
}
