/*
 * Places rocks and logs at seeded random spots and records each one as a flat obstacle that
 * Blocked can test points against. Build draws candidate points until it finds one with water all
 * around that keeps its distance from earlier obstacles and from every team spawn. At that point
 * it creates either a catalog rock or a log built from cylinder primitives. Materials made here
 * are listed and destroyed together with the component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
/// <summary>Somente obstáculos inteiramente interiores e todos compartilhados com a navegação.</summary>
public sealed class StudyArenaScenery:MonoBehaviour
{
    readonly List<Material> owned=new List<Material>();public readonly List<Obstacle>Obstacles=new List<Obstacle>();
    public int Rocks{get;private set;}public int Logs{get;private set;}
    public bool Blocked(Vector3 p,float clearance)
    {
        p.y=0;
        // Each obstacle is a capsule on the ground plane: p is projected onto segment a–b and
        // clamped to its ends, so a rock, where a==b, reduces to a circle.
        foreach(var o in Obstacles){var seg=o.b-o.a;float u=seg.sqrMagnitude>.001f?Mathf.Clamp01(Vector3.Dot(p-o.a,seg)/seg.sqrMagnitude):0;
            if((p-o.a-seg*u).sqrMagnitude<(o.radius+clearance)*(o.radius+clearance))return true;}
        return false;
    }
    Material ColorMaterial(string name,Color color){var m=new Material(Shader.Find("Study/RecoveredSurface")){name=name,color=color};owned.Add(m);return m;}
    public void Build(int variant)
    {
        // The seed depends only on the variant, so with the same catalog a variant always gets the
        // same layout.
        var loops=StudyArenaLayout.Outlines(variant);var rng=new System.Random(6197+variant*421);
        var catalog=Resources.Load<StudyOriginalForestCatalog>("OriginalForest");
        var pieces=catalog?Array.FindAll(catalog.models,m=>m.category==1):new StudyOriginalForest.Model[0];
        var wood=ColorMaterial("Troncos - casca cartoon",new Color(.3f,.17f,.085f));var cut=ColorMaterial("Troncos - madeira clara",new Color(.67f,.42f,.21f));
        var spawns=new Vector3[StudyGameModes.ArenaTeams];
        for(int i=0;i<spawns.Length;i++){spawns[i]=StudyArenaLayout.Spawn(i,variant);spawns[i].y=0;}
        // Places up to 38 pieces within 1000 tries; the first 24 placements are rocks and the rest
        // are logs.
        for(int placed=0,attempt=0;placed<38&&attempt<1000;attempt++)
        {
            bool log=placed>=24;
            // Candidates fall in x [−105, 105) and z [−80, 80); logs get a size of 3–5 and rocks
            // 2.5–6.
            Vector3 p=new Vector3((float)(rng.NextDouble()*210-105),0,(float)(rng.NextDouble()*160-80));
            float s=log?3+(float)rng.NextDouble()*2:2.5f+(float)rng.NextDouble()*3.5f;
            bool clear=true;
            // All twelve points on a circle of radius s+3 must be water.
            for(int i=0;i<12;i++){float a=i*Mathf.PI/6;clear&=StudyArenaLayout.Water(loops,p+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*(s+3));}
            // Candidates must stay s+5 away from earlier obstacles and, in the check below, s+8
            // away from every spawn.
            if(!clear||Blocked(p,s+5))continue;
            for(int i=0;i<spawns.Length;i++)if((spawns[i]-p).magnitude<s+8)clear=false;
            if(!clear)continue;
            float yaw=(float)rng.NextDouble()*360;
            if(log)
            {
                float length=s*2;var root=new GameObject("Tronco parcialmente submerso "+Logs);root.transform.SetParent(transform,false);root.transform.SetPositionAndRotation(p+Vector3.up*.22f,Quaternion.Euler(0,yaw,0));
                // Unity's cylinder primitive is 2 units tall with radius .5, so turning it 90°
                // about x and scaling y by length×.5 lays it along z at full length with radius
                // .625.
                Cylinder(root.transform,"Casca",Vector3.zero,Quaternion.Euler(90,0,0),new Vector3(1.25f,length*.5f,1.25f),wood);
                // The capsule runs along z (direction 2), and the obstacle is the log's axis
                // flattened to y=0 with radius .75.
                for(int end=-1;end<=1;end+=2){Cylinder(root.transform,"Corte da madeira",Vector3.forward*(length*.5f+.012f)*end,Quaternion.Euler(90,0,0),new Vector3(1.12f,.025f,1.12f),cut);Cylinder(root.transform,"Galho quebrado",new Vector3(.12f,.45f,length*.22f*end),Quaternion.Euler(0,0,end*35),new Vector3(.3f,.65f,.3f),wood);}                var c=root.AddComponent<CapsuleCollider>();c.direction=2;c.radius=.65f;c.height=length+1.1f;var axis=root.transform.forward*(length*.5f);var a=p-axis;var b=p+axis;a.y=b.y=0;
                Obstacles.Add(new Obstacle{a=a,b=b,radius=.75f});Logs++;
            }
            else if(pieces.Length>0)
            {
                var rock=pieces[placed%pieces.Length];
                // Sinks the rock so that its scaled lowest point sits at y=−.75, because
                // −(.75+min.y×s)+min.y×s=−.75.
                var root=new GameObject("Rocha na agua CC0 "+Rocks);root.transform.SetParent(transform,false);root.transform.SetPositionAndRotation(p-Vector3.up*(.75f+rock.mesh.bounds.min.y*s),Quaternion.Euler(0,yaw,0));
                root.transform.localScale=Vector3.one*s;root.AddComponent<MeshFilter>().sharedMesh=rock.mesh;root.AddComponent<MeshRenderer>().sharedMaterials=rock.materials;
                var c=root.AddComponent<BoxCollider>();c.center=rock.mesh.bounds.center;c.size=rock.mesh.bounds.size*.88f;
                // The obstacle radius is the larger horizontal extent, scaled by s and padded by
                // 15%.
                float radius=Mathf.Max(rock.mesh.bounds.extents.x,rock.mesh.bounds.extents.z)*s*1.15f;Obstacles.Add(new Obstacle{a=p,b=p,radius=radius});Rocks++;
            }
            // The counter rises even when no rock model exists, so without the catalog the first
            // 24 slots stay empty and only logs appear.
            placed++;
        }
    }
    public struct Obstacle{public Vector3 a,b;public float radius;}
    static void Cylinder(Transform parent,string name,Vector3 position,Quaternion rotation,Vector3 scale,Material material)
    {
        var g=GameObject.CreatePrimitive(PrimitiveType.Cylinder);g.name=name;g.transform.SetParent(parent,false);g.transform.localPosition=position;g.transform.localRotation=rotation;g.transform.localScale=scale;
        // The primitive's collider is disabled at once and then destroyed, which leaves the log's
        // capsule as its only collider.
        var c=g.GetComponent<Collider>();c.enabled=false;Destroy(c);g.GetComponent<Renderer>().sharedMaterial=material;
    }
    void OnDestroy(){foreach(var m in owned)if(m)Destroy(m);}
}
