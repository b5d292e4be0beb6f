/*
 * Builds two meshes at runtime: a pin and the mount it sits on. The pin has a sphere head in
 * submesh 0 and a shaft that narrows to a point in submesh 1, with normals set by hand. The mount
 * has a bevelled rounded-rectangle base, a revolved clamp band and four rivets in submeshes 0, 1
 * and 2, and lets Unity compute its normals. Neither builder keeps any state, and each call
 * returns a new Mesh owned by the caller.
 */
using System.Collections.Generic;
using UnityEngine;
/// <summary>Alfinete moldado: cabeça redonda, haste cônica fina e ponta metálica.</summary>
public static class StudyArenaPin
{
    /// <summary>
    /// The shaft's last ring collapses onto this point, because at z=2.5 the Lerp reaches this y
    /// and the radius there is 0.
    /// </summary>
    public static readonly Vector3 TipLocal=new Vector3(0,-.04f,2.5f);
    public static Mesh CreateMesh()
    {
        // The head grid has (12+1)×(24+1)=325 vertices, and the extra column repeats the seam so
        // that index s+1 never has to wrap.
        var verts=new List<Vector3>();var normals=new List<Vector3>();var triangles=new List<int>();var metal=new List<int>();int segments=24,rings=12;
        for(int r=0;r<=rings;r++){float v=r*Mathf.PI/rings;for(int s=0;s<=segments;s++){float u=s*2*Mathf.PI/segments;
            var n=new Vector3(Mathf.Sin(v)*Mathf.Cos(u),Mathf.Cos(v),Mathf.Sin(v)*Mathf.Sin(u));verts.Add(new Vector3(0,.28f,0)+n*.32f);normals.Add(n);
            // Each grid cell adds two triangles from its corners i, i+1, i+25 and i+26, while the
            // last row and column only supply corners.
            if(r<rings&&s<segments){int i=r*(segments+1)+s;triangles.AddRange(new[]{i,i+1,i+segments+1,i+1,i+segments+2,i+segments+1});}}
        }
        // Shaft vertices come after the head's 325, so their indices are offset by n2.
        int n2=verts.Count;
        // There are three rings along z: radius .065 at 0 and at 2.18 for the straight shaft, then
        // radius 0 at 2.5 for the point.
        float[]z={0,2.18f,2.5f},w={.065f,.065f,0};
        for(int layer=0;layer<3;layer++)for(int s=0;s<=segments;s++){float u=s*2*Mathf.PI/segments;var h=new Vector3(Mathf.Cos(u),Mathf.Sin(u),0);
            // The ring centre's y slides from the head centre at .28 toward the tip's y, so at
            // z=2.18 it is .28−.32×.872≈.001.
            verts.Add(new Vector3(h.x*w[layer],Mathf.Lerp(.28f,TipLocal.y,z[layer]/TipLocal.z)+h.y*w[layer],z[layer]));
            normals.Add((h+(layer==0?Vector3.zero:Vector3.forward*.203125f)).normalized);
            // Only rings 0–1 and 1–2 are joined, and those quads go to submesh 1.
            if(layer<2&&s<segments){int i=n2+layer*(segments+1)+s;metal.AddRange(new[]{i,i+1,i+segments+1,i+1,i+segments+2,i+segments+1});}
        }
        var mesh=new Mesh{name="Alfinete gigante - cabeca redonda, haste e ponta"};mesh.SetVertices(verts);mesh.SetNormals(normals);mesh.subMeshCount=2;
        mesh.SetTriangles(triangles,0);mesh.SetTriangles(metal,1);mesh.RecalculateBounds();return mesh;
    }
}

/// <summary>Suporte com sulco arredondado, base arredondada, abraçadeira e rebites.</summary>
public static class StudyArenaPinMount
{
    public static Mesh CreateMesh()
    {
        var verts=new List<Vector3>();var tri=new[]{new List<int>(),new List<int>(),new List<int>()};var pts=new List<Vector2>();
        // Four quarter arcs of radius .06, centred at (±.16, ±.11) with six points each, trace one
        // closed rounded rectangle of 24 points.
        for(int side=0;side<4;side++){float ba=side*Mathf.PI*.5f;Vector2 o=new Vector2(side is 0 or 3?.16f:-.16f,side<2?.11f:-.11f);for(int i=0;i<=5;i++){float a=ba+i*Mathf.PI/10;pts.Add(o+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*.06f);}}
        // The outline is stacked at y 0, .015, .065 and .08, and the outer two copies shrink by
        // .018 to bevel the bottom and top edges.
        int per=pts.Count;float[]depth={0,.015f,.065f,.08f},amt={.018f,0,0,.018f};
        for(int d=0;d<4;d++)for(int i=0;i<per;i++)
        {
            // The inset moves each point toward the outline's centre rather than along its edge
            // normal, and the outline is then placed at z=1.02.
            var p=pts[i];p-=p.normalized*amt[d];verts.Add(new Vector3(p.x,depth[d],p.y+1.02f));
            if(d<3){int a=d*per+i,b=d*per+(i+1)%per;tri[0].AddRange(new[]{a,a+per,b,b,a+per,b+per});}
        }
        // A fan from a single centre vertex over the top ring closes the base.
        int center=verts.Count;verts.Add(new Vector3(0,.08f,1.02f));for(int i=0;i<per;i++)tri[0].AddRange(new[]{center,3*per+(i+1)%per,3*per+i});
        Vector3 radial=new Vector3(0,-.128f,1f).normalized,side_=Vector3.Cross(radial,Vector3.right);Vector3 center2=new Vector3(0,.14943999f,1.02f);
        // This is the closed cross-section of the band. Here x is the distance from the tilted
        // axis (.078 to .15) and y is the offset along that axis (±.105), with chamfered corners.
        Vector2[]profile={new Vector2(.09f,-.105f),new Vector2(.13f,-.105f),new Vector2(.15f,-.08f),new Vector2(.15f,.08f),new Vector2(.13f,.105f),new Vector2(.09f,.105f),new Vector2(.078f,.08f),new Vector2(.078f,-.08f)};
        int ring=verts.Count;
        for(int p=0;p<profile.Length;p++)for(int i=0;i<32;i++)
        {
            float a=i*Mathf.PI*2/32;var xy=profile[p];verts.Add(center2+(Vector3.right*Mathf.Cos(a)+side_*Mathf.Sin(a))*xy.x+radial*xy.y);
            // The profile index wraps with %profile.Length, so the last point joins the first.
            int a0=ring+p*32+i,a1=ring+p*32+(i+1)%32,b0=ring+((p+1)%profile.Length)*32+i,b1=ring+((p+1)%profile.Length)*32+(i+1)%32;
            tri[1].AddRange(new[]{a0,a1,b0,a1,b1,b0});
        }
        // Quatro rebites.
        foreach(int side in new[]{-1,1})foreach(int i in new[]{-1,1})
        {
            int q=verts.Count;Vector3 c=new Vector3(side*.15f,.085f,1.02f+i*.105f);
            for(int a=0;a<=8;a++)for(int b=0;b<=12;b++)
            {
                // Each rivet is a 9×13 sphere grid of radius .028, squashed to half its height in
                // y and placed at a base corner.
                float u=b*Mathf.PI*2/12,v=a*Mathf.PI/8;verts.Add(c+new Vector3(Mathf.Cos(u)*Mathf.Sin(v),Mathf.Cos(v)*.5f,Mathf.Sin(u)*Mathf.Sin(v))*.028f);
                if(a<8&&b<12){int s=q+a*13+b;tri[2].AddRange(new[]{s,s+1,s+12+1,s+1,s+12+2,s+12+1});}
            }
        }
        // RecalculateNormals averages face normals at every shared vertex, so the profile corners
        // and bevels shade smoothly.
        var m=new Mesh{name="Suporte do alfinete - base arredondada, abracadeira e rebites"};m.SetVertices(verts);m.subMeshCount=3;for(int i=0;i<3;i++)m.SetTriangles(tri[i],i);m.RecalculateNormals();m.RecalculateBounds();return m;
    }
}
