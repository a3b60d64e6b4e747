/*
 * Finds the highest gently sloped static surface under a point by casting one ray down and
 * skipping unsuitable hits.
 */
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
namespace DalvoRo.Modules.Milsim;
internal static class SpawnGroundProbe {
 internal const float Lift = 0.35f, Drop = 3.2f;
 /// <summary>
 /// For y 10 the ray starts at 10.35, or 9.65 with headReference, and reaches 6.8; hits on
 /// rigidbodies, rigs, crate markers or steep slopes are skipped, and a miss returns false with
 /// ground left at reference.
 /// </summary>
 internal static bool TryGround(Vector3 reference,out Vector3 ground,bool headReference=false,float minimumNormal=0.65f){ground=reference;if(!Finite(reference))return false;float start=reference.y+(headReference?-0.35f:Lift);var hits=Physics.RaycastAll(new Vector3(reference.x,start,reference.z),Vector3.down,start-reference.y+Drop,-5,QueryTriggerInteraction.Ignore);float bestY=float.NegativeInfinity;foreach(var hit in hits){var collider=hit.collider;if(!collider||collider.attachedRigidbody||collider.GetComponentInParent<RigManager>()||MilsimSpawnCrates.IsMarkerCollider(collider)||!Finite(hit.point)||!float.IsFinite(hit.normal.y)||hit.normal.y<minimumNormal||hit.point.y>start||hit.point.y<reference.y-Drop||hit.point.y<=bestY)continue;bestY=hit.point.y;ground=hit.point;}return float.IsFinite(bestY);} static bool Finite(Vector3 point)=>float.IsFinite(point.x)&&float.IsFinite(point.y)&&float.IsFinite(point.z); }
