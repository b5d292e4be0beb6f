/*
 * Lays out a repeatable forest on a height grid. The constructor picks spaced elliptical ponds,
 * with none on map 1. CarvePonds sinks the ground vertices under those ponds and flags wet cells.
 * PopulateAsync then places trees, rocks and shrubs and builds the pond water meshes. All
 * randomness comes from one fixed-seed generator, so adding or reordering a draw moves everything
 * placed after it. Populate reads heights from the ground array, so objects follow the carved
 * banks only if CarvePonds ran first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TalbeRen.Networking;

public sealed class StudyForest
{
    /// <summary>
    /// distance is counted in cells and is multiplied by step wherever it is compared with world
    /// units.
    /// </summary>
    readonly int nx,nz;readonly float x0,z0,step;readonly int[] distance;readonly bool river;readonly System.Random random=new(41873);
    float R(float a,float b)=>a+(float)random.NextDouble()*(b-a);
    /// <summary>
    /// Returns the nearest cell, clamped to the grid border. Example: x0=0, step=2 and x=5.2 give
    /// 2.6, which rounds to column 3.
    /// </summary>
    int Index(float x,float z)=>Mathf.Clamp(Mathf.RoundToInt((z-z0)/step),0,nz-1)*nx+Mathf.Clamp(Mathf.RoundToInt((x-x0)/step),0,nx-1);
    /// <summary>
    /// Radius makes the shoreline wobble between about 0.875 and 1.125 of the ellipse, depending on
    /// angle. Q divides the elliptical distance by that wobble, so below 1 is water and 1 is the
    /// shoreline. y is the water surface.
    /// </summary>
    struct Pond{public float x,z,rx,rz,y;public float Radius(float angle)=>1+.08f*Mathf.Sin(angle*3)+.045f*Mathf.Cos(angle*5);public float Q(float px,float pz){float dx=(px-x)/rx,dz=(pz-z)/rz;return Mathf.Sqrt(dx*dx+dz*dz)/Radius(Mathf.Atan2(dz,dx));}}
    readonly List<Pond> ponds=new();
    public StudyForest(int nx,int nz,float x0,float z0,float step,float[] heights,int[] distance){this.nx=nx;this.nz=nz;this.x0=x0;this.z0=z0;this.step=step;this.distance=distance;river=RaceState.Instance&&RaceState.Instance.MapId==1;if(river)return;
        // Makes up to 1500 tries for at most 14 ponds, with centres kept 55 units inside the grid.
        // A site needs a distance of at least its larger radius plus 18. It also needs clearance
        // from every kept pond of both larger radii plus 17.
        for(int tries=0;tries<1500&&ponds.Count<14;tries++){float x=R(x0+55,x0+(nx-1)*step-55),z=R(z0+55,z0+(nz-1)*step-55),rx=R(10,21),rz=R(8,17);int i=Index(x,z);if(distance[i]*step<Mathf.Max(rx,rz)+18)continue;bool ok=true;foreach(Pond p in ponds){Vector2 d=new(x-p.x,z-p.z);if(d.magnitude<Mathf.Max(rx,rz)+Mathf.Max(p.rx,p.rz)+17){ok=false;break;}}if(ok)ponds.Add(new Pond{x=x,z=z,rx=rx,rz=rz,y=heights[i]+.35f});}}
    public void CarvePonds(Vector3[] ground,bool[] wet)
    {
        // Radius never exceeds 1.125, so every cell with Q up to 1.4 lies within 1.4×1.125=1.575
        // radii, and this 1.6-radius box covers it.
        foreach(Pond p in ponds){int minx=Mathf.Clamp(Mathf.FloorToInt((p.x-p.rx*1.6f-x0)/step),0,nx-1),maxx=Mathf.Clamp(Mathf.CeilToInt((p.x+p.rx*1.6f-x0)/step),0,nx-1),minz=Mathf.Clamp(Mathf.FloorToInt((p.z-p.rz*1.6f-z0)/step),0,nz-1),maxz=Mathf.Clamp(Mathf.CeilToInt((p.z+p.rz*1.6f-z0)/step),0,nz-1);
            // Inside the shore, the bed falls from 0.4 below the surface at the edge to 1.8 below
            // at the centre, squared so the middle stays flat. From Q 1 to 1.4, the bank eases
            // from 0.35 above the surface back to the original height.
            for(int z=minz;z<=maxz;z++)for(int x=minx;x<=maxx;x++){int i=z*nx+x;float q=p.Q(ground[i].x,ground[i].z);if(q>1.4f)continue;float level=p.y+.35f;float y=q<1?Mathf.Lerp(p.y-1.8f,p.y-.4f,q*q):Mathf.Lerp(level,ground[i].y,Mathf.SmoothStep(0,1,(q-1)/.4f));ground[i].y=y;if(q<1)wet[i]=true;}}
    }
    private bool InPond(float x, float z, float margin = 1.18f)
    {
        // A margin above 1 widens each pond past its shoreline. The tree pass uses 1.18; the rock
        // and shrub pass uses 1.06.
        foreach(Pond p in ponds)
            if(p.Q(x,z)<margin)
                return true;
        return false;
    }

    private float Ground(Vector3[] ground,float x,float z)
    {
        // Computes bilinear height. Clamping to nx-1.001 keeps ix at most nx-2, so i+1 and i+nx+1
        // stay in range. For example, fx=3.25 weighs columns 3 and 4 by 0.75 and 0.25.
        float fx=Mathf.Clamp((x-x0)/step,0,nx-1.001f),fz=Mathf.Clamp((z-z0)/step,0,nz-1.001f);int ix=(int)fx,iz=(int)fz,i=iz*nx+ix;
        return Mathf.Lerp(Mathf.Lerp(ground[i].y,ground[i+1].y,fx-ix),Mathf.Lerp(ground[i+nx].y,ground[i+nx+1].y,fx-ix),fz-iz);
    }

    public string Populate(GameObject root,Vector3[] ground,List<Mesh> owned,List<Material> materials,Func<Vector3,bool> excluded=null)
    {
        // result stays empty unless the enumerator reaches its done call while Complete runs it.
        string result="";StudyLoadBudget.Complete(PopulateAsync(root,ground,owned,materials,value=>result=value,excluded));return result;
    }
    /// <summary>
    /// Trees walk a jittered grid, denser on map 7, and yield a frame whenever the budget expires.
    /// A surviving point is kept with chance 0.96 when its distance is under 24 units. Otherwise
    /// the chance is 0.86 where moisture exceeds 0.39, and 0.2 elsewhere. Kept trees sit 0.12 below
    /// the ground.
    /// </summary>
    public IEnumerator PopulateAsync(GameObject root,Vector3[] ground,List<Mesh> owned,List<Material> materials,Action<string> done,Func<Vector3,bool> excluded=null){var guardian=new StudyLoadBudget();StudyOriginalForest originals=root.AddComponent<StudyOriginalForest>();originals.Initialize();int trees=0,rocks=0,bushes=0;float spacing=RaceState.Instance&&RaceState.Instance.MapId==7?5.8f:7.2f;for(float z=z0+12;z<z0+(nz-1)*step-12;z+=spacing)for(float x=x0+12;x<x0+(nx-1)*step-12;x+=spacing){if(guardian.Expired){guardian.Pause();yield return null;guardian.Reset();}float wx=x+R(-2.6f,2.6f),wz=z+R(-2.6f,2.6f);int i=Index(wx,wz);float d=distance[i]*step;if(d<6||InPond(wx,wz)||(excluded!=null&&excluded(new Vector3(wx,0,wz))))continue;if(river&&StudyRiverValley.Reserved(wx,wz,2))continue;float moisture=Mathf.PerlinNoise(wx*.028f+80,wz*.028f+80);if(river&&moisture<.46f)continue;if(R(0,1)>(d<24?.96f:moisture>.39f?.86f:.2f))continue;Vector3 at=new(wx,Ground(ground,wx,wz)-.12f,wz);originals.Add(0,random.Next(10000),at,R(5.8f,10.2f),R(0,360),0);trees++;}
            // Rock or shrub is chosen by the attempt index, not by a draw. Surviving attempts
            // divisible by 3 become rocks (type 1), and the rest become shrubs (type 2).
            for(int attempt=0;attempt<2600;attempt++){if((attempt&15)==0&&guardian.Expired){guardian.Pause();yield return null;guardian.Reset();}float x=R(x0+10,x0+(nx-1)*step-10),z=R(z0+10,z0+(nz-1)*step-10);int i=Index(x,z);if(distance[i]*step<3.5f||InPond(x,z,1.06f)||(excluded!=null&&excluded(new Vector3(x,0,z))))continue;if(river&&(StudyRiverValley.Reserved(x,z,1)||Mathf.PerlinNoise(x*.08f+40,z*.08f+40)<.51f))continue;Vector3 at=new(x,Ground(ground,x,z)-.12f,z);if(attempt%3==0){originals.Add(1,random.Next(10000),at,R(.65f,2.4f),R(0,360),0);rocks++;}else{originals.Add(2,random.Next(10000),at,R(.35f,.85f),R(0,360),0);bushes++;}}
            // Each pond's mesh and material are appended to the caller's lists. The 26 shrubs
            // ringed at 1.06 to 1.12 of the shoreline are not counted in the summary.
            foreach(Pond p in ponds){if(guardian.Expired){guardian.Pause();yield return null;guardian.Reset();}var water=new Geometry(1);water.Fan(new Vector3(p.x,p.y,p.z),p.rx,p.rz,p.Radius);var mesh=water.Mesh("Lagoa secundaria");owned.Add(mesh);var material=new Material(Shader.Find("Study/RecoveredWater"));StudyWaterAppearance.Apply(material);materials.Add(material);Make(root,"Lagoa secundaria",mesh,new Material[]{material});for(int attempt=0;attempt<26;attempt++){float angle=R(0,Mathf.PI*2),edge=p.Radius(angle)*R(1.06f,1.12f);float x=p.x+Mathf.Cos(angle)*p.rx*edge,z=p.z+Mathf.Sin(angle)*p.rz*edge;originals.Add(2,random.Next(10000),new Vector3(x,Ground(ground,x,z),z),R(.4f,.9f),R(0,360),0);}}
            guardian.Finish();done($"Original forest trees={trees}; rocks={rocks}; shrubs={bushes}; secondary ponds={ponds.Count}");}
    static void Make(GameObject root,string name,Mesh mesh,Material[] mats){GameObject g=new(name);g.transform.SetParent(root.transform,false);g.AddComponent<MeshFilter>().sharedMesh=mesh;g.AddComponent<MeshRenderer>().sharedMaterials=mats;}

    /// <summary>
    /// Every Tri appends three fresh vertices, so no vertex is shared and recalculated normals come
    /// out flat per face.
    /// </summary>
    public sealed class Geometry
    {
        readonly List<int>[] tris; readonly List<Vector3> vertices=new();
        public Geometry(int count){tris=new List<int>[count];for(int i=0;i<count;i++)tris[i]=new List<int>();}
        public void Tri(Vector3 a,Vector3 b,Vector3 c,int material=0){int i=vertices.Count;vertices.Add(a);vertices.Add(b);vertices.Add(c);tris[material].Add(i);tris[material].Add(i+1);tris[material].Add(i+2);}
        public void Cone(Vector3 p,float radius,float height,float top,int mat,int segments){for(int a=0;a<segments;a++){float a1=a*Mathf.PI*2/segments,a2=(a+1)*Mathf.PI*2/segments;Vector3 d1=new(Mathf.Cos(a1),0,Mathf.Sin(a1)),d2=new(Mathf.Cos(a2),0,Mathf.Sin(a2));Vector3 up=Vector3.up*height;Tri(p+d1*radius,p+up+d1*top,p+d2*radius,mat);Tri(p+d2*radius,p+up+d1*top,p+up+d2*top,mat);}}
        public void Blob(Vector3 p,Vector3 radius,int mat){for(int j=0;j<5;j++)for(int i=0;i<9;i++){Vector3 a=Point(j,i,9,5),b=Point(j,i+1,9,5),c=Point(j+1,i,9,5),d=Point(j+1,i+1,9,5);Tri(p+Vector3.Scale(a,radius),p+Vector3.Scale(b,radius),p+Vector3.Scale(c,radius),mat);Tri(p+Vector3.Scale(b,radius),p+Vector3.Scale(d,radius),p+Vector3.Scale(c,radius),mat);}}
        /// <summary>
        /// Returns a unit-sphere point whose horizontal part ripples by up to 6.5%. Blob samples 5
        /// rings by 9 segments.
        /// </summary>
        static Vector3 Point(int j,int i,int seg,int rings){float v=j*Mathf.PI/rings,u=i*Mathf.PI*2/seg,wave=1+.065f*Mathf.Sin(u*3+v*4);return new Vector3(Mathf.Sin(v)*Mathf.Cos(u)*wave,Mathf.Cos(v),Mathf.Sin(v)*Mathf.Sin(u)*wave);}
        public void Fan(Vector3 center,float rx,float rz,Func<float,float> radius)
        {
            int segments=64;for(int i=0;i<segments;i++){float a0=i*Mathf.PI*2/segments,a1=(i+1)*Mathf.PI*2/segments;Tri(center,center+new Vector3(Mathf.Cos(a1)*rx*radius(a1),0,Mathf.Sin(a1)*rz*radius(a1)),center+new Vector3(Mathf.Cos(a0)*rx*radius(a0),0,Mathf.Sin(a0)*rz*radius(a0)),0);}
        }
        public Mesh Mesh(string name)
        {
            var mesh=new Mesh{name=name,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};mesh.SetVertices(vertices);mesh.subMeshCount=tris.Length;for(int i=0;i<tris.Length;i++)mesh.SetTriangles(tris[i],i);mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
        }
    }
}
