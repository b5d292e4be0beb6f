/// <summary>
/// Binary min-heap of grid nodes for the arena path search: Take returns the node offered with the
/// lowest priority. A node offered again simply sits in the heap twice; the search skips the stale
/// entry through its cost check.
/// </summary>
public sealed class StudyPathFrontier
{
    int[] nodes; float[] priorities;
    public int Count { get; private set; }
    public StudyPathFrontier(int capacity) { nodes = new int[System.Math.Max(4, capacity)]; priorities = new float[nodes.Length]; }
    public void Clear() { Count = 0; }
    public void Offer(int node, float priority)
    {
        if (Count == nodes.Length) { System.Array.Resize(ref nodes, Count * 2); System.Array.Resize(ref priorities, Count * 2); }
        int i = Count++;
        // Sift up: the parent of i is (i - 1) / 2.
        while (i > 0) { int parent = (i - 1) / 2; if (priorities[parent] <= priority) break; nodes[i] = nodes[parent]; priorities[i] = priorities[parent]; i = parent; }
        nodes[i] = node; priorities[i] = priority;
    }
    public int Take()
    {
        if (Count == 0) throw new System.InvalidOperationException("The frontier is empty.");
        int top = nodes[0]; int last = nodes[--Count]; float weight = priorities[Count];
        // Sift the last entry down from the root, always towards the smaller child.
        int i = 0;
        while (true)
        {
            int child = i * 2 + 1; if (child >= Count) break;
            if (child + 1 < Count && priorities[child + 1] < priorities[child]) child++;
            if (priorities[child] >= weight) break;
            nodes[i] = nodes[child]; priorities[i] = priorities[child]; i = child;
        }
        if (Count > 0) { nodes[i] = last; priorities[i] = weight; }
        return top;
    }
}
