/*
 * Checks a delimited snapshot payload and, only when every check passes, wraps its parts in a
 * SnapshotWire. The payload splits on the group separator into 19 sections. The header and some
 * sections split on the unit separator, and row lists on the record separator; some fields hold
 * JSON, either raw or Base64. TryParse runs the checks in a fixed order, each throwing
 * FormatException with a short code, so the first failure ends parsing and becomes the rejection
 * text. Only the raw sections, the header and the faction and initial-vehicle JSON are kept.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
namespace DalvoRo.Modules.Milsim;
/// <summary>
/// The three separator characters are the ASCII group, record and unit separators;
/// MaxV40HeaderFields caps a version 40 header, which may carry up to three optional trailing
/// fields.
/// </summary>
internal sealed class SnapshotWire { internal string[] Sections,Header; internal JsonElement Factions,Vehicles; const char S='\u001d',R='\u001e',F='\u001f'; internal const int MaxV40HeaderFields = 54;
 static void Require(bool condition,string reason){if(!condition)throw new FormatException(reason);}
 /// <summary>
 /// Returns the parsed value so callers can use it, as the initial-vehicle Count sum does; the
 /// default range is 0 to int.MaxValue.
 /// </summary>
 static long Integer(string value,long min=0,long max=int.MaxValue){Require(long.TryParse(value,NumberStyles.Integer,CultureInfo.InvariantCulture,out var parsed)&&parsed>=min&&parsed<=max,"INTEGER_RANGE");return parsed;}
 /// <summary>
 /// NumberStyles.None rejects signs, spaces and decimals, and zero is refused, so "0" and "-1" both
 /// fail.
 /// </summary>
 static void Identity(string value){Require(ulong.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out var parsed)&&parsed!=0,"IDENTITY");}
 static void Boolean(string value){Require(value=="0"||value=="1","BOOLEAN");}
 /// <summary>
 /// Parsed as float, so NaN and infinities fail the finite test before the range comparison.
 /// </summary>
 static void Number(string value,double min=0,double max=1000000){Require(float.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out var parsed)&&float.IsFinite(parsed)&&parsed>=min&&parsed<=max,"NUMBER_RANGE");}
 static string[][] Records(string value,int fields,int max=256){if(value.Length==0)return Array.Empty<string[]>();var records=value.Split(R).Select(x=>x.Split(F)).ToArray();Require(records.Length<=max&&records.All(x=>x.Length==fields&&x.All(y=>y.Length<=2048)),"RECORD_SHAPE");return records;}
 /// <summary>
 /// Comparison ignores case, so "Ab" and "ab" count as a duplicate.
 /// </summary>
 static void Unique(IEnumerable<string> values){Require(values.Distinct(StringComparer.OrdinalIgnoreCase).Count()==values.Count(),"DUPLICATE_ID");}
 /// <summary>
 /// Clone detaches the element from the document that the using statement disposes, so the returned
 /// value stays readable.
 /// </summary>
 static JsonElement Json(string value){Require(value.Length<=196608,"JSON_SIZE");using var document=JsonDocument.Parse(value,new JsonDocumentOptions{MaxDepth=20});ValidateJson(document.RootElement);return document.RootElement.Clone();}
 /// <summary>
 /// Recurses through every nested value; parse MaxDepth 20 bounds the recursion, while each level
 /// limits counts, key and string lengths, and numbers to ±1e9.
 /// </summary>
 static void ValidateJson(JsonElement value){if(value.ValueKind==JsonValueKind.Object){var properties=value.EnumerateObject().ToArray();Require(properties.Length<=256,"JSON_OBJECT_SIZE");Unique(properties.Select(p=>p.Name));foreach(var property in properties){Require(property.Name.Length<=256,"JSON_KEY_SIZE");ValidateJson(property.Value);}return;}if(value.ValueKind==JsonValueKind.Array){Require(value.GetArrayLength()<=256,"JSON_ARRAY_SIZE");foreach(var child in value.EnumerateArray())ValidateJson(child);return;}if(value.ValueKind==JsonValueKind.String){Require(value.GetString().Length<=2048,"JSON_STRING_SIZE");return;}if(value.ValueKind==JsonValueKind.Number){Require(value.TryGetDouble(out var number)&&double.IsFinite(number)&&Math.Abs(number)<=1e9,"JSON_NUMBER_RANGE");return;}Require(value.ValueKind==JsonValueKind.True||value.ValueKind==JsonValueKind.False||value.ValueKind==JsonValueKind.Null,"JSON_VALUE_KIND");}
 /// <summary>
 /// Accepted headers are "40" with 51 to 54 fields, "39" with exactly 50, or "38" with exactly 49;
 /// v39 is also true for version 40.
 /// </summary>
 internal static bool TryParse(string payload,out SnapshotWire snapshot,out string rejection){snapshot=null;rejection="";try{Require(!string.IsNullOrEmpty(payload)&&Encoding.UTF8.GetByteCount(payload)<=2097152,"PAYLOAD_SIZE");var sections=payload.Split(S);Require(sections.Length==19,"SECTION_COUNT");var header=sections[0].Split(F);bool v40=header[0]=="40";bool v39=v40||header[0]=="39";Require(v40&&header.Length>=51&&header.Length<=MaxV40HeaderFields||header[0]=="39"&&header.Length==50||header[0]=="38"&&header.Length==49,"HEADER_VERSION");if(v39)Integer(header[49],0,10000);if(header.Length>51)Integer(header[51],0,100);if(header.Length>52)Integer(header[52],-1,1000);if(header.Length>53)Integer(header[53],0,10000);
 // A missing Version throws KeyNotFoundException, reported as NESTED_RECORD_INVALID; Version is
 // also checked by the loop, so "3" must pass both 1 to 5 and 0 to 1000000.
 if(v40){Require(header[50].Length<=8192,"LOCOMOTION_SIZE");var locomotion=Json(Encoding.UTF8.GetString(Convert.FromBase64String(header[50])));Require(locomotion.ValueKind==JsonValueKind.Object,"LOCOMOTION_SHAPE");Integer(locomotion.GetProperty("Version").GetRawText(),1,5);foreach(var property in locomotion.EnumerateObject()){if(property.Name=="Enabled"||property.Name=="EmergencySprint")Require(property.Value.ValueKind==JsonValueKind.True||property.Value.ValueKind==JsonValueKind.False,"LOCOMOTION_BOOLEAN");else Number(property.Value.GetRawText(),0,1000000);}}
 // Each listed header field must be exactly "0" or "1".
 foreach(int index in new[]{1,5,6,10,11,12,15,21,24,29,33,34,35,36,37,38,41,43,44,46,47,48})Boolean(header[index]);
 // Numbers use the default 0 to 1000000 range; the integer fields also accept -1.
 foreach(int index in new[]{2,3,4,7,8,9,13,14,25,27,28,30,31,32,39,42})Number(header[index]);foreach(int index in new[]{16,17,18,19,20,26,40})Integer(header[index],-1,int.MaxValue);Integer(header[22],0,4);Integer(header[23],0,4);Require(header[45].Length<=128,"MATCH_ID_SIZE");
 // Versions 39 and 40 add two columns per participant; the first column is a unique non-zero
 // identity.
 var participants=Records(sections[1],v39?8:6);Unique(participants.Select(x=>x[0]));foreach(var record in participants){Identity(record[0]);Integer(record[2],0,4);Boolean(record[3]);Boolean(record[5]);if(v39){Integer(record[6],-2147483647,2147483647);Integer(record[7]);}}
 // Sides and squads share checks on columns 0 and 2 to 5, but uniqueness is tested within each
 // list, so a side and a squad may share an id.
 var sides=Records(sections[2],8);Unique(sides.Select(x=>x[0]));var squads=Records(sections[3],v39?13:11);Unique(squads.Select(x=>x[0]));foreach(var record in sides.Concat(squads)){Integer(record[0],1,int.MaxValue);Integer(record[2],0,4);for(int column=3;column<=5;column++)Number(record[column],-1000000,1000000);}
 // A reservation list is up to ten comma-separated "identity:count" pairs; duplicates are checked
 // on the part before the colon before each pair's shape, so "5" alone fails only at
 // RESERVATION_SHAPE.
 foreach(var squad in squads){Number(squad[7],-360000,360000);Boolean(squad[8]);Integer(squad[9],0,10);if(v39){Integer(squad[11],0,2);Boolean(squad[12]);}if(squad[10]!=""){var seats=squad[10].Split(',');Require(seats.Length<=10,"RESERVATION_COUNT");Unique(seats.Select(x=>x.Split(':')[0]));foreach(var seat in seats){var parts=seat.Split(':');Require(parts.Length==2,"RESERVATION_SHAPE");Identity(parts[0]);Integer(parts[1],1,int.MaxValue);}}}
 // A preset is keyed by its first two fields joined with "/", so the same second field under
 // different first fields is allowed.
 if(sections[4]!=""){var presets=sections[4].Split(R).Select(x=>x.Split(F)).ToArray();Require(presets.Length<=512,"PRESET_COUNT");Unique(presets.Select(x=>string.Join("/",x.Take(2))));foreach(var preset in presets){Require(preset.Length>=12&&preset.Length<=76&&preset.All(x=>x.Length<=2048)&&preset[0].Length>0&&preset[1]!="","PRESET_SHAPE");Integer(preset[2],0,64);for(int row=3;row<=10;row++)Integer(preset[row],-1,100000);} }
 // Section 5 holds unit-separated admin subjects checked by IsWireAdmin; sections 11 and 16 hold
 // record-separated identities; each list is capped at 256 and must be unique.
 foreach(int index in new[]{5,11,16}){if(sections[index]=="")continue;var values=sections[index].Split(index==5?F:R);Require(values.Length<=256,"ID_COUNT");Unique(values);foreach(var value in values)if(index==5)Require(DalvoRo.Modules.Admin.AccountPermissionSubjects.IsWireAdmin(value),"ADMIN_SUBJECT");else Identity(value);}
 // The strict decoder throws on invalid UTF-8, unlike the locomotion decode; a malformed Base64
 // string throws FormatException, whose library message becomes the rejection.
 Require(sections[6].Length<=262144,"FACTION_SIZE");var factions=Json(new UTF8Encoding(false,true).GetString(Convert.FromBase64String(sections[6])));
 // Two to four unique active faction ids must each be a pool key; a non-string entry throws
 // InvalidOperationException; with three active, sideOneCount may be 1 or 2.
 Require(factions.ValueKind==JsonValueKind.Object&&factions.TryGetProperty("pool",out _)&&factions.TryGetProperty("active",out _),"FACTION_SHAPE");var pool=factions.GetProperty("pool");var active=factions.GetProperty("active");Require(pool.ValueKind==JsonValueKind.Object&&active.ValueKind==JsonValueKind.Array&&active.GetArrayLength()>=2&&active.GetArrayLength()<=4,"FACTION_ACTIVE");Unique(active.EnumerateArray().Select(x=>x.GetString()));foreach(var value in active.EnumerateArray())Require(pool.TryGetProperty(value.GetString(),out _),"FACTION_REFERENCE");if(factions.TryGetProperty("sideOneCount",out var sideOneCount))Integer(sideOneCount.GetRawText(),1,active.GetArrayLength()-1);
 // Each pool entry must be an object; id, teamLimit, vehicles and avatars are checked only when
 // present.
 foreach(var property in pool.EnumerateObject()){Require(property.Value.ValueKind==JsonValueKind.Object,"FACTION_RECORD");if(property.Value.TryGetProperty("id",out var id))Require(id.GetString()==property.Name,"FACTION_ID");if(property.Value.TryGetProperty("teamLimit",out var teamLimit))Integer(teamLimit.GetRawText(),0,64);if(property.Value.TryGetProperty("vehicles",out var vehicles))Require(vehicles.ValueKind==JsonValueKind.Array,"VEHICLE_LIST");if(property.Value.TryGetProperty("avatars",out var avatars))Require(avatars.ValueKind==JsonValueKind.Array&&avatars.EnumerateArray().All(x=>x.ValueKind==JsonValueKind.String),"AVATAR_LIST");}
 // Field counts per section: 8 has 6, 10 has 4, 13 has 4, 14 has 9. Column 3 of section 13 is the
 // notice kind, not a team, so it is not checked.
 var roster=sections[7].Split(F);Require(roster.Length<=129&&roster.All(x=>x.Length<=256),"POLICY_SHAPE");Boolean(roster[0]);foreach(int index in new[]{8,10,13,14}){var rows=Records(sections[index],index==13?4:index==10?4:index==8?6:9);Unique(rows.Select(x=>x[0]));foreach(var row in rows){Integer(row[0],1,int.MaxValue);Identity(row[1]);if(index!=13)Integer(row[3],0,4);if(index==14){Integer(row[4],0,32);for(int col=5;col<=7;col++)Number(row[col],-1000000,1000000);}}} if(sections[9]!=""){var values=sections[9].Split(R);Unique(values);foreach(var value in values)Integer(value,1,4);}var prices=Records(sections[12],2);Unique(prices.Select(x=>x[0]));foreach(var price in prices)Integer(price[1],1,10000);
 // Counts sum across entries, so five entries of Count 16 give 80 and fail the limit of 64;
 // section 18 is only length-checked.
 var packField=sections[15].Split(F);Require(packField.Length==10&&packField.All(x=>x.Length<=512),"PACK_SHAPE");foreach(int column in new[]{4,6,7,8})Integer(packField[column],0,long.MaxValue);Boolean(packField[9]);var initialVehicles=Json(sections[17]);Require(initialVehicles.ValueKind==JsonValueKind.Array&&initialVehicles.GetArrayLength()<=64,"INITIAL_VEHICLES");int slotCount=0;foreach(var record in initialVehicles.EnumerateArray()){Require(record.ValueKind==JsonValueKind.Object,"INITIAL_VEHICLE_SHAPE");Integer(record.GetProperty("Team").GetRawText(),1,4);slotCount+=(int)Integer(record.GetProperty("Count").GetRawText(),1,16);Integer(record.GetProperty("SpawnId").GetRawText());Require(record.GetProperty("Barcode").ValueKind==JsonValueKind.String&&!string.IsNullOrWhiteSpace(record.GetProperty("Barcode").GetString()),"INITIAL_VEHICLE_BARCODE");}Require(slotCount<=64&&sections[18].Length<=512,"INITIAL_VEHICLE_LIMIT");
 // Only the listed exception kinds become a rejection, with non-format ones collapsed to
 // NESTED_RECORD_INVALID; snapshot stays null on failure.
 snapshot=new SnapshotWire{Sections=sections,Header=header,Factions=factions,Vehicles=initialVehicles};return true;}catch(Exception exception)when(exception is FormatException||exception is JsonException||exception is InvalidOperationException||exception is KeyNotFoundException||exception is DecoderFallbackException||exception is ArgumentException){rejection=exception is FormatException?exception.Message:"NESTED_RECORD_INVALID";return false;}} }
