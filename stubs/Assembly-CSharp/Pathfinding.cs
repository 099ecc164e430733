// A plain stand-in of the game's pathfinding (the Pathfinding namespace and AstarPath), for building and
// testing the plug-in: a grid graph over the battlefield whose cells are walkable on the ground where no map
// box stands, or else on the box's top, A* searches from the nearest node of the start to the nearest node of
// the end that the start reaches, and a seeker that straightens paths.
// Only the members the plug-in and the game stand-in use.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pathfinding;
using UnityEngine;

namespace Pathfinding
{
    /// <summary>Called when a path is done.</summary>
    public delegate void OnPathDelegate(Path p);

    /// <summary>A node of the graph: a walkable cell.</summary>
    public class GraphNode
    {
        internal int x, z;
        internal Vector3 m_position;
        internal uint m_area;
        public Vector3 position => m_position;
        /// <summary>Nodes joined by walkable cells share an area.</summary>
        public uint Area => m_area;
        public bool Walkable => true;
        public uint GraphIndex => 0;
    }

    /// <summary>The nearest node to a point, and the point on it.</summary>
    public struct NNInfo
    {
        public GraphNode node;
        public Vector3 position;
    }

    /// <summary>A set of graphs, one bit each.</summary>
    public struct GraphMask
    {
        public int value;
        public GraphMask(int value) { this.value = value; }
        public static GraphMask everything => new GraphMask(-1);
        public static GraphMask FromGraphIndex(uint graphIndex) => new GraphMask(1 << (int)graphIndex);
        public bool Contains(int graphIndex) => ((value >> graphIndex) & 1) != 0;
        public static implicit operator int(GraphMask m) => m.value;
        public static implicit operator GraphMask(int v) => new GraphMask(v);
    }

    /// <summary>Questions about the graph.</summary>
    public static class PathUtilities
    {
        /// <summary>True when a path can lead from one node to the other (they are in the same area).</summary>
        public static bool IsPathPossible(GraphNode node1, GraphNode node2) =>
            node1 != null && node2 != null && node1.Area == node2.Area;
    }

    /// <summary>Limits on which nodes a nearest-node search may return.</summary>
    public class NNConstraint
    {
        /// <summary>The graphs searched.</summary>
        public GraphMask graphMask = -1;
        public bool constrainWalkability = true;
        /// <summary>A new constraint that limits nothing.</summary>
        public static NNConstraint None => new NNConstraint { constrainWalkability = false };
        public static NNConstraint Default => new NNConstraint();
    }

    /// <summary>A path request and, once calculated, its result.</summary>
    public abstract class Path
    {
        public List<Vector3> vectorPath = new List<Vector3>();
        public List<GraphNode> path = new List<GraphNode>();
        public bool error;
        public string errorLog = "";
        public NNConstraint nnConstraint = NNConstraint.Default;
        public OnPathDelegate callback;
        internal bool m_done;
        public bool IsDone() => m_done;

        /// <summary>Calculates the path now if that has not happened yet.</summary>
        public void BlockUntilCalculated()
        {
            if (m_done) return;
            AstarPath a = AstarPath.active;
            if (a == null) { Fail("No AstarPath object in the scene"); return; }
            a.Calculate(this);
        }

        internal void Fail(string why)
        {
            error = true; errorLog = why; m_done = true;
            vectorPath.Clear(); path.Clear();
            callback?.Invoke(this);
        }

        internal void Complete()
        {
            m_done = true;
            callback?.Invoke(this);
        }
    }

    /// <summary>A path from one point to another.</summary>
    public class ABPath : Path
    {
        public Vector3 startPoint, endPoint;
        public Vector3 originalStartPoint, originalEndPoint;
        public GraphNode startNode, endNode;

        /// <summary>A request for a path from start to end; callback is called when it is done.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ABPath Construct(Vector3 start, Vector3 end, OnPathDelegate callback = null)
        {
            var p = new ABPath();
            p.originalStartPoint = p.startPoint = start;
            p.originalEndPoint = p.endPoint = end;
            p.callback = callback;
            return p;
        }
    }

    /// <summary>Runs path modifiers; the post-process pass straightens a path where the way is clear.</summary>
    public class Seeker : MonoBehaviour
    {
        public enum ModifierPass { PreProcess = 0, PostProcess = 2 }

        public void RunModifiers(ModifierPass pass, Path path)
        {
            if (pass != ModifierPass.PostProcess || path == null || path.error || path.vectorPath.Count < 3) return;
            AstarPath a = AstarPath.active;
            if (a == null) return;
            List<Vector3> src = path.vectorPath;
            var outp = new List<Vector3> { src[0] };
            int i = 0;
            while (i < src.Count - 1)
            {
                int far = i + 1;
                for (int j = src.Count - 1; j > i + 1; j--)
                    if (a.Clear(src[i], src[j])) { far = j; break; }
                outp.Add(src[far]);
                i = far;
            }
            path.vectorPath = outp;
        }
    }
}

/// <summary>The pathfinder: one grid graph over the battlefield.</summary>
public class AstarPath : MonoBehaviour
{
    public static AstarPath active;

    /// <summary>Centre of the grid.</summary>
    public Vector3 center = Vector3.zero;
    /// <summary>Cells along x and z.</summary>
    public int width = 100, depth = 100;
    /// <summary>Cell size in metres.</summary>
    public float nodeSize = 1f;
    /// <summary>Layers whose boxes block cells.</summary>
    public int obstacleMask = 1;

    GraphNode[,] m_nodes;
    /// <summary>Searches done (for the host).</summary>
    internal int m_searches;

    void Awake()
    {
        if (active == null) active = this;
    }

    void OnDestroy()
    {
        if (active == this) active = null;
    }

    /// <summary>Highest step between neighbouring nodes that a unit climbs.</summary>
    public float maxClimb = 0.5f;

    /// <summary>
    /// Builds the graph: a cell is walkable when no box of the obstacle layers stands in it from 0.15 to 1.95 m
    /// above the ground (lower boxes are steps); where one does, its node stands on the top of the highest box
    /// there when that top is as free and no drop of more than maxClimb lies near the cell. A unit steps
    /// from a node to a neighbour at most maxClimb higher or lower (a ramp or steps lead up and down, a sheer drop
    /// does not); areas join the nodes it can walk between.
    /// </summary>
    public void Scan()
    {
        m_nodes = new GraphNode[width, depth];
        for (int x = 0; x < width; x++)
            for (int z = 0; z < depth; z++)
            {
                Vector3 p = CellCenter(x, z);
                if (Blocked(p))
                {
                    if (!Physics.Raycast(p + Vector3.up * 1000f, Vector3.down, out RaycastHit top, 2000f, obstacleMask, QueryTriggerInteraction.Ignore)) continue;
                    p.y = top.point.y;
                    if (Blocked(p) || NearDrop(p)) continue;
                }
                m_nodes[x, z] = new GraphNode { x = x, z = z, m_position = p };
            }
        // areas: flood fills over the moves the search makes
        uint area = 0;
        var stack = new Stack<GraphNode>();
        for (int x = 0; x < width; x++)
            for (int z = 0; z < depth; z++)
            {
                GraphNode s = m_nodes[x, z];
                if (s == null || s.m_area != 0) continue;
                s.m_area = ++area;
                stack.Push(s);
                while (stack.Count > 0)
                {
                    GraphNode n = stack.Pop();
                    for (int k = 0; k < 8; k++)
                    {
                        GraphNode m = Next(n, k);
                        if (m == null || m.m_area != 0) continue;
                        m.m_area = area;
                        stack.Push(m);
                    }
                }
            }
    }

    bool Blocked(Vector3 p)
    {
        float r = nodeSize * 0.35f;
        return Physics.CheckCapsule(p + Vector3.up * (0.15f + r), p + Vector3.up * (1.95f - r), r, obstacleMask, QueryTriggerInteraction.Ignore);
    }

    // a node on a box top stands only where the floor, none of it more than a climb lower, reaches past its cell
    // by a body's radius (the wall check's 0.35 of a cell): the nearest point on a node keeps off an edge
    bool NearDrop(Vector3 p)
    {
        float r = nodeSize * (0.5f + 0.35f);
        foreach (Vector3 o in new[] { Vector3.right, -Vector3.right, Vector3.forward, -Vector3.forward })
            if (!Physics.Raycast(p + o * r + Vector3.up * 1000f, Vector3.down, out RaycastHit hit, 2000f, obstacleMask, QueryTriggerInteraction.Ignore)
                || hit.point.y < p.y - maxClimb) return true;
        return false;
    }

    /// <summary>The neighbour of the node in direction k (0-3 straight, 4-7 diagonal, no cutting corners) at most a climb higher or lower, or null.</summary>
    GraphNode Next(GraphNode n, int k)
    {
        int nx = n.x + s_dx[k], nz = n.z + s_dz[k];
        if (nx < 0 || nz < 0 || nx >= width || nz >= depth) return null;
        GraphNode m = m_nodes[nx, nz];
        if (m == null || Mathf.Abs(m.m_position.y - n.m_position.y) > maxClimb) return null;
        if (k >= 4 && (m_nodes[n.x + s_dx[k], n.z] == null || m_nodes[n.x, n.z + s_dz[k]] == null)) return null;
        return m;
    }

    Vector3 CellCenter(int x, int z) =>
        new Vector3(center.x + (x - width * 0.5f + 0.5f) * nodeSize, 0f, center.z + (z - depth * 0.5f + 0.5f) * nodeSize);

    void Cell(Vector3 p, out int x, out int z)
    {
        x = Mathf.FloorToInt((p.x - center.x) / nodeSize + width * 0.5f);
        z = Mathf.FloorToInt((p.z - center.z) / nodeSize + depth * 0.5f);
    }

    /// <summary>The walkable node nearest to the position (searched in growing rings of cells).</summary>
    public NNInfo GetNearest(Vector3 position, NNConstraint constraint) => GetNearest(position, constraint, 0);

    // area 0: any node; else only nodes of that area
    NNInfo GetNearest(Vector3 position, NNConstraint constraint, uint area)
    {
        if (m_nodes == null) Scan();
        if (constraint != null && !constraint.graphMask.Contains(0)) return default(NNInfo);
        Cell(position, out int cx, out int cz);
        cx = Mathf.Clamp(cx, 0, width - 1); cz = Mathf.Clamp(cz, 0, depth - 1);
        int maxR = Math.Max(width, depth);
        GraphNode best = null; float bd = float.MaxValue;
        for (int r = 0; r <= maxR; r++)
        {
            // a node of a farther ring is at least (r - 1) cells away
            if (best != null && (r - 1) * nodeSize * (r - 1) * nodeSize >= bd) break;
            for (int x = cx - r; x <= cx + r; x++)
                for (int z = cz - r; z <= cz + r; z++)
                {
                    if (Math.Max(Math.Abs(x - cx), Math.Abs(z - cz)) != r) continue;
                    if (x < 0 || z < 0 || x >= width || z >= depth) continue;
                    GraphNode n = m_nodes[x, z];
                    if (n == null || (area != 0 && n.m_area != area)) continue;
                    float d = (n.m_position - position).sqrMagnitude;
                    if (d < bd) { bd = d; best = n; }
                }
        }
        if (best == null) return default(NNInfo);
        // the point on the node's cell nearest to the position
        float h = nodeSize * 0.5f;
        Vector3 np = new Vector3(Mathf.Clamp(position.x, best.m_position.x - h, best.m_position.x + h), best.m_position.y,
                                 Mathf.Clamp(position.z, best.m_position.z - h, best.m_position.z + h));
        return new NNInfo { node = best, position = np };
    }

    /// <summary>Queues the path; here it is calculated at once.</summary>
    public static void StartPath(Path p, bool pushToFront = false)
    {
        if (p == null) return;
        if (active == null) { p.Fail("No AstarPath object in the scene"); return; }
        active.Calculate(p);
    }

    /// <summary>True when the straight way between the points crosses only walkable cells, none more than a climb above or below the last.</summary>
    internal bool Clear(Vector3 a, Vector3 b)
    {
        if (m_nodes == null) Scan();
        float len = Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));
        int steps = Mathf.Max(1, Mathf.CeilToInt(len / (nodeSize * 0.25f)));
        GraphNode last = null;
        for (int i = 0; i <= steps; i++)
        {
            Vector3 p = Vector3.Lerp(a, b, i / (float)steps);
            Cell(p, out int x, out int z);
            if (x < 0 || z < 0 || x >= width || z >= depth || m_nodes[x, z] == null) return false;
            if (last != null && Mathf.Abs(m_nodes[x, z].m_position.y - last.m_position.y) > maxClimb) return false;
            last = m_nodes[x, z];
        }
        return true;
    }

    static readonly int[] s_dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
    static readonly int[] s_dz = { 0, 0, 1, -1, 1, -1, 1, -1 };

    internal void Calculate(Path p)
    {
        if (m_nodes == null) Scan();
        m_searches++;
        ABPath ab = p as ABPath;
        if (ab == null) { p.Fail("Only ABPath is supported"); return; }
        // an end that the start can't reach moves to the nearest node that it can
        NNInfo s = GetNearest(ab.startPoint, ab.nnConstraint);
        NNInfo e = s.node != null ? GetNearest(ab.endPoint, ab.nnConstraint, s.node.m_area) : default(NNInfo);
        if (s.node == null || e.node == null) { p.Fail("No node near the start or the end"); return; }
        ab.startNode = s.node; ab.endNode = e.node;
        var came = new Dictionary<GraphNode, GraphNode>();
        var g = new Dictionary<GraphNode, float> { [s.node] = 0f };
        var open = new SortedSet<(float f, int id, GraphNode n)>();
        int ids = 0;
        open.Add((H(s.node, e.node), ids++, s.node));
        var closed = new HashSet<GraphNode>();
        bool found = false;
        while (open.Count > 0)
        {
            var cur = open.Min; open.Remove(cur);
            GraphNode n = cur.n;
            if (!closed.Add(n)) continue;
            if (n == e.node) { found = true; break; }
            for (int k = 0; k < 8; k++)
            {
                GraphNode m = Next(n, k);
                if (m == null || closed.Contains(m)) continue;
                float cost = g[n] + (k >= 4 ? 1.41421356f : 1f) * nodeSize;
                if (g.TryGetValue(m, out float old) && old <= cost) continue;
                g[m] = cost; came[m] = n;
                open.Add((cost + H(m, e.node), ids++, m));
            }
        }
        if (!found) { p.Fail("No way between the start and the end"); return; }
        var nodes = new List<GraphNode>();
        for (GraphNode n = e.node; n != null; n = came.TryGetValue(n, out GraphNode prev) ? prev : null) nodes.Add(n);
        nodes.Reverse();
        p.path = nodes;
        p.vectorPath = new List<Vector3> { s.position };
        for (int i = 1; i < nodes.Count - 1; i++) p.vectorPath.Add(nodes[i].m_position);
        p.vectorPath.Add(e.position);
        p.error = false;
        p.Complete();
    }

    float H(GraphNode a, GraphNode b)
    {
        int dx = Math.Abs(a.x - b.x), dz = Math.Abs(a.z - b.z);
        return (Math.Max(dx, dz) + 0.41421356f * Math.Min(dx, dz)) * nodeSize;
    }
}
