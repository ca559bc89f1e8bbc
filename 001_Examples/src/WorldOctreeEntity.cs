/*
 * Reads position, name and bounds from the parent transform, not its own; the bounds' size is the
 * parent's local scale.
 */
using UnityEngine;

public class WorldOctreeEntity : MonoBehaviour
{
    public Vector3 Position { get { return this.transform.parent.position; }}
    public Bounds Bounds { get {
            return new Bounds(this.Position, this.transform.parent.localScale);
        }}
    public string Name { get { return this.transform.parent.name; }}
    public Vector3 _lastPosition;
    public string NodeAddress;
}
