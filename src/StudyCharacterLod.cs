/*
 * Swaps a capybara pirate's body mesh between three detail levels by camera distance.
 * StudyCharacterGeometry is an asset holding three body meshes, three head meshes, an outline mesh
 * and a head bone index. StudyCharacterLod finds the skinned body whose mesh name starts with
 * CapivaraFusao, adds a StudyRigidHead for the head when the asset is valid, and in LateUpdate,
 * throttled to every 0.12 seconds, picks a level with hysteresis. Static counters track how many
 * characters use each level, and disabling restores the full mesh.
 */
using FishNet.Object;
using ObveRa;
using TalbeRen.Players;
using TalbeRen.Systems;
using UnityEngine;

public sealed class StudyCharacterGeometry:ScriptableObject
{
public Mesh[] bodies,heads;
public Mesh outline;
public int headBone;
}

public sealed class StudyCharacterLod:MonoBehaviour
{
static Mesh near,medium,far;
static StudyCharacterGeometry geometry;
static Camera view;
internal static bool ReviewFullDetail;
PiratePlayer player;
SkinnedMeshRenderer body;
StudyRigidHead rigidHead;
Mesh original;
Vector3 center;
int level=-1;
float nextCheck;
bool reviewed,visualDirty;
public static int NearCount{get;private set;}
public static int MediumCount{get;private set;}
public static int FarCount{get;private set;}
public Mesh FullMesh=>original;
public Mesh OutlineMesh=>geometry?geometry.outline:null;
[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
static void Reset(){far=medium=near=null;geometry=null;view=null;ReviewFullDetail=false;NearCount=MediumCount=FarCount=0;}
void Awake()
{
    player=GetComponent<PiratePlayer>();
    foreach(SkinnedMeshRenderer candidate in GetComponentsInChildren<SkinnedMeshRenderer>(true))
    if(candidate.sharedMesh&&candidate.sharedMesh.name.StartsWith("CapivaraFusao")){body=candidate;original=body.sharedMesh;center=original.bounds.center;break;}
    if(!geometry)geometry=Resources.Load<StudyCharacterGeometry>("CharacterLods/Geometry");
    // Needs exactly three bodies and heads and a head bone inside the body's bone array; otherwise
    // no head is added and level stays -1.
    if(geometry&&body&&geometry.bodies!=null&&geometry.bodies.Length==3&&geometry.heads!=null&&geometry.heads.Length==3&&geometry.headBone<body.bones.Length)
    {
        near=geometry.bodies[0];medium=geometry.bodies[1];far=geometry.bodies[2];
        rigidHead=body.gameObject.AddComponent<StudyRigidHead>();rigidHead.Initialize(body,geometry.headBone,geometry.heads[0]);
        body.sharedMesh=near;level=0;Count(0,1);
    }
    // Staggers the first check by up to 15 times 0.008 = 0.12 seconds from the instance ID so
    // characters do not all check on one frame.
    nextCheck=Time.unscaledTime+(GetInstanceID()&15)*.008f;
}
public static int SelectLevel(float distance,bool ownCrew,int previous,float detail=1)
{
    if(ownCrew)return 0;
    // Hysteresis: near is kept up to 20 but re-entered only below 18, far is left only at 43 or
    // less but entered only beyond 47; e.g. distance 19 stays near from level 0 and stays medium
    // from level 1.
    float nearLimit=(previous==0?20:18)*detail,farLimit=(previous==2?43:47)*detail;
    return distance<nearLimit?0:distance<=farLimit?1:2;
}
void LateUpdate()
{
    if(Time.unscaledTime<nextCheck)return;nextCheck=Time.unscaledTime+.12f;
    if(!body||!medium||!far)return;
    if(!view)view=Camera.main;if(!view)return;
    PiratePlayer me=PiratePlayer.Local;bool ownCrew=me&&player&&me.TeamId==player.TeamId;
    int desired=ReviewFullDetail?0:SelectLevel(Vector3.Distance(view.transform.position,body.transform.TransformPoint(center)),ownCrew,level,StudyGameOptions.DetailScale);
    // A missing near mesh falls back to the full mesh.
    Mesh desiredMesh=ReviewFullDetail?original:desired==0?near?near:original:desired==1?medium:far;
    // Skips work when level, full-detail mode and visual state are unchanged.
    if(desired==level&&reviewed==ReviewFullDetail&&!visualDirty)return;
    // Count ignores level -1, so the first switch only adds.
    reviewed=ReviewFullDetail;visualDirty=false;Count(level,-1);level=desired;Count(level,1);body.sharedMesh=desiredMesh;
    if(rigidHead){rigidHead.OriginalGeometry=ReviewFullDetail;rigidHead.SetMesh(geometry.heads[level]);}
}
internal void ApplyNow(){nextCheck=0;LateUpdate();}
public void InvalidateVisual(){visualDirty=true;nextCheck=0;}
static void Count(int value,int amount){if(value==0)NearCount+=amount;else if(value==1)MediumCount+=amount;else if(value==2)FarCount+=amount;}
/// <summary>
/// Resetting level to -1 makes the next LateUpdate count this character again.
/// </summary>
void OnDisable(){Count(level,-1);level=-1;if(body&&original)body.sharedMesh=original;if(rigidHead)rigidHead.OriginalGeometry=true;}
}
