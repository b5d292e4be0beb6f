/*
 * Collects a buried stone skirt under the edges of rock shapes and bakes it into one mesh object.
 * Each Add turns an edge into an outward-facing quad that reaches below both the terrain minimum
 * and the edge. Build assigns planar UVs and creates the renderer, or returns null if nothing was
 * added.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class StudyCliffFooting
{
    private readonly float floor;
    private int segments;
    private readonly StudyForest.Geometry geometry=new StudyForest.Geometry(1);

    public StudyCliffFooting(float terrainMinimum)
    {
        floor=terrainMinimum-.6f;
    }

    public void Add(Vector3 a,Vector3 b,Vector3 outward)
    {
        a+=Vector3.up*.08f+outward*.015f;b+=Vector3.up*.08f+outward*.015f;
        float bottom=Mathf.Min(floor,Mathf.Min(a.y,b.y)-.6f);
        Vector3 da=new Vector3(a.x,bottom,a.z),db=new Vector3(b.x,bottom,b.z);
        // Winding is chosen so the triangle normal points along outward.
        if(Vector3.Dot(Vector3.Cross(da-a,b-a),outward)>0f){geometry.Tri(a,da,b,0);geometry.Tri(b,da,db,0);}
        else{geometry.Tri(a,b,da,0);geometry.Tri(b,db,da,0);}
        segments++;
    }

    public GameObject Build(Transform parent,Material stone,List<Mesh> owned,bool diagonalUv=false)
    {
        if(segments==0)return null;
        Mesh mesh=geometry.Mesh("Base das rochas enterrada no terreno");owned.Add(mesh);
        Vector3[] vertices=mesh.vertices,normals=mesh.normals;
        Vector2[] uvs=new Vector2[vertices.Length];
        for(int index=0;index<vertices.Length;index++)
        {
            Vector3 v=vertices[index];
            // UVs repeat at 0.16 per unit, projected on x+z when diagonalUv is set, otherwise on
            // the plane facing the larger of the normal's x and z.
            uvs[index]=diagonalUv?new Vector2(v.x+v.z,v.y)*.16f:
                Mathf.Abs(normals[index].x)>Mathf.Abs(normals[index].z)?new Vector2(v.z,v.y)*.16f:
                new Vector2(v.x,v.y)*.16f;
        }
        mesh.uv=uvs;
        GameObject host=new GameObject("Encaixe da pedra com o gramado");host.transform.SetParent(parent,false);
        host.AddComponent<MeshFilter>().sharedMesh=mesh;
        MeshRenderer renderer=host.AddComponent<MeshRenderer>();
        renderer.sharedMaterial=stone;renderer.shadowCastingMode=ShadowCastingMode.Off;
        return host;
    }
}
