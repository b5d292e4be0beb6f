/*
 * Replaces the scene's checkpoint, start and finish markers with flat striped strips laid on the
 * water across the river. Build adds the component under a root and runs Create. Create hides
 * matching renderers and turns off their solid colliders, then calls Line for the chosen
 * checkpoints and the finish point. Line finds the narrowest crossing through AcrossRiver, whose
 * Span and Bank probe the channel outward to each bank, and builds a three-row mesh that follows
 * the sampled surface. Meshes and the material made here are kept so OnDestroy can release them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using TalbeRen.Networking;
using TalbeRen.Track;
using TalbeRen.Water;

public sealed class StudyCheckpointVisuals : MonoBehaviour
{
    /// <summary>
    /// Meshes built by Line, destroyed in OnDestroy.
    /// </summary>
    private readonly List<Mesh> owned=new List<Mesh>();
    /// <summary>
    /// One shared material for every strip; per-strip differences go through property blocks.
    /// </summary>
    private Material material;
    public int LineCount{get;private set;}
    public int ReplacedRenderers{get;private set;}
    public int SurfaceSamples{get;private set;}
    /// <summary>
    /// Largest gap seen between a vertex height and the height Line aimed for.
    /// </summary>
    public float MaxHeightError{get;private set;}

    /// <summary>
    /// Returns null when no race track is active; otherwise every strip is built at once on a new
    /// child of root.
    /// </summary>
    public static StudyCheckpointVisuals Build(GameObject root,MeshCollider terrain)
    {
        if(!RaceTrack.Instance)return null;
        GameObject host=new GameObject("Checkpoints - linhas sobre a agua");
        host.transform.SetParent(root.transform,false);
        StudyCheckpointVisuals visuals=host.AddComponent<StudyCheckpointVisuals>();
        visuals.Create();
        return visuals;
    }

    /// <summary>
    /// Every renderer under the checkpoint is disabled and counted, but trigger colliders stay
    /// enabled; only solid colliders are switched off.
    /// </summary>
    private void Hide(Transform checkpoint)
    {
        foreach(Renderer r in checkpoint.GetComponentsInChildren<Renderer>())
        {
            r.enabled=false;
            ReplacedRenderers++;
        }
        foreach(Collider child in checkpoint.GetComponentsInChildren<Collider>())if(!child.isTrigger)child.enabled=false;
    }

    private void Create()
    {
        RaceTrack track=RaceTrack.Instance;
        material=new Material(Shader.Find("Study/CheckpointStripe"));
        // Markers matched by name prefix anywhere in the scene are hidden too, even when they are
        // not under a track checkpoint.
        foreach(MeshRenderer renderer in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            if(renderer.name.StartsWith("GM_3D_Check",System.StringComparison.OrdinalIgnoreCase)||renderer.name.StartsWith("GM_3D_Start",System.StringComparison.OrdinalIgnoreCase)||renderer.name.StartsWith("GM_3D_Finish",System.StringComparison.OrdinalIgnoreCase))
            {
                renderer.enabled=false;
                ReplacedRenderers++;
                foreach(Collider existing in renderer.GetComponents<Collider>())if(!existing.isTrigger)existing.enabled=false;
            }
        }
        for(int index=0;index<track.CheckpointCount;index++)
        {
            Transform checkpoint=track.GetCheckpoint(index);
            if(!checkpoint)continue;
            // Every checkpoint is hidden, including those that get no strip below.
            Hide(checkpoint);
            // Index 0 gets no strip, and in competition no intermediate checkpoint gets one; the
            // finish line is drawn either way.
            if(index==0)continue;
            if(StudyMapCatalog.Competition(RaceState.Instance))continue;
            // With 16 or more checkpoints only every third index keeps a strip: 3, 6, 9 and so on.
            if(track.CheckpointCount>=16&&index%3!=0)continue;
            Line(checkpoint,false);
        }
        if(track.FinishPoint)
        {
            Hide(track.FinishPoint);
            Line(track.FinishPoint,true);
        }
    }

    /// <summary>
    /// Walks outward in half-unit steps up to limit while the point stays in the channel. At the
    /// first step outside, seven halvings shrink the 0.5 gap to about 0.004, and inside is the last
    /// water distance minus 0.12, at least 0.02. Returns false with inside 0 when center is off the
    /// water, or when no bank is met within limit. Example: water ending at 3.3 is inside at 3.0
    /// and outside at 3.5; bisection settles near 3.3, giving inside about 3.18.
    /// </summary>
    private static bool Bank(WaterChannel channel,Vector3 center,Vector3 direction,float limit,out float inside)
    {
        inside=0f;
        float surface;
        if(!channel.Contains(center,out surface))return false;
        float lastInside=0f;
        for(float step=.5f;step<=limit;step+=.5f)
        {
            if(!channel.Contains(center+direction*step,out surface))
            {
                float low=lastInside,high=step;
                for(int iteration=0;iteration<7;iteration++)
                {
                    float middle=(low+high)*.5f;
                    if(channel.Contains(center+direction*middle,out surface))low=middle;else high=middle;
                }
                inside=Mathf.Max(.02f,low-.12f);
                return true;
            }
            lastInside=step;
        }
        inside=Mathf.Max(.02f,lastInside-.12f);
        return false;
    }

    /// <summary>
    /// Uses a 72-unit reach on both sides; true only if a bank was found on each side.
    /// </summary>
    private static bool Span(WaterChannel channel,Vector3 center,Vector3 side,out float left,out float right)
    {
        bool leftOk=Bank(channel,center,-side,72f,out left);
        bool rightOk=Bank(channel,center,side,72f,out right);
        return leftOk&&rightOk;
    }

    /// <summary>
    /// Picks the horizontal axis along which the river is narrowest at center. The coarse pass
    /// tries 18 directions 10 degrees apart over half a turn, because each Span already covers both
    /// opposite directions. Refinement rounds then turn the best axis by 5, 2 and 1 degrees each
    /// way. A candidate must be narrower by 0.015 in the coarse pass and 0.005 in refinement, so
    /// near-ties keep the earlier axis. If no direction reaches both banks, preferred comes back.
    /// </summary>
    private static Vector3 AcrossRiver(WaterChannel channel,Vector3 center,Vector3 preferred,out float left,out float right)
    {
        Vector3 best=preferred;
        // Without both banks on the preferred axis the starting width is infinite, so any measured
        // candidate wins.
        float width=Span(channel,center,best,out left,out right)?left+right:float.PositiveInfinity;
        for(int step=0;step<18;step++)
        {
            float angle=step*Mathf.PI/18f;
            Vector3 candidate=new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle));
            float candidateLeft,candidateRight;
            if(!Span(channel,center,candidate,out candidateLeft,out candidateRight))continue;
            float candidateWidth=candidateLeft+candidateRight;
            if(candidateWidth>=width-.015f)continue;
            best=candidate;width=candidateWidth;left=candidateLeft;right=candidateRight;
        }
        for(int round=0;round<3;round++)
        {
            float angle=round==0?5f:round==1?2f:1f;
            Vector3 from=best;
            for(int direction=-1;direction<=1;direction+=2)
            {
                Vector3 candidate=Quaternion.AngleAxis(direction*angle,Vector3.up)*from;
                float candidateLeft,candidateRight;
                if(!Span(channel,center,candidate,out candidateLeft,out candidateRight))continue;
                float candidateWidth=candidateLeft+candidateRight;
                if(candidateWidth>=width-.005f)continue;
                best=candidate;width=candidateWidth;left=candidateLeft;right=candidateRight;
            }
        }
        // The axis is flipped to match preferred, and Span runs again because flipping swaps which
        // bank is left and which is right.
        if(Vector3.Dot(best,preferred)<0f)best=-best;
        Span(channel,center,best,out left,out right);
        return best;
    }

    /// <summary>
    /// Hides enabled renderers whose bounds center is within 1.6 along forward, half plus 1 across
    /// and 2 vertically, when the renderer or any parent has a name starting with DirectionalArrow.
    /// </summary>
    private void HideOverlappingArrows(Vector3 center,Vector3 side,Vector3 forward,float half)
    {
        foreach(MeshRenderer renderer in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            if(!renderer.enabled)continue;
            Vector3 offset=renderer.bounds.center-center;
            if(Mathf.Abs(Vector3.Dot(offset,forward))>1.6f||Mathf.Abs(Vector3.Dot(offset,side))>half+1f||Mathf.Abs(offset.y)>2f)continue;
            for(Transform current=renderer.transform;current;current=current.parent)
            {
                if(!current.name.StartsWith("DirectionalArrow",System.StringComparison.OrdinalIgnoreCase))continue;
                renderer.enabled=false;ReplacedRenderers++;break;
            }
        }
    }

    /// <summary>
    /// Builds nothing when the checkpoint is not over water or when no triangle has all corners on
    /// water.
    /// </summary>
    private void Line(Transform checkpoint,bool finish)
    {
        Vector3 center=checkpoint.position;
        float surface;WaterChannel channel;
        if(!WaterSystem.TrySampleWater(center,out surface,out channel))return;
        center.y=surface;
        Vector3 preferred=checkpoint.right;preferred.y=0f;preferred.Normalize();
        float left,right;
        Vector3 side=AcrossRiver(channel,center,preferred,out left,out right);
        // Forward runs along the river, perpendicular to the crossing in the horizontal plane.
        Vector3 forward=Vector3.Cross(side,Vector3.up).normalized;
        // Rows get 2 units more reach than the center crossing, so offset rows can find banks a
        // little farther out.
        float limit=Mathf.Max(left,right)+2f;
        // Rows sit at -depth/2, 0 and +depth/2 along forward; a 0.32 strip spans -0.16 to 0.16.
        float depth=finish?.9f:.32f;
        float[] backLeft=new float[3],backRight=new float[3];
        float width=0f;
        for(int line=0;line<3;line++)
        {
            Vector3 lineCenter=center+forward*((line/2f-.5f)*depth);
            Bank(channel,lineCenter,-side,limit,out backLeft[line]);
            Bank(channel,lineCenter,side,limit,out backRight[line]);
            // This holds the widest full row width (left plus right).
            width=Mathf.Max(width,backLeft[line]+backRight[line]);
        }
        HideOverlappingArrows(center,side,forward,width*.5f);
        const float tileSize=.3f;
        // Samples are about 0.3 apart: a width of 10 gives 34 segments, 35 samples per row and 105
        // vertices, with 2 to 240 segments.
        int length=Mathf.Clamp(Mathf.CeilToInt(width/tileSize),2,240);
        Vector3[] vertices=new Vector3[3*(length+1)];
        Vector2[] uvs=new Vector2[vertices.Length];
        bool[] valid=new bool[vertices.Length];
        List<int> triangles=new List<int>();
        float margin=.045f+channel.WaveAmplitude;
        for(int line=0;line<3;line++)
        for(int sample=0;sample<=length;sample++)
        {
            float across=(float)sample/length;
            // Each row runs between its own banks, so rows can differ in width while sharing one
            // sample count.
            float lateral=Mathf.Lerp(-backLeft[line],backRight[line],across);
            Vector3 world=center+side*lateral+forward*((line/2f-.5f)*depth);
            int index=line*(length+1)+sample;
            float sampledSurface;WaterChannel sampledChannel;
            // Points that miss the water keep their unsampled height and stay marked invalid, so
            // no triangle uses them.
            if(WaterSystem.TrySampleWater(world,out sampledSurface,out sampledChannel))
            {
                float waveOffset=channel.SurfaceWaveOffset(world);
                // MaxHeightError reverses this same sum, so it records only the rounding left in
                // it.
                world.y=sampledSurface+margin-waveOffset;
                valid[index]=true;SurfaceSamples++;
                MaxHeightError=Mathf.Max(MaxHeightError,Mathf.Abs(world.y+waveOffset-sampledSurface-margin));
            }
            vertices[index]=transform.InverseTransformPoint(world);
            uvs[index]=new Vector2(across,line/2f);
            if(line==0||sample==0)continue;
            // an and bn are neighbouring samples in the previous row, cn and dn the same pair in
            // this row; a triangle is added only when all three of its corners lie on water.
            int an=(line-1)*(length+1)+sample-1,bn=an+1,cn=index-1,dn=index;
            if(valid[an]&&valid[bn]&&valid[cn]){triangles.Add(an);triangles.Add(cn);triangles.Add(bn);}
            if(valid[bn]&&valid[cn]&&valid[dn]){triangles.Add(bn);triangles.Add(cn);triangles.Add(dn);}
        }
        if(triangles.Count==0)return;
        Mesh mesh=new Mesh(){name=finish?"Faixa quadriculada de largada ou chegada":"Linha de checkpoint"};
        // UploadMeshData(true) drops the CPU copy, so the mesh can't be read or edited afterwards.
        mesh.vertices=vertices;mesh.uv=uvs;mesh.SetTriangles(triangles,0);mesh.RecalculateBounds();mesh.UploadMeshData(true);
        owned.Add(mesh);
        GameObject piece=new GameObject(mesh.name);piece.transform.SetParent(transform,false);
        piece.AddComponent<MeshFilter>().sharedMesh=mesh;
        MeshRenderer renderer=piece.AddComponent<MeshRenderer>();
        renderer.sharedMaterial=material;renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;
        MaterialPropertyBlock properties=new MaterialPropertyBlock();
        properties.SetFloat("_Finish",finish?1:0);
        // Stripe count follows the width at about 0.55 per tile, at least 2: a width of 10 gives
        // 18.
        properties.SetFloat("_Tiles",Mathf.Max(2,Mathf.RoundToInt(width/.55f)));
        properties.SetColor("_Accent",finish?new Color(.035f,.10f,.14f):new Color(.06f,.72f,.61f));
        renderer.SetPropertyBlock(properties);LineCount++;
    }

    /// <summary>
    /// Hidden scene renderers are not re-enabled here.
    /// </summary>
    private void OnDestroy()
    {
        foreach(Mesh mesh in owned)if(mesh)Destroy(mesh);
        if(material)Destroy(material);
    }
}
