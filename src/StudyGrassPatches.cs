/*
 * Scatters grass tufts over a terrain mesh in 20-unit grid cells and draws them each frame with
 * GPU instancing. The same file holds a hinged-door animator. BuildAsync raycasts random points
 * within each cell and filters out steep, excluded, submerged and sparse-noise spots. It then
 * groups the surviving tufts by model into patches that share the cell's bounds. LateUpdate passes
 * every patch to the shared scenery batch and times the work. The door helper works out each
 * leaf's closed pose once, and Sample then swings all leaves through a repeating open and close
 * cycle.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>Open CC0 grass patches from Quaternius. No colliders and no per-blade components.</summary>
[DefaultExecutionOrder(10000)]
public sealed class StudyGrassPatches : MonoBehaviour
{
    sealed class Patch
    {
        public StudyOriginalForest.Model model;
        public StudyGrassInstance[] instances;
        public Bounds bounds;
    }

    readonly List<Patch> patches=new();
    public int InstanceCount { get; private set; }
    /// <summary>
    /// Counts 32 bytes per tuft.
    /// </summary>
    public long InstanceBytes => InstanceCount*32L;
    /// <summary>The old 64-byte local plus three-per-group 64-byte world matrices.</summary>
    public long LegacyInstanceBytes
    {
        // 64 bytes per tuft, plus 64 per group of three rounded up. With 10 tufts that is 640 +
        // 4×64 = 896.
        get
        {
            long value=0;
            foreach(var patch in patches)
                value+=patch.instances.Length*64L+((patch.instances.Length+2)/3)*64L;
            return value;
        }
    }

    public void Build(MeshCollider terrain,Bounds area,System.Func<Vector3,bool> excluded=null)
    {
        StudyLoadBudget.Complete(BuildAsync(terrain,area,excluded));
    }

    public IEnumerator BuildAsync(MeshCollider terrain,Bounds area,
        System.Func<Vector3,bool> excluded=null)
    {
        var budget=new StudyLoadBudget();
        var catalog=Resources.Load<StudyOriginalForestCatalog>("CartoonGrass");
        if(!catalog || catalog.models.Length==0)
        {
            UnityEngine.Debug.LogError("Catalogo de grama CC0 ausente");
            yield break;
        }
        StudySceneryMeshMemory.Prepare(catalog.models);
        // A fixed seed makes the layout the same on every build of the same terrain and area.
        var random=new System.Random(6417);
        int count=0;
        for(float z=area.min.z;z<area.max.z;z+=20)
        for(float x=area.min.x;x<area.max.x;x+=20)
        {
            var lists=new List<StudyGrassInstance>[catalog.models.Length];
            Bounds bounds=default;
            bool hasBounds=false;
            for(int i=0;i<lists.Length;i++) lists[i]=new List<StudyGrassInstance>();
            for(int blade=0;blade<800;blade++)
            {
                // Checks the time budget once every 32 samples, and yields a frame when it has run
                // out.
                if((blade&31)==0 && budget.Expired)
                {
                    budget.Pause(); yield return null; budget.Reset();
                }
                var origin=new Vector3(x+(float)random.NextDouble()*20,1000,
                    z+(float)random.NextDouble()*20);
                // Casts from y 1000 down 2000 units. Points the ray misses, and slopes where the
                // normal's y is below 0.8, are skipped.
                if(!terrain.Raycast(new Ray(origin,Vector3.down),out RaycastHit hit,2000)
                   || hit.normal.y<.8f) continue;
                if(excluded!=null && excluded(hit.point)) continue;
                // Drops tufts whose water surface lies above a point 0.16 below the ground.
                if(TalbeRen.Water.WaterSystem.TrySampleWater(hit.point,out float waterY,out _)
                   && waterY>hit.point.y-.16f) continue;
                // Where the noise is low, 55% of the samples are thrown away, which gives patchy,
                // thinner areas.
                if(Mathf.PerlinNoise(origin.x*.075f+16,origin.z*.075f+28)<.3f
                   && random.NextDouble()<.55) continue;
                // Model 0 is picked 73% of the time. Otherwise the pick is uniform over all
                // models, including 0.
                int model=random.NextDouble()<.73 ? 0 : random.Next(catalog.models.Length);
                float scale=.23f+(float)random.NextDouble()*.2f;
                if(catalog.models[model].source.Contains("Tall")) scale*=1.28f;
                // Sinks the tuft slightly and tilts it to the ground normal before a random yaw.
                var position=hit.point-Vector3.up*.025f;
                var rotation=Quaternion.FromToRotation(Vector3.up,hit.normal)*
                    Quaternion.Euler(0,(float)random.NextDouble()*360,0);
                lists[model].Add(new StudyGrassInstance(position,rotation,scale));
                if(!hasBounds) { bounds=new Bounds(position,Vector3.zero); hasBounds=true; }
                else bounds.Encapsulate(position);
            }
            // Grows the size by 2, one unit on each side, so tuft volume near the edges stays
            // inside the culling bounds. A cell with no tufts adds no patch, so its default bounds
            // go unused.
            bounds.Expand(2);
            for(int model=0;model<lists.Length;model++)
            {
                var list=lists[model]; if(list.Count==0) continue;
                patches.Add(new Patch{bounds=bounds,model=catalog.models[model],instances=list.ToArray()});
                count+=list.Count;
            }
        }
        budget.Finish();
        InstanceCount=count;
        UnityEngine.Debug.Log("[StudyGrass] CC0 Quaternius models="+catalog.models.Length+
            "; tufts="+count+"; batches="+patches.Count+"; range=75m; colliders=0; individual updates=0");
    }

    void LateUpdate()
    {
        long start=Stopwatch.GetTimestamp();
        // The timing report runs even if drawing throws.
        try { DrawFrame(); }
        finally { StudyPerformanceWork.Scenery(start); }
    }

    void DrawFrame()
    {
        if(!SystemInfo.supportsInstancing) return;
        if(!StudySceneryBatch.Begin(Camera.main)) return;
        StudySceneryBatch.BeginCombined();
        try
        {
            // The combined batch is always ended, even if a draw call throws.
            foreach(var patch in patches)
                StudySceneryBatch.DrawGrass(patch.model,patch.instances,
                    patch.bounds,gameObject.layer);
        }
        finally { StudySceneryBatch.EndCombined(); }
    }
}

/// <summary>Opposing hinged doors.</summary>
public sealed class StudyHingedDoors
{
    /// <summary>
    /// pivot is the leaf's transform. closed is its closed rotation relative to the parent.
    /// direction is the swing sign. axis is the hinge in the leaf's local space.
    /// </summary>
    struct Leaf
    {
        public Transform pivot;
        public Quaternion closed;
        public float direction;
        public Vector3 axis;
    }
    readonly List<Leaf> leaves=new();

    public StudyHingedDoors(Transform root,string prefix)
    {
        var all=root.GetComponentsInChildren<Transform>(true);
        var hingeAxis=root.up.normalized;
        foreach(var node in all)
        {
            // Only nodes named exactly prefix, prefix_P2, or either of those with _Col are treated
            // as leaves.
            if(node==root || (node.name!=prefix && node.name!=prefix+"_P2" &&
                node.name!=prefix+"_Col" && node.name!=prefix+"_P2_Col")) continue;
            // Skips a match nested under another node whose name starts with the prefix, so that
            // it does not rotate twice.
            bool insideLocal=false;
            for(var parent=node.parent;parent && parent!=root;parent=parent.parent)
                if(parent.name.StartsWith(prefix)) { insideLocal=true; break; }
            if(insideLocal) continue;
            bool opposing=node.name.Contains("_P2");
            bool collider=node.name.EndsWith("_Col");
            // The partner is the opposite leaf of the same kind, visual or collider. For example,
            // prefix_Col pairs with prefix_P2_Col.
            string partner=prefix+(opposing?"":"_P2")+(collider?"_Col":"");
            Transform other=null;
            foreach(var candidate in all) if(candidate!=root && candidate.name==partner)
            { other=candidate; break; }
            var filter=node.GetComponent<MeshFilter>();
            var collision=node.GetComponent<MeshCollider>();
            var shared=filter?filter.sharedMesh:collision?collision.sharedMesh:null;
            // A collider without a mesh borrows the visual mesh of its own side, so both get the
            // same closed pose.
            if(!shared && collider)
                foreach(var candidate in all)
                    if(candidate!=root && candidate.name==prefix+(opposing?"_P2":""))
                    {
                        var mesh=candidate.GetComponent<MeshFilter>();
                        if(!mesh) break;
                        shared=mesh.sharedMesh; break;
                    }
            // The mesh bounds centre points from the pivot towards the leaf's body. Without a
            // mesh, ±x is assumed by side. The height is dropped so only the direction around the
            // hinge counts.
            var side = shared
                ? shared.bounds.center
                : new Vector3(opposing?-1:1,0,0);
            side.y=0;
            var pivotSide=Vector3.ProjectOnPlane(node.TransformVector(side),hingeAxis);
            var destinationSide=other
                ? Vector3.ProjectOnPlane(other.position-node.position,hingeAxis)
                : root.TransformDirection(opposing?Vector3.left:Vector3.right);
            var closed=node.rotation;
            // Turns the leaf about the root's up axis until its body points at its partner. Nearly
            // zero vectors keep the current rotation.
            if(pivotSide.sqrMagnitude>.0001f && destinationSide.sqrMagnitude>.0001f)
                closed=Quaternion.AngleAxis(Vector3.SignedAngle
                    (pivotSide,destinationSide,hingeAxis),hingeAxis)*node.rotation;
            // Stored in parent space and applied as localRotation, so it still holds if the door
            // root moves.
            var parentRotation=node.parent?Quaternion.Inverse(node.parent.rotation)*closed:closed;
            // Turning the world hinge into leaf-local space lets the swing be post-multiplied onto
            // the closed pose. The opposing leaf swings the other way.
            leaves.Add(new Leaf {pivot=node,closed=parentRotation,
                direction=opposing?-1:1,axis=Quaternion.Inverse(closed)*hingeAxis});
        }
        UnityEngine.Debug.Log("[StudyHingedDoors] "+root.name+"; hinge leaves="+leaves.Count+
            "; closed=opposing hinges; range=0..85 degrees; visual/collision synchronized");
    }
    public void Sample(float time)
    {
        // Eight-second loop: closed until 1, smooth opening to 3, open until 5, smooth closing to
        // 7, closed until 8. For example, time 2 gives t 0.5 and a swing of 42.5°.
        float cycle=Mathf.Repeat(time,8), t=cycle<1?0:cycle<3?Mathf.SmoothStep(0,1,(cycle-1)/2)
            :cycle<5?1:cycle<7?1-Mathf.SmoothStep(0,1,(cycle-5)/2):0;
        // Leaves whose pivot has been destroyed are skipped.
        foreach(var leaf in leaves)
            if(leaf.pivot) leaf.pivot.localRotation=leaf.closed*
                Quaternion.AngleAxis(leaf.direction*85*t,leaf.axis);
    }
}
