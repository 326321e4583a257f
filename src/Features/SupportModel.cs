using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyroTec.Features;

/// <summary>Support map as Valheim models it. One Node per WearNTear, one Box per solid collider of its own. Contacts are found by physically overlapping those boxes with the colliders around them.</summary>
internal static class SupportModel
{
    /// <summary>Reading of WearNTear.GetSupport.</summary>
    private static Func<WearNTear, float> _support;

    /// <summary>WearNTear.GetMaterialProperties: max, min, horizontal and vertical loss per metre.</summary>
    private delegate void MaterialFn(WearNTear w, out float max, out float min, out float horizontal, out float vertical);
    private static MaterialFn _material;

    /// <summary>Layers searched for neighbours.</summary>
    private static int _mask;
    /// <summary>Terrain layer: a contact on it means the piece is grounded.</summary>
    private static int _terrain;

    /// <summary>
    /// Overlap queries return at most 128 and 256 colliders. Any beyond that are not seen.
    /// </summary>
    private static Collider[] _hits;
    private static Collider[] _near;
    private static readonly List<Collider> _own = new List<Collider>();
    private static readonly HashSet<Collider> _ownSet = new HashSet<Collider>();
    private static readonly List<Vector3> _sides = new List<Vector3>();
    private static readonly List<WearNTear> _found = new List<WearNTear>();
    /// <summary>
    /// The ghost table is cleared before and after each call, so no nodes carry over.
    /// </summary>
    private static readonly Table _ghostTable = new Table();

    /// <summary>Extra reach of the neighbour search around each box.</summary>
    private const float NearMargin = 0.5f;

    /// <summary>Resolve once.</summary>
    internal static void Init()
    {
        // Guarded on _material. If a lookup throws, the next call tries again.
        if (_material != null) return;
        // A null target with virtual calls gives an open delegate that takes the WearNTear as its
        // first argument.
        _support = AccessTools.MethodDelegate<Func<WearNTear, float>>(
                       AccessTools.Method(typeof(WearNTear), nameof(WearNTear.GetSupport))
                       ?? throw new MissingMethodException("WearNTear.GetSupport"), null, true);
        _material = AccessTools.MethodDelegate<MaterialFn>(
                        AccessTools.Method(typeof(WearNTear), nameof(WearNTear.GetMaterialProperties))
                        ?? throw new MissingMethodException("WearNTear.GetMaterialProperties"), null, true);
        _mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
        _terrain = LayerMask.NameToLayer("terrain");
        _hits = new Collider[128];
        _near = new Collider[256];
    }

    /// <summary>Colour of a support value: red through green, light blue at full support.</summary>
    internal static Color HammerColor(float support, float min, float max)
    {
        if (support >= max) return new Color(0.6f, 0.8f, 1f);
        // f runs from 0 at min to 1 at half of max. With min 5 and max 100, any support from 50 to
        // just under 100 is full green.
        float f = Mathf.Clamp01((support - min) / (max * 0.5f - min));
        Color.RGBToHSV(Color.Lerp(new Color(1f, 0f, 0f), new Color(0f, 1f, 0f), f), out float hue, out float sat, out float val);
        return Color.HSVToRGB(hue, Mathf.Lerp(1f, 0.5f, f), Mathf.Lerp(1.2f, 0.9f, f));
    }

    /// <summary>Support a placement ghost would get where it stands.</summary>
    /// <returns>True for a piece that would take support.</returns>
    internal static bool Ghost(GameObject ghost, out float support, out float min, out float max)
    {
        support = min = max = 0f;
        WearNTear w = ghost.GetComponent<WearNTear>();
        // A piece without m_noSupportWear takes no support; it returns false with zeros.
        if (w == null || !w.m_noSupportWear) return false;
        _ghostTable.Nodes.Clear();
        Node n = _ghostTable.For(w, true);
        // Only the ghost node starts at full support. Its neighbours are read at their current
        // support.
        Gather(_ghostTable, n, true);
        support = Eval(n, Mode.Before);
        min = n.Min;
        max = n.Max;
        _ghostTable.Nodes.Clear();
        return true;
    }

    /// <summary>Has a solid collider that is not a box.</summary>
    internal static bool HasNonBoxCollider(GameObject go)
    {
        go.GetComponentsInChildren(true, _own);
        foreach (Collider c in _own)
            if (c is not BoxCollider && !c.isTrigger) return true;
        return false;
    }

    /// <summary>Pieces whose support depends on x, found wave by wave outward from its boxes, then settled without it. Yields between steps to spread the work over frames.</summary>
    /// <param name="x">Piece being removed, not yet destroyed.</param>
    /// <param name="cap">Largest net to read.</param>
    /// <param name="weakerShare">Support lost as a share of capacity that earns Weaker.</param>
    /// <param name="r">Outcome, filled when the coroutine ends.</param>
    /// <returns>Coroutine.</returns>
    internal static IEnumerator Removal(Piece x, int cap, float weakerShare, Result r)
    {
        Table t = new Table();
        x.GetComponentsInChildren(true, _own);
        // Gather uses these colliders to tell ground that belongs to the removed piece.
        t.Removed = new HashSet<Collider>(_own);
        List<Box> wave = new List<Box>();
        foreach (Collider c in _own)
            if (!c.isTrigger && c.attachedRigidbody == null && TryBox(c, false, out Box b)) wave.Add(b);
        WearNTear w = x.GetComponent<WearNTear>();
        if (w != null)
        {
            // The removed piece counts as marked and gone, so it is never examined again and is
            // absent after the removal. It is not in marked, so it never appears in the result.
            Node leaving = t.For(w, false);
            leaving.Marked = true;
            leaving.Gone = true;
        }

        List<Node> marked = new List<Node>();
        Queue<List<Box>> queue = new Queue<List<Box>>();
        queue.Enqueue(wave);

        while (queue.Count > 0 && !r.Capped)
        {
            // Near returns a copy, so later calls during this loop's yields do not change what it
            // walks.
            foreach (WearNTear n in Near(queue.Dequeue()))
            {
                if (n == null) continue;
                Node m = t.For(n, false);
                if (m.Marked || !n.m_noSupportWear) continue;
                // Each gather is followed by one frame's pause.
                if (!m.Gathered) { Gather(t, m, false); yield return null; }
                if (m.Ground) continue;
                // WithoutMarked leaves out every piece already marked, so a loss through them counts here too.
                float before = Eval(m, Mode.Before);
                // A piece is marked only if its loss exceeds max(0.01, 0.1% of before). For before
                // = 800 the loss must exceed 0.8.
                if (Eval(m, Mode.WithoutMarked) >= before - Mathf.Max(0.01f, before * 1e-3f)) continue;
                m.Marked = true;
                m.Before = before;
                marked.Add(m);
                // Its neighbours are searched next.
                queue.Enqueue(m.Boxes);
                // The cap is checked after adding, so marked holds exactly cap pieces. The while
                // condition then ends the search.
                if (marked.Count >= cap) { r.Capped = true; break; }
            }
        }

        // Values of the marked pieces rise from zero until they settle; pieces below their minimum fall, and the pass repeats.
        bool dropping;
        do
        {
            // Values restart at zero and only rise, so a loop of marked pieces cannot hold itself
            // up without support from outside.
            foreach (Node m in marked) m.Value = 0f;
            for (int guard = 0; guard < 400; guard++)
            {
                bool changed = false;
                foreach (Node m in marked)
                {
                    if (m.Gone) continue;
                    float v = Eval(m, Mode.After);
                    // A rise counts only above 1e-5 of Max, e.g. 0.001 for max 100. The pass stops
                    // after 400 rounds and yields every eighth round.
                    if (v > m.Value + m.Max * 1e-5f) { m.Value = v; changed = true; }
                }

                if (!changed) break;
                if ((guard & 7) == 7) yield return null;
            }

            dropping = false;
            foreach (Node m in marked)
            {
                // Only pieces that can fall drop. Any drop reruns the whole settling, since it may
                // starve others.
                if (m.Gone || !m.CanFall || m.Value >= m.Min) continue;
                m.Gone = true;
                dropping = true;
            }
        } while (dropping);

        foreach (Node m in marked)
        {
            // A piece destroyed during the yields compares equal to null and is left out.
            if (m.W == null) continue;
            if (m.Gone) r.Falls.Add(m.W);
            else if (m.Before - m.Value >= weakerShare * m.Max) r.Weaker.Add(m.W);
        }
    }

    /// <summary>WearNTear whose solid colliders touch the given boxes, grown by NearMargin.</summary>
    private static WearNTear[] Near(List<Box> boxes)
    {
        _found.Clear();
        Vector3 margin = new Vector3(NearMargin, NearMargin, NearMargin);
        foreach (Box b in boxes)
        {
            // The box is already grown by 0.15 per side. With the margin it reaches 0.65 beyond
            // the collider.
            int n = Physics.OverlapBoxNonAlloc(b.Pos, b.Half + margin, _near, b.Rot, _mask);
            for (int i = 0; i < n; i++)
            {
                Collider c = _near[i];
                if (c.isTrigger || c.attachedRigidbody != null) continue;
                WearNTear w = c.GetComponentInParent<WearNTear>();
                if (w != null && !_found.Contains(w)) _found.Add(w);
            }
        }

        // This returns a copy, so callers can keep it while _found is reused.
        return _found.ToArray();
    }

    /// <summary>Boxes and contacts of m: each supporting neighbour with the share K it passes on, and pairs of contacts on opposite sides that may carry m together.</summary>
    private static void Gather(Table t, Node m, bool ghost)
    {
        m.Gathered = true;
        WearNTear w = m.W;
        _material(w, out float max, out float min, out float horizontal, out float vertical);
        Vector3 com = Com(w);
        w.GetComponentsInChildren(true, _own);
        _ownSet.Clear();
        m.Boxes.Clear();
        foreach (Collider c in _own)
        {
            _ownSet.Add(c);
            if (!c.isTrigger && c.attachedRigidbody == null && TryBox(c, ghost, out Box box)) m.Boxes.Add(box);
        }

        _sides.Clear();
        foreach (Box b in m.Boxes)
        {
            // Contacts use the box without the extra margin.
            int n = Physics.OverlapBoxNonAlloc(b.Pos, b.Half, _hits, b.Rot, _mask);
            for (int i = 0; i < n; i++)
            {
                Collider c = _hits[i];
                if (c.attachedRigidbody != null || c.isTrigger || _ownSet.Contains(c)) continue;
                // Touching terrain grounds the whole piece. Contacts then stay unfinished, but
                // Eval returns Max for ground before reading them.
                if (c.gameObject.layer == _terrain) { m.Ground = true; return; }
                WearNTear other = c.GetComponentInParent<WearNTear>();
                if (other == null)
                {
                    // Solid ground that is not a piece; one belonging to the piece being removed counts only before the removal.
                    if (t.Removed != null && t.Removed.Contains(c)) { m.GroundByRemoved = true; continue; }
                    m.Ground = true;
                    return;
                }

                if (!other.m_supports) continue;
                Vector3 otherCom = Com(other);
                // The distance is between centres of mass plus 0.1. It is shortened to the other's
                // origin when that is nearer, unless the correct calculation is forced.
                float across = Vector3.Distance(com, otherCom) + 0.1f;
                float reach = Vector3.Distance(com, other.transform.position) + 0.1f;
                if (reach < across && !w.m_forceCorrectCOMCalculation) across = reach;
                Contact contact = new Contact { N = t.For(other, false) };
                // With a horizontal loss of 0.1 per metre and across = 2, k = 0.8. A negative k
                // passes nothing, since Eval starts at 0.
                float k = 1f - horizontal * across;
                Vector3 side = Vector3.zero;
                Vector3 pt = SupportPoint(com, otherCom, c);
                // Only a contact point no higher than 5 cm above the centre of mass counts as
                // holding from below.
                if (pt.y < com.y + 0.05f)
                {
                    Vector3 dir = (pt - com).normalized;
                    if (dir.y < 0f)
                    {
                        // vf is 1 straight down and 0 sideways. For dir.y = -0.5, vf = (π/3)/(π/2)
                        // ≈ 0.67.
                        float vf = Mathf.Acos(1f - Mathf.Abs(dir.y)) / (Mathf.PI * 0.5f);
                        k = Mathf.Max(k, 1f - Mathf.Lerp(horizontal, vertical, vf) * across);
                    }
                    contact.Point = true;
                    contact.KPoint = 1f - vertical * across;
                    // The flattened offset decides which contacts face opposite sides.
                    side = pt - com;
                    side.y = 0f;
                }

                contact.K = k;
                m.Contacts.Add(contact);
                // _sides stays index-aligned with Contacts. A contact that does not hold from
                // below gets a zero side.
                _sides.Add(side);
            }
        }

        for (int a = 0; a < m.Contacts.Count; a++)
        {
            if (!m.Contacts[a].Point) continue;
            for (int b = a + 1; b < m.Contacts.Count; b++)
                if (m.Contacts[b].Point && Vector3.Angle(_sides[a], _sides[b]) >= 100f)
                {
                    // Pairs is flat, two contact indices per pair.
                    m.Pairs.Add(a);
                    m.Pairs.Add(b);
                }
        }
    }

    /// <summary>Support of m in the given mode, capped at its maximum.</summary>
    internal static float Eval(Node m, Mode mode)
    {
        // Ground gives full support. Ground that belongs to the removed piece gives full support
        // only before the removal.
        if (m.Ground || (m.GroundByRemoved && mode == Mode.Before)) return m.Max;
        float v = 0f;
        List<Contact> cs = m.Contacts;
        for (int i = 0; i < cs.Count; i++)
        {
            Contact c = cs[i];
            if (!Present(c.N, mode)) continue;
            v = Mathf.Max(v, ValueOf(c.N, mode) * c.K);
        }

        List<int> ps = m.Pairs;
        for (int i = 0; i < ps.Count; i += 2)
        {
            Contact a = cs[ps[i]];
            Contact b = cs[ps[i + 1]];
            if (!Present(a.N, mode) || !Present(b.N, mode)) continue;
            // A pair gives the average of both contributions. For 100 and 60 with KPoint 0.8, that
            // is (80 + 48) / 2 = 64.
            v = Mathf.Max(v, (ValueOf(a.N, mode) * a.KPoint + ValueOf(b.N, mode) * b.KPoint) * 0.5f);
        }

        return Mathf.Min(v, m.Max);
    }

    private static bool Present(Node m, Mode mode)
    {
        // Before sees every node. After leaves out gone ones, and WithoutMarked also leaves out
        // marked ones.
        return mode == Mode.Before || (!m.Gone && !(mode == Mode.WithoutMarked && m.Marked));
    }

    /// <summary>Value of a node in this mode: a marked one after the removal carries its settled value, all others their current support.</summary>
    private static float ValueOf(Node m, Mode mode)
    {
        return mode == Mode.After && m.Marked ? m.Value : m.Current;
    }

    private static Vector3 Com(WearNTear w)
    {
        return w.transform.position + w.transform.rotation * w.m_comOffset;
    }

    /// <summary>Closest point of c to com; for a non-convex MeshCollider, the point below com, or the midpoint of both centres.</summary>
    private static Vector3 SupportPoint(Vector3 com, Vector3 otherCom, Collider c)
    {
        if (c is MeshCollider mc && !mc.convex)
        {
            // The ray searches up to 10 m below the centre of mass.
            if (mc.Raycast(new Ray(com, Vector3.down), out RaycastHit hit, 10f)) return hit.point;
            return (com + otherCom) * 0.5f;
        }

        return c.ClosestPoint(com);
    }

    /// <summary>Collider turned into a box, rotated for a BoxCollider and axis-aligned otherwise, grown by 0.3 on each axis. A ghost's inactive mesh collider uses its mesh bounds.</summary>
    /// <returns>True when the collider has bounds to stand on.</returns>
    private static bool TryBox(Collider c, bool ghost, out Box box)
    {
        box = default;
        Vector3 size;
        if (c is BoxCollider bc)
        {
            Transform tr = bc.transform;
            box.Rot = tr.rotation;
            // TransformVector applies both rotation and scale to the collider centre.
            box.Pos = tr.position + tr.TransformVector(bc.center);
            Vector3 sc = tr.lossyScale;
            size = new Vector3(sc.x * bc.size.x, sc.y * bc.size.y, sc.z * bc.size.z);
        }
        else
        {
            Bounds ws;
            // Outside a ghost, world bounds are always used. A ghost's disabled or inactive
            // collider has none, so its mesh bounds are taken instead.
            if (!ghost || (c.enabled && c.gameObject.activeInHierarchy))
            {
                ws = c.bounds;
            }
            else if (c is MeshCollider mc && mc.sharedMesh != null)
            {
                ws = WorldBounds(mc.transform, mc.sharedMesh.bounds);
            }
            else
            {
                return false;
            }

            box.Rot = Quaternion.identity;
            box.Pos = ws.center;
            size = ws.size;
        }

        // A 1×2×1 collider gives half sizes 0.65, 1.15, 0.65.
        box.Half = (size + new Vector3(0.3f, 0.3f, 0.3f)) * 0.5f;
        return true;
    }

    private static Bounds WorldBounds(Transform tr, Bounds local)
    {
        Bounds b = new Bounds(tr.TransformPoint(local.center), Vector3.zero);
        for (int corner = 0; corner < 8; corner++)
        {
            // The three low bits choose the sign per axis and give all eight corners. Their
            // transformed hull encloses the turned box.
            Vector3 p = local.center + Vector3.Scale(local.extents,
                new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
            b.Encapsulate(tr.TransformPoint(p));
        }

        return b;
    }

    /// <summary>WearNTear with its own boxes, contacts and values.</summary>
    internal sealed class Node
    {
        public WearNTear W;
        public float Current;
        public float Max;
        public float Min;
        public bool CanFall;
        public bool Gathered;
        public bool Ground;
        public bool GroundByRemoved;
        public bool Marked;
        public bool Gone;
        public float Before;
        public float Value;
        public readonly List<Contact> Contacts = new List<Contact>();
        public readonly List<int> Pairs = new List<int>();
        public readonly List<Box> Boxes = new List<Box>();
    }

    /// <summary>Table of nodes, and the colliders of the piece being removed.</summary>
    internal sealed class Table
    {
        /// <summary>Colliders of the piece being removed.</summary>
        internal HashSet<Collider> Removed;

        /// <summary>Node of that WearNTear, created on first use.</summary>
        internal Node For(WearNTear w, bool ghost)
        {
            if (Nodes.TryGetValue(w, out Node n)) return n;
            n = new Node { W = w };
            _material(w, out n.Max, out n.Min, out _, out _);
            if (ghost)
            {
                // A ghost starts at full support and may fall whether or not it could be removed.
                n.Current = n.Max;
                n.CanFall = w.m_noSupportWear;
            }
            else
            {
                n.Current = _support(w);
                Piece p = w.GetComponent<Piece>();
                // A piece that cannot be removed never falls.
                n.CanFall = w.m_noSupportWear && (p == null || p.CanBeRemoved());
            }

            Nodes[w] = n;
            return n;
        }

        internal readonly Dictionary<WearNTear, Node> Nodes = new Dictionary<WearNTear, Node>();
    }

    /// <summary>Box in world space: centre, half size and rotation.</summary>
    internal struct Box
    {
        public Vector3 Pos;
        public Vector3 Half;
        public Quaternion Rot;
    }

    /// <summary>Which state a node is read in: as it stands, after the removal, or without any marked piece.</summary>
    internal enum Mode
    {
        Before,
        After,
        WithoutMarked
    }

    /// <summary>Contact with a supporting node. K is the share of its support passed on; KPoint the share through the contact point, used for a pair of contacts on opposite sides.</summary>
    internal struct Contact
    {
        public Node N;
        public float K;
        public float KPoint;
        public bool Point;
    }

    /// <summary>Outcome of a removal: Falls are the pieces that would collapse, Weaker those whose support drops by at least weakerShare of their maximum.</summary>
    internal sealed class Result
    {
        /// <summary>Piece being removed.</summary>
        internal Piece Target;
        /// <summary>Whether the search stopped at its cap.</summary>
        internal bool Capped;
        internal readonly List<WearNTear> Falls = new List<WearNTear>();
        internal readonly List<WearNTear> Weaker = new List<WearNTear>();
    }
}
