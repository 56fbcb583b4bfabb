/*
 * Arranges the controller's sectors into a containment tree, where a larger sector whose radius
 * covers another's center becomes that sector's parent. The tree is then used to look up which
 * sector a point falls in. CreateTree builds the tree from a list and InsertSector adds one more;
 * both then reset the static root by climbing Parent links. GetSector descends from the root into
 * the first child whose sphere holds the point. The links live in the sectors' own Parent and
 * Children fields, which ClearTree resets.
 */
using System.Text;
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using VRageMath;

namespace MideRio.Torch;

public static class SectorTree
{
    /// <summary>
    /// Top of the tree; null until CreateTree runs and again after ClearTree.
    /// </summary>
    private static SerializedSector? _root;

    /// <summary>
    /// The first sector becomes a provisional root. Later sectors can end up above it, which
    /// UpdateRoot corrects.
    /// </summary>
    internal static void CreateTree(List<SerializedSector> sectors)
    {
        foreach (var sector in sectors)
        {
            if (_root == null)
                _root = sector;
            else
                InsertSector(sector, _root);
        }

        UpdateRoot();
    }

    /// <summary>
    /// Skips the square root. For example, (0,0,0) against (3,4,0) gives 25.
    /// </summary>
    internal static double ShittyDistanceSquared(SerializedVector3D value1, Vector3D value2)
    {
        double x = value1.X - value2.X;
        double y = value1.Y - value2.Y;
        double z = value1.Z - value2.Z;
        return x * x + y * y + z * z;
    }

    internal static double ShittyDistance(SerializedVector3D value1, Vector3D value2)
    {
        return Math.Sqrt(ShittyDistanceSquared(value1, value2));
    }

    /// <summary>
    /// Does nothing until CreateTree has set a root.
    /// </summary>
    internal static void InsertSector(SerializedSector sector)
    {
        if (_root == null)
            return;
        InsertSector(sector, _root);
        UpdateRoot();
    }

    private static void InsertSector(SerializedSector sector, SerializedSector root)
    {
        // The new sector takes the old root as its child when it is larger and the root's center
        // lies within its radius. For example, a radius-100 sector at the origin and a radius-50
        // root at (60,0,0) give 3600 <= 10000. This case is met only in the top-level call,
        // because recursion below only goes into children larger than the sector.
        if (sector.SectorRadius > (double)root.SectorRadius
            && SerializedVector3D.DistanceSquared(sector.SectorCenter, root.SectorCenter) <=
            sector.SectorRadius *
            (double)sector.SectorRadius)
        {
            root.Parent = sector;
            (sector.Children ??= []).Add(root);
        }
        else
        {
            // A copy is iterated because matching children are removed from root.Children inside
            // the loop.
            foreach (var child in new List<SerializedSector>(root.Children ??= []))
            {
                // The first larger child whose radius covers the new center, in list order, takes
                // the sector, and insertion continues from there.
                if (sector.SectorRadius < child.SectorRadius
                    && SerializedVector3D.DistanceSquared(sector.SectorCenter, child.SectorCenter) <=
                    child.SectorRadius *
                    child.SectorRadius)
                {
                    InsertSector(sector, child);
                    return;
                }

                // Children no larger than the new sector whose centers fall inside it are moved
                // under it. Several can move before the sector itself is attached below.
                if (sector.SectorRadius >= child.SectorRadius &&
                    SerializedVector3D.DistanceSquared(sector.SectorCenter, child.SectorCenter) <=
                    sector.SectorRadius
                    * sector.SectorRadius)
                {
                    child.Parent = sector;
                    (sector.Children ??= []).Add(child);
                    root.Children.Remove(child);
                }
            }

            //child is not completely inside any other sector -> add it to our root
            sector.Parent = root;
            root.Children.Add(sector);
        }
    }

    /// <summary>
    /// Climbs Parent links up from the current root, for at most as many steps as there are known
    /// sectors.
    /// </summary>
    private static void UpdateRoot()
    {
        if (_root == null)
            return;
        var currentRoot = _root;
        for (int index = 0; index < Plugin.KnownSectors.Count; ++index)
        {
            if (currentRoot.Parent == null)
                break;
            currentRoot = currentRoot.Parent;
        }

        _root = currentRoot;
    }

    internal static SerializedSector? GetSector(Vector3D point)
    {
        return _root != null ? GetSector(point, _root) : null;
    }

    /// <summary>
    /// Returns the deepest sector containing the point, taking the first matching child at each
    /// level. A point outside all children resolves to the node itself, so anything outside every
    /// sector returns the root.
    /// </summary>
    private static SerializedSector GetSector(Vector3D point, SerializedSector root)
    {
        foreach (var sector in root.Children ??= [])
        {
            if (!(ShittyDistanceSquared(sector.SectorCenter, point) <=
                  (double)sector.SectorRadius * sector.SectorRadius))
                continue;
            return GetSector(point, sector);
        }

        return root;
    }

    internal static void ClearTree()
    {
        if (_root == null)
            return;
        ClearTree(_root);
        _root = null;
    }

    /// <summary>
    /// Recursively unlinks every node so that sectors reused in a later CreateTree carry no stale
    /// Parent or Children links.
    /// </summary>
    private static void ClearTree(SerializedSector root)
    {
        root.Parent = null;
        if (root.Children == null || root.Children.Count == 0)
            return;
        foreach (var sector in root.Children)
            ClearTree(sector);
        root.Children.Clear();
    }

    /// <summary>
    /// Lists only the root and its direct children.
    /// </summary>
    internal static string PrintBasicTree()
    {
        var stringBuilder = new StringBuilder();
        if (_root?.Children != null)
        {
            foreach (var serializedSector in _root.Children)
            {
                stringBuilder.Append($"{serializedSector.Nickname}, ");
            }
        }

        return $"Root: {_root?.Nickname}, Children -> {stringBuilder}";
    }

    /// <summary>
    /// Starts from the distance to root's own edge, with root's parent as the candidate, or
    /// MaxValue and null for the top node. Any child whose edge is nearer replaces it. For example,
    /// with a radius-100 root at the origin and the point at (90,0,0), the start is 10. A radius-5
    /// child at (100,0,0) then gives 10-5=5, so that child is chosen.
    /// </summary>
    internal static double GetDistanceToNearestSector(Vector3D position, SerializedSector root,
        out SerializedSector? sector)
    {
        double distance;
        if (root.Parent != null)
        {
            distance = root.SectorRadius - ShittyDistance(root.SectorCenter, position);
            sector = root.Parent;
        }
        else
        {
            distance = double.MaxValue;
            sector = null;
        }

        if (root.Children == null)
            return distance;
        foreach (SerializedSector child in root.Children)
        {
            double childDistance = ShittyDistance(child.SectorCenter, position) - child.SectorRadius;
            if (childDistance >= distance)
                continue;
            distance = childDistance;
            sector = child;
        }

        return distance;
    }
}
