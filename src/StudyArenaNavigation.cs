/*
 * Plans boat movement over one fixed grid of water cells that all boats share. Build marks which
 * cells are walkable from the arena outline and the scenery, and it must run before any query.
 * Next is the per-frame call: it heads straight for the target when the line is clear. Otherwise
 * it keeps a route for each boat, replans that route with A* at most every 1.3 seconds, and
 * returns the farthest route cell still in view. All plans reuse the same search buffers.
 */
using UnityEngine;
using Unity.Profiling;
/// <summary>Navegação compartilhada da arena reaproveitando o motor publicado.</summary>
public sealed class StudyArenaNavigation:MonoBehaviour
{
    /// <summary>
    /// Cells are 4 units apart, so 101×85 cells starting at (−200, −168) cover x from −200 to 200
    /// and z from −168 to 168.
    /// </summary>
    private const int Width=101,Depth=85;private const float Step=4f,OriginX=-200f,OriginZ=-168f;
    static readonly ProfilerMarker SearchMarker=new ProfilerMarker("Study.Navigation.Plan");
    private bool[] walkable;private System.Collections.Generic.List<Vector3>[] loops;private StudyArenaScenery scenery;
    private int[] previous;private float[] costs;private StudyPathFrontier frontier;
    private readonly System.Collections.Generic.Dictionary<int,Route> routes=new System.Collections.Generic.Dictionary<int,Route>();
    public static StudyArenaNavigation Instance{get;private set;}
    public int WalkableCells{get;private set;}public int Plans{get;private set;}
    public void Build(int variant,StudyArenaScenery props)
    {
        Instance=this;scenery=props;loops=StudyArenaLayout.Outlines(variant);walkable=new bool[Width*Depth];
        for(int i=0;i<walkable.Length;i++){walkable[i]=Clear(Point(i),2.4f);if(walkable[i])WalkableCells++;}
    }
    Vector3 Point(int i)=>new Vector3(OriginX+i%Width*Step,.15f,OriginZ+i/Width*Step);
    public bool Clear(Vector3 p,float clearance)
    {
        // The point counts as water only if its centre and eight points on a circle of the
        // clearance radius are all water, and no obstacle may lie within the clearance.
        if(!StudyArenaLayout.Water(loops,p)||scenery.Blocked(p,clearance))return false;
        for(int i=0;i<8;i++){float a=i*Mathf.PI/4;if(!StudyArenaLayout.Water(loops,p+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*clearance))return false;}
        return true;
    }
    int Nearest(Vector3 p)
    {
        // Searches square rings outward from the cell nearest to p, up to 17 rings away, and
        // returns −1 if no walkable cell is found.
        int cx=Mathf.Clamp(Mathf.RoundToInt((p.x-OriginX)/Step),0,Width-1),cz=Mathf.Clamp(Mathf.RoundToInt((p.z-OriginZ)/Step),0,Depth-1),best=-1;float score=float.MaxValue;
        for(int ring=0;ring<18;ring++)
        {
            for(int dz=-ring;dz<=ring;dz++)for(int dx=-ring;dx<=ring;dx++)
            {
                // After ring 0 only the border cells of each ring are new, because earlier rings
                // already covered the inner ones.
                if(ring>0&&Mathf.Abs(dx)!=ring&&Mathf.Abs(dz)!=ring)continue;
                int x=cx+dx,z=cz+dz;if(x<0||x>=Width||z<0||z>=Depth)continue;int i=z*Width+x;if(!walkable[i])continue;
                float d=(Point(i)-p).sqrMagnitude;if(d<score){score=d;best=i;}
            }
            // Stops once the ring lies farther out than the best hit plus one cell, since no later
            // cell can be closer; with a best distance of 5 this happens at ring 3, because 3×4>9.
            if(best>=0&&ring*Step>Mathf.Sqrt(score)+Step)return best;
        }
        return best;
    }
    public Vector3 SafePoint(Vector3 target){int i=Nearest(target);return i<0?Vector3.zero:Point(i);}
    bool Visible(Vector3 a,Vector3 b)
    {
        // Samples the segment at most 2 units apart and fails if any sample's nearest cell is off
        // the grid or blocked; a 10-unit line gives 5 steps and 6 samples.
        int steps=Mathf.CeilToInt(Vector3.Distance(a,b)/2f);
        for(int i=0;i<=steps;i++){Vector3 p=Vector3.Lerp(a,b,steps>0?i/(float)steps:0);int x=Mathf.RoundToInt((p.x-OriginX)/Step),z=Mathf.RoundToInt((p.z-OriginZ)/Step);if(x<0||z<0||x>=Width||z>=Depth||!walkable[z*Width+x])return false;}
        return true;
    }
    public Vector3 Next(int boat,Vector3 from,Vector3 target)
    {
        // A clear line to the target returns early and leaves the stored route untouched.
        if(Visible(from,target))return target;
        if(!routes.TryGetValue(boat,out Route route)){route=new Route();routes.Add(boat,route);}
        // Replans only after the 1.3 s delay, and only if the route is empty, finished, or its
        // goal lies more than 6 units (36 squared) from the new target.
        if(Time.time>=route.due&&(route.cells.Count==0||(target-route.goal).sqrMagnitude>36f||route.index>=route.cells.Count)){route.due=Time.time+1.3f;route.goal=target;Plan(route,from,target);}
        while(route.index<route.cells.Count-1&&(Point(route.cells[route.index])-from).sqrMagnitude<16f)route.index++;
        if(route.cells.Count==0)return SafePoint(from);
        int chosen=Mathf.Min(route.index,route.cells.Count-1);
        // Looks up to six cells ahead and keeps the farthest one seen directly, stopping at the
        // first hidden cell, which lets the boat cut corners.
        for(int i=chosen+1;i<Mathf.Min(route.cells.Count,chosen+7);i++){if(!Visible(from,Point(route.cells[i])))break;chosen=i;}
        return Point(route.cells[chosen]);
    }
    void Plan(Route route,Vector3 from,Vector3 goal)
    {
        using(SearchMarker.Auto())
        {
        // The route is cleared before the early return, so an endpoint with no walkable cell
        // leaves the route empty and Next falls back to SafePoint.
        Plans++;route.cells.Clear();route.index=0;int start=Nearest(from),end=Nearest(goal);if(start<0||end<0)return;
        // A busca reutiliza buffers em vez de alocar fila e dicionários por plano.
        if(previous==null||previous.Length!=walkable.Length)
        {
            previous=new int[walkable.Length];costs=new float[walkable.Length];frontier=new StudyPathFrontier(walkable.Length);
        }
        var p=previous;var cost=costs;
        // Cost and predecessor must be reset for every cell on each plan, because all boats share
        // these buffers.
        for(int i=0;i<cost.Length;i++){p[i]=-1;cost[i]=float.PositiveInfinity;}
        // The value offered is the cost so far plus the straight-line distance to the end cell.
        frontier.Clear();cost[start]=0;frontier.Offer(start,(Point(start)-Point(end)).magnitude);
        while(frontier.Count>0)
        {
            int current=frontier.Take();if(current==end)break;int x=current%Width,z=current/Width;
            for(int zo=-1;zo<=1;zo++)for(int xo=-1;xo<=1;xo++)
            {
                if(xo==0&&zo==0)continue;int nx=x+xo,nz=z+zo;if(nx<0||nz<0||nx>=Width||nz>=Depth)continue;int next=nz*Width+nx;
                // A diagonal step needs both orthogonal neighbours to be walkable, so a path never
                // slips between two blocked corner cells.
                if(!walkable[next]||xo!=0&&zo!=0&&(!walkable[z*Width+nx]||!walkable[nz*Width+x]))continue;
                float c=cost[current]+Step*((xo!=0&&zo!=0)?1.414214f:1);
                if(c>=cost[next])continue;cost[next]=c;p[next]=current;frontier.Offer(next,c+(Point(next)-Point(end)).magnitude);
            }
        }
        // Walks the predecessors back from the end and then reverses them, so the cells run from
        // start to end; an unreachable end leaves the route empty.
        if(end==start||p[end]>=0){int x=end;while(x!=start){route.cells.Add(x);x=p[x];}route.cells.Add(start);route.cells.Reverse();}
        }
    }
    void OnDestroy(){if(Instance==this)Instance=null;}
    /// <summary>
    /// due is the earliest time the route may be replanned, and index is the cell the boat is
    /// currently heading for.
    /// </summary>
    private sealed class Route{public float due;public Vector3 goal;public int index;public readonly System.Collections.Generic.List<int> cells=new System.Collections.Generic.List<int>();}
}
