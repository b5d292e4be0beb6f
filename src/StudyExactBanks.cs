/*
 * Cuts a grid terrain along the exact xz outline of a set of level water triangles and builds
 * shore walls along that outline. Add stores the water triangles and registers each one in every
 * grid bin that its xz bounding box touches. BuildAsync walks the terrain quads, subtracts each
 * nearby water triangle from both halves of a quad by half-plane clipping, and passes the pieces
 * left over to Emit. Emit fans these pieces into triangles and sends their corners through Vertex,
 * which welds them and pulls their heights toward the water level near the outline. The shore
 * builders then read the lists filled on the way, so Add must come before building.
 */
using System;using System.Collections;using System.Collections.Generic;using UnityEngine;using UnityEngine.Rendering;
/// <summary>Recorta o terreno no contorno exato dos triangulos de agua e gera paredes de margem ao longo desse contorno.</summary>
public sealed class StudyExactBanks
{
    struct Tri { public Vector3 a,b,c; }
    public Func<Vector3,bool> OpenBank,OpenShore;
    public Func<Vector3,float> OpenBankHeight;
    /// <summary>
    /// cell is the bin size, and bins maps each cell to indices into water. For example, with cell
    /// 2 a triangle spanning x from 1.5 to 4.1 is listed in columns 0, 1 and 2.
    /// </summary>
    readonly float cell; readonly List<Tri> water=new List<Tri>(); readonly Dictionary<Vector2Int,List<int>> bins=new Dictionary<Vector2Int,List<int>>();
    int rejectedSlivers;
    public bool SnapShore=true;
    readonly List<Vector3> outputVertices=new List<Vector3>();readonly List<Color> colors=new List<Color>();readonly List<int> outputIndices=new List<int>();
    /// <summary>
    /// Keyed by the input point rounded to 1e-4 units, before any height change, so corners shared
    /// by neighbouring pieces become one output vertex.
    /// </summary>
    readonly Dictionary<(int,int,int),int> welded=new Dictionary<(int,int,int),int>();
    public StudyExactBanks(float spacing){cell=spacing;}
    Vector2Int Bin(float x,float z){return new Vector2Int(Mathf.FloorToInt(x/cell),Mathf.FloorToInt(z/cell));}
    public void Add(Vector3[] vertices,int[] indices)
    {
        for(int i=0;i<indices.Length;i+=3)
        {
            Vector3 a=vertices[indices[i]],b=vertices[indices[i+1]],c=vertices[indices[i+2]];
            // Skips surfaces sloped more than about 81 degrees, where the unit normal's y part is
            // under 0.15.
            if(Mathf.Abs(Vector3.Cross(b-a,c-a).normalized.y)<.15f)continue; // agua deve estar nivelada
            // After the swap Side(c,a,b) is never positive, so points inside a stored triangle
            // give Side <= 0 against its edges a-b, b-c and c-a; Half, Subtract and Emit rely on
            // this.
            if(Vector3.Cross(b-a,c-a).y<0)(b,c)=(c,b); // orientacao comum (Y-up)
            int id=water.Count;water.Add(new Tri{a=a,b=b,c=c});
            Vector2Int min=Bin(Mathf.Min(a.x,b.x,c.x),Mathf.Min(a.z,b.z,c.z));
            Vector2Int max=Bin(Mathf.Max(a.x,b.x,c.x),Mathf.Max(a.z,b.z,c.z));
            for(int zz=min.y;zz<=max.y;zz++)for(int xx=min.x;xx<=max.x;xx++)
            {var key=new Vector2Int(xx,zz);if(!bins.TryGetValue(key,out var items)){items=new List<int>();bins.Add(key,items);}items.Add(id);} // divisao espacial
        }
    }
    /// <summary>
    /// Twice the signed xz area of a, b, p, computed in double; a negative value puts p on the
    /// inner side of a stored water edge.
    /// </summary>
    static double Side(Vector3 p,Vector3 a,Vector3 b){return(double)(b.x-a.x)*(double)(p.z-a.z)-(double)(b.z-a.z)*(double)(p.x-a.x);}
    /// <summary>
    /// Clips to one side of the xz line through a and b and adds a crossing point on each edge that
    /// changes side. For example, previousSide 2 and side -1 give t = 2/3, and y is interpolated
    /// too. Points lying on the line are kept by both halves.
    /// </summary>
    static List<Vector3> Half(List<Vector3> polygon,Vector3 a,Vector3 b,bool inside)
    {
        var output=new List<Vector3>();if(polygon.Count==0)return output;Vector3 previous=polygon[polygon.Count-1];double previousSide=Side(previous,a,b);
        bool previousInside=inside?previousSide<=0:previousSide>=0;foreach(Vector3 point in polygon)
        {
            double side=Side(point,a,b);bool currentInside=inside?side<=0:side>=0;
            if(currentInside!=previousInside){double denominator=previousSide-side;if(Math.Abs(denominator)>1e-12)output.Add(Vector3.LerpUnclamped(previous,point,(float)(previousSide/denominator)));}
            if(currentInside)output.Add(point);previous=point;previousSide=side;previousInside=currentInside;
        }
        return output;
    }
    static void Subtract(List<Vector3> polygon,Tri t,List<List<Vector3>> output)
    {
        // If the polygon's overlap with the triangle has less than 1e-6 area, the polygon is kept
        // whole.
        var v=new[]{t.a,t.b,t.c};var inside=polygon;for(int hull=0;hull<3&&inside.Count>=3;hull++)inside=Half(inside,v[hull],v[(hull+1)%3],true);
        if(Area(inside)<1e-6){output.Add(polygon);return;}List<Vector3> remaining=polygon;
        // Peels off the part outside edge 0, then the part inside edge 0 but outside edge 1, and
        // so on. The pieces don't overlap and together cover the polygon minus the triangle.
        for(int hull=0;hull<3&&remaining.Count>=3;hull++)
        {
            var cut=Half(remaining,v[hull],v[(hull+1)%3],false);if(Area(cut)>1e-6)output.Add(cut);
            remaining=Half(remaining,v[hull],v[(hull+1)%3],true);if(Area(remaining)<1e-6)break;
        }
    }
    static double Area(List<Vector3> polygon)
    {
        if(polygon.Count<3)return 0;double a=0;
        // Sums a fan of triangles from the first point, which suits the convex pieces that
        // clipping yields.
        for(int i=1;i<polygon.Count-1;i++)a+=Side(polygon[i+1],polygon[0],polygon[i]);return Math.Abs(a)*.5;
    }
    public int InteriorOverlapCount{get;private set;}
    public Mesh ShoreMesh{get;private set;}
    int Vertex(Vector3 p)
    {
        var key=(Mathf.RoundToInt(p.x*1e4f),Mathf.RoundToInt(p.y*1e4f),Mathf.RoundToInt(p.z*1e4f));
        if(welded.TryGetValue(key,out int id))return id;
        // A costura ganha um perfil: na borda fica no nivel da agua e sobe suavemente para a margem terrestre.
        float best=float.MaxValue;float level=p.y;var c=Bin(p.x,p.z);
        // Finds the nearest water edge in xz within the 5 by 5 bins around the point. If none is
        // found, best stays at float.MaxValue, the profile becomes 1 and the height is kept.
        for(int z=-2;z<=2;z++)for(int x=-2;x<=2;x++)if(bins.TryGetValue(c+new Vector2Int(x,z),out var candidates))foreach(int id2 in candidates)
        {var tri=water[id2];Nearest(p,tri.a,tri.b,ref best,ref level);Nearest(p,tri.b,tri.c,ref best,ref level);Nearest(p,tri.c,tri.a,ref best,ref level);}
        // A distance of 0.25 or less snaps to the water level plus 0.065, and 4 or more keeps the
        // terrain height. For example, best 2.125 gives InverseLerp 0.5 and SmoothStep 0.5, so the
        // height lands halfway.
        float profile=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.25f,4,best));if(SnapShore&&(OpenBank==null||!OpenBank(p)))p.y=Mathf.Lerp(level+.065f,p.y,profile);
        if(OpenBankHeight!=null&&OpenBank!=null&&OpenBank(p))p.y=OpenBankHeight(p);
        // R reaches 1 at a distance of 0.45; BuildShore reads R at or below 0.005 as lying on the
        // outline.
        id=outputVertices.Count;welded.Add(key,id);outputVertices.Add(p);colors.Add(new Color(Mathf.Clamp01(best/.45f),0,0,1)); // R guarda a distancia ate o contorno da agua
        return id;
    }
    static void Nearest(Vector3 p,Vector3 a,Vector3 b,ref float distance,ref float level)
    {
        // Clamps the projection to the segment; a segment with no length uses a.
        Vector2 segment=new Vector2(b.x-a.x,b.z-a.z);float amount=segment.sqrMagnitude<1e-10f?0:Mathf.Clamp01(Vector2.Dot(new Vector2(p.x-a.x,p.z-a.z),segment)/segment.sqrMagnitude);
        float d=Vector2.Distance(new Vector2(p.x,p.z),new Vector2(a.x,a.z)+segment*amount);
        // When two distances are within 0.001, the segment whose height is nearer p.y wins, so a
        // shared corner takes the level that matches it better.
        if(d<distance-.001f||(Mathf.Abs(d-distance)<=.001f&&Mathf.Abs(Mathf.Lerp(a.y,b.y,amount)-p.y)<Mathf.Abs(level-p.y))){distance=d;level=Mathf.Lerp(a.y,b.y,amount);}
    }
    void Emit(List<Vector3> polygon)
    {
        if(polygon.Count<3)return;
        for(int i=1;i<polygon.Count-1;i++)
        {
            Vector3 first=polygon[0],second=polygon[i],third=polygon[i+1];if(Math.Abs(Side(third,first,second))<1e-6)continue;
            Vector3 center=(first+second+third)/3f;bool rejectSliver=false;
            // Tests only the water triangles in the centroid's own bin, and the centroid must be
            // more than 0.0001 inside every edge to be rejected.
            if(bins.TryGetValue(Bin(center.x,center.z),out var items))foreach(int id in items)
            {var tri=water[id];if(Side(center,tri.a,tri.b)<-.0001&&Side(center,tri.b,tri.c)<-.0001&&Side(center,tri.c,tri.a)<-.0001){rejectSliver=true;break;}}
            if(rejectSliver)
            { // sobra numerica cujo centro fica dentro de um triangulo de agua
                rejectedSlivers++;continue;
            }
            // The swap gives land triangles the same winding that Add gives water triangles.
            int a=Vertex(first),b=Vertex(second),c=Vertex(third);if(Side(third,first,second)>0){var swap=b;b=c;c=swap;}
            outputIndices.Add(a);outputIndices.Add(b);outputIndices.Add(c);
        }
    }
    public Mesh Build(Vector3[] ground,bool[] wet,int nx,int nz)
    {
        // Returns null unless the callback has run by the time Complete returns.
        Mesh result=null;StudyLoadBudget.Complete(BuildAsync(ground,wet,nx,nz,value=>result=value));return result;
    }
    public System.Collections.IEnumerator BuildAsync(Vector3[] ground,bool[] wet,int nx,int nz,Action<Mesh> done)
    {
        var budget=new StudyLoadBudget();var ids=new HashSet<int>();
        for(int z=0;z<nz-1;z++)for(int x=0;x<nx-1;x++)
        {
            // Checks the budget once every 16 columns and yields when it has expired.
            if((x&15)==0&&budget.Expired){budget.Pause();yield return null;budget.Reset();}
            // The grid is row-major: b is to the right of a, c is one row on, and d is diagonal.
            // The xz of a and d bound the bin search.
            int a=z*nx+x,b=a+1,c=a+nx,d=c+1;ids.Clear();
            var min=Bin(ground[a].x,ground[a].z);var max=Bin(ground[d].x,ground[d].z);
            for(int yy=min.y;yy<=max.y;yy++)for(int xx=min.x;xx<=max.x;xx++)if(bins.TryGetValue(new Vector2Int(xx,yy),out var items))foreach(int id in items)ids.Add(id);
            // A cell with all four corners wet and no water triangle nearby is dropped entirely.
            if(ids.Count==0&&wet[a]&&wet[b]&&wet[c]&&wet[d])continue;
            foreach(int[] f in new[]{new[]{a,c,b},new[]{b,c,d}})
            {
                var pieces=new List<List<Vector3>>{new List<Vector3>{ground[f[0]],ground[f[1]],ground[f[2]]}};
                foreach(int id in ids){var next=new List<List<Vector3>>();foreach(var p in pieces)Subtract(p,water[id],next);pieces=next;if(pieces.Count==0)break;}
                foreach(var p in pieces)Emit(p);
            }
        }
        // Must run before the mesh is assembled, since BuildShore reads the lists that were just
        // filled.
        ShoreMesh=BuildShore();
        var mesh=new Mesh{name="Terreno recortado no contorno exato da agua",indexFormat=IndexFormat.UInt32};mesh.SetVertices(outputVertices);mesh.SetColors(colors);mesh.subMeshCount=2;mesh.SetTriangles(outputIndices,0);
        mesh.SetTriangles(Array.Empty<int>(),1);mesh.RecalculateNormals();mesh.RecalculateBounds();
        Debug.Log("[StudyExactBanks] water triangles="+water.Count+"; land triangles="+outputIndices.Count/3+"; welded vertices="+outputVertices.Count+"; offset ribbons=0; terrain inside water="+InteriorOverlapCount+"; rejected numerical slivers="+rejectedSlivers);
        budget.Finish();done(mesh);
    }
    Mesh BuildShore()
    { // Sem SnapShore, levanta paredes nas bordas abertas do terreno que ficam junto ao contorno da agua.
        if(SnapShore)return BuildWaterlineShore();
        int[] representative=new int[outputVertices.Count];var welded=new Dictionary<Vector3Int,int>();
        // Only vertices within 0.00225 of the outline (R at or below 0.005) take part; the others
        // get -1. Coinciding vertices map to the lowest index at that rounded position.
        for(int i=0;i<representative.Length;i++)if(colors[i].r>.005f){representative[i]=-1;continue;}else{var p=outputVertices[i];var key=new Vector3Int(Mathf.RoundToInt(p.x*1e4f),Mathf.RoundToInt(p.y*1e4f),Mathf.RoundToInt(p.z*1e4f));if(!welded.TryGetValue(key,out int id)){id=i;welded.Add(key,id);}representative[i]=id;}
        // Counts the land triangles that use each undirected candidate edge; a count of 1 marks an
        // open border.
        var edges=new Dictionary<(int,int),int>();for(int i=0;i<outputIndices.Count;i+=3)for(int edge=0;edge<3;edge++){int a=representative[outputIndices[i+edge]],b=representative[outputIndices[i+(edge+1)%3]];if(a<0||b<0)continue;var key=a<b?(a,b):(b,a);edges.TryGetValue(key,out int count);edges[key]=count+1;}
        var vertices=new List<Vector3>();var faces=new List<int>();
        foreach(var edge in edges)if(edge.Value==1)
        { // borda aberta: saia descendo abaixo da agua para esconder o corte do terreno
            // Each end's skirt drops to its own water level minus 0.35.
            int a=edge.Key.Item1,b=edge.Key.Item2;if(!NearWaterEdge(a,out float lower)||!NearWaterEdge(b,out float lower2))continue;
            var A=outputVertices[a];var B=outputVertices[b];
            if(OpenShore!=null&&OpenShore((A+B)*.5f))continue;
            int i=vertices.Count;vertices.Add(A);vertices.Add(B);vertices.Add(new Vector3(A.x,lower-.35f,A.z));vertices.Add(new Vector3(B.x,lower2-.35f,B.z));
            faces.AddRange(new[]{i,i+2,i+1,i+1,i+2,i+3});
        }
        if(vertices.Count==0)return null;
        var mesh=new Mesh{name="Margens fechadas ate abaixo da agua",indexFormat=IndexFormat.UInt32};mesh.SetVertices(vertices);mesh.SetTriangles(faces,0);mesh.RecalculateBounds();return mesh;
    }
    Mesh BuildWaterlineShore()
    {
        var points=new Dictionary<Vector3Int,int>();var vertices=new List<Vector3>();
        int Point(Vector3 p){var key=new Vector3Int(Mathf.RoundToInt(p.x*1e4f),Mathf.RoundToInt(p.y*1e4f),Mathf.RoundToInt(p.z*1e4f));if(points.TryGetValue(key,out int id))return id;id=vertices.Count;vertices.Add(p);points.Add(key,id);return id;}
        var edges=new Dictionary<(int,int),int>();
        foreach(var tri in water)
        {
            int[] face={Point(tri.a),Point(tri.b),Point(tri.c)};
            // Edges used by exactly one water triangle form the water outline.
            for(int i=0;i<3;i++){int a=face[i],b=face[(i+1)%3];var key=a<b?(a,b):(b,a);edges.TryGetValue(key,out int count);edges[key]=count+1;}
        }
        var outVertices=new List<Vector3>();var faces=new List<int>();
        foreach(var edge in edges)if(edge.Value==1)
        { // Contorno da agua: parede que vai de pouco acima do nivel da agua ate abaixo dela.
            Vector3 a=vertices[edge.Key.Item1],b=vertices[edge.Key.Item2];
            if(OpenShore!=null&&OpenShore((a+b)*.5f))continue;
            // The top sits 0.065 above the water, matching the lift Vertex gives snapped land, and
            // the bottom sits 0.5 below it.
            int i=outVertices.Count;outVertices.Add(a+Vector3.up*.065f);outVertices.Add(b+Vector3.up*.065f);outVertices.Add(a-Vector3.up*.5f);outVertices.Add(b-Vector3.up*.5f);
            faces.AddRange(new[]{i,i+2,i+1,i+1,i+2,i+3});
        }
        if(outVertices.Count==0)return null;
        var mesh=new Mesh{name="Margens fechadas ate abaixo da agua",indexFormat=IndexFormat.UInt32};mesh.SetVertices(outVertices);mesh.SetTriangles(faces,0);mesh.RecalculateBounds();return mesh;
    }
    bool NearWaterEdge(int id,out float level)
    {
        // Searches only the point's own bin; level returns the height of the nearest edge point.
        var p=outputVertices[id];float best=float.PositiveInfinity;level=p.y;var c=Bin(p.x,p.z);
        if(bins.TryGetValue(c,out var items))foreach(int t in items){var tri=water[t];Nearest(p,tri.a,tri.b,ref best,ref level);Nearest(p,tri.b,tri.c,ref best,ref level);Nearest(p,tri.c,tri.a,ref best,ref level);}
        // So o terreno muito proximo do contorno da agua, perto do mesmo nivel, pode virar borda. O topo continua no terreno original; a parede so desce.
        return best<.002f&&p.y>=level-.02f&&p.y<level+.8f;
    }
}
