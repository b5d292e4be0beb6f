/*
 * Draws catalog models as GPU-instanced batches instead of one GameObject per prop. Put finds a
 * model by its source key, scales it per axis so its mesh bounds match a requested size, appends a
 * transform matrix to that key's batch and grows the batch bounds. LateUpdate culls each batch as
 * a whole against the main camera frustum and draws every submesh with DrawMeshInstanced. Shore,
 * Arena and Mountain each create a dressing object and fill it with procedural placements.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class StudyCartoonMapDressing:MonoBehaviour
{
/// <summary>
/// items gathers placements; matrices is copied from items once, on the batch's first visible
/// frame, and reused afterwards.
/// </summary>
sealed class Batch{public StudyOriginalForest.Model model;public Bounds bounds;public readonly List<Matrix4x4> items=new List<Matrix4x4>();public Matrix4x4[] matrices;}
StudyOriginalForestCatalog catalog;
readonly Dictionary<string,Batch> batches=new Dictionary<string,Batch>();
readonly Plane[] planes=new Plane[6];
public int Instances{get;private set;}
public static StudyCartoonMapDressing Create(Transform parent)
{GameObject root=new GameObject("Cenario cartoon - modelos Kenney CC0");root.transform.SetParent(parent,false);StudyCartoonMapDressing d=root.AddComponent<StudyCartoonMapDressing>();d.catalog=Resources.Load<StudyOriginalForestCatalog>("CartoonMapModels");return d;}
/// <summary>
/// A missing catalog or an unknown key is ignored and counts no instance.
/// </summary>
public void Put(string key,Vector3 bottom,Vector3 size,float angle=0)
{
    if(!catalog)return;var model=System.Array.Find(catalog.models,m=>m.source==key);if(model==null)return;
    // Example: mesh bounds size (2,1,2) and size (1.1,0.65,1) give scale (0.55,0.65,0.5); the
    // 0.001 floor avoids dividing by zero on a flat axis.
    Bounds b=model.mesh.bounds;Vector3 scale=new Vector3(size.x/Mathf.Max(.001f,b.size.x),size.y/Mathf.Max(.001f,b.size.y),size.z/Mathf.Max(.001f,b.size.z));
    if(!batches.TryGetValue(key,out Batch batch)){batch=new Batch{model=model,bounds=new Bounds(bottom,Vector3.one)};batches.Add(key,batch);}
    batch.items.Add(Matrix4x4.TRS(bottom,Quaternion.Euler(0,angle,0),scale));
    // Each instance adds a box centred at half its height and twice its largest dimension wide, so
    // rotated props stay inside the culling bounds.
    batch.bounds.Encapsulate(new Bounds(bottom+Vector3.up*size.y*.5f,Vector3.one*Mathf.Max(size.x,size.y,size.z)*2));
    Instances++;
}
/// <summary>
/// Nothing draws without instancing support or a main camera; submeshes beyond the material count
/// reuse the last material, and shadows and light probes are off.
/// </summary>
void LateUpdate(){if(!SystemInfo.supportsInstancing)return;Camera camera=Camera.main;if(!camera)return;GeometryUtility.CalculateFrustumPlanes(camera,planes);foreach(Batch batch in batches.Values)if(GeometryUtility.TestPlanesAABB(planes,batch.bounds)){if(batch.matrices==null)batch.matrices=batch.items.ToArray();for(int s=0;s<batch.model.mesh.subMeshCount;s++)Graphics.DrawMeshInstanced(batch.model.mesh,s,batch.model.materials[Mathf.Min(s,batch.model.materials.Length-1)],batch.matrices,batch.matrices.Length,null,UnityEngine.Rendering.ShadowCastingMode.Off,false,gameObject.layer,null,UnityEngine.Rendering.LightProbeUsage.Off);}}
public static void Shore(GameObject root,MeshCollider support,Vector3[] grid,int[] distance,int nx,float step)
{
    StudyCartoonMapDressing d=Create(root.transform);int count=0;
    // Visits every seventh grid cell and stops after 180 placements.
    for(int index=0;index<grid.Length&&count<180;index+=7)
    {
        // Keeps cells whose distance times step lies between 3.7 and 13, and the index*73%17 test
        // thins them further.
        float radius=distance[index]*step;if(radius<3.7f||radius>13f||index*73%17!=0)continue;Vector3 p=grid[index];
        // Casts from 30 units above down 60 onto the support collider and skips slopes whose
        // normal has y below 0.86.
        if(!support.Raycast(new Ray(p+Vector3.up*30,Vector3.down),out RaycastHit hit,60)||hit.normal.y<.86f)continue;
        // f runs from 0 to 10/11 to vary size; indices divisible by 5 get mushrooms, otherwise by
        // 3 tall flowers, else flowers, e.g. index 21 gives tall flowers; the prop sinks 0.03
        // below the hit.
        float f=index%11/11f;string tall=index%5==0?"Platformer/mushrooms":index%3==0?"Platformer/flowers-tall":"Platformer/flowers";
        d.Put(tall,hit.point-Vector3.up*.03f,new Vector3(1.1f+f,.65f+f*.5f,1+f),index*137.5f);
        if(index%4==0)d.Put("Survival/patch-grass",hit.point,new Vector3(2.8f,.35f,2.4f),index*41);
        count++;
    }
}
public static void Arena(StudyArenaScenery scenery)
{
    StudyCartoonMapDressing d=Create(scenery.transform);
    // Each matching water rock has its renderer hidden and is replaced by an instance at its base
    // centre with the same size; even instance IDs use variant a, others b.
    foreach(MeshRenderer original in scenery.GetComponentsInChildren<MeshRenderer>())
    if(original.name.StartsWith("Rocha na agua CC0")){Bounds b=original.bounds;original.enabled=false;d.Put("Survival/rock-sand-"+(original.GetInstanceID()%2==0?"a":"b"),new Vector3(b.center.x,b.min.y,b.center.z),b.size);}
    foreach(Transform child in scenery.transform) if(child.name.StartsWith("Tronco parcialmente"))
    {
        // Children without a CapsuleCollider keep their renderers; for the rest the collider stays
        // and only the visuals are swapped for a log sized from the capsule height.
        CapsuleCollider col=child.GetComponent<CapsuleCollider>();if(!col)continue;
        foreach(MeshRenderer r in child.GetComponentsInChildren<MeshRenderer>())r.enabled=false;
        d.Put("Survival/tree-log",child.position-Vector3.up*.62f,new Vector3(1.3f,1.3f,col.height-.8f),child.eulerAngles.y);
    }
}
public static void Mountain(Transform root,List<Vector3> left,List<Vector3> right)
{
    StudyCartoonMapDressing d=Create(root);
    for(int i=0;i<left.Count-1;i+=8)
    {
        // Samples every eighth path point, centres between the left and right edges and faces the
        // next midpoint.
        Vector3 mid=(left[i]+right[i])*.5f;float yaw=Quaternion.LookRotation((left[Mathf.Min(i+1,left.Count-1)]+right[Mathf.Min(i+1,right.Count-1)])*.5f-mid).eulerAngles.y;
        // The block's base sits at y -7, so its top lands 1.7 below the path midpoint unless the
        // 2-unit minimum height applies.
        float height=Mathf.Max(2,mid.y+7-1.7f);d.Put("Platformer/block-grass-overhang-large",new Vector3(mid.x,-7,mid.z),new Vector3(11.7f,height,8),yaw);
        // Every sixteenth sample puts two spike traps on each side, 3.2 and 7.2 units out from the
        // edge.
        if(i%16==0)foreach(int side in new[]{-1,1})
        {Vector3 e=side<0?left[i]:right[i],outward=(e-mid).normalized;for(int s=0;s<2;s++)d.Put("Platformer/trap-spikes-large",new Vector3(e.x+outward.x*(3.2f+s*4),-7,e.z+outward.z*(3.2f+s*4)),new Vector3(3.3f,2.6f,3.4f),yaw);}
    }
    d.Put("Platformer/block-grass-hexagon",new Vector3(0,-7,0),new Vector3(30,11,29),10);
    d.Put("Survival/rock-sand-a",new Vector3(-2,2+1.2f,1),new Vector3(21,17,21),20);d.Put("Survival/rock-sand-b",new Vector3(5,1+1.5f,-5),new Vector3(16,13,18),110);
    // Fourteen trees on a radius-10 ring, alternating models, each with flowers 2 units along +z.
    for(int i=0;i<14;i++){float a=i*Mathf.PI*2/14;Vector3 p=new Vector3(Mathf.Cos(a)*10,3.8f,Mathf.Sin(a)*10);d.Put(i%2==0?"Survival/tree":"Platformer/tree",p,new Vector3(3.6f,5+i%3,3.6f),i*71);d.Put("Platformer/flowers",p+Vector3.forward*2,new Vector3(2,.9f,2),i*37);}
    // Fifty trees on rings of radius 63, 67 or 71; every seventh is autumn and every fifth gets a
    // rock.
    for(int i=0;i<50;i++){float a=i*Mathf.PI*2/50,r=63+i%3*4;Vector3 p=new Vector3(Mathf.Cos(a)*r,-7,Mathf.Sin(a)*r);d.Put(i%7==0?"Survival/tree-autumn":"Survival/tree-tall",p,new Vector3(5,8+i%4*1.2f,5),i*137.5f);if(i%5==0)d.Put("Survival/rock-sand-c",p+Vector3.right*3,new Vector3(9,7,8),i*51);}
    // Reads samples 0, 64, 128 and 192, so both lists need at least 193 points; each flag sits 5.5
    // units toward the left edge.
    for(int i=0;i<4;i++){Vector3 c=(left[i*64]+right[i*64])*.5f,side=(left[i*64]-right[i*64]).normalized;d.Put("Platformer/flag",c+side*5.5f,new Vector3(1.2f,3.5f,.35f),i*90);}
}
}
