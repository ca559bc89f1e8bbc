using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using forever.LiveState;
using UnityEngine;

// Runtime identity of a construction site.
public class GoapBuildingTarget : MonoBehaviour
{
    /// <summary>Identifier that names this site in requests to the server.</summary>
    public string RequestId => "goap:" + Id;

    /// <summary>
    /// The Guid behind RequestId. RequestDestroyWorldEntity parses it back from the text after
    /// "goap:".
    /// </summary>
    public System.Guid Id;
    public System.Guid BuildingId;
    public System.Guid OwnerId;
    /// <summary>Name of the owning player; empty when no player owns the site.</summary>
    public string OwnerPlayer = "";
    public bool IsPlayerSite => !string.IsNullOrEmpty(OwnerPlayer);
    public string WorksiteId;
    public bool Completed;
    public float Progress;
    public Vec3d Origin;
    public Vec3d Up;
    public float Yaw;
    public float Pitch;
    public float Roll;
    public Vec3d Size;
    public bool HasPose;
    /// <summary>The reach is derived from the site's horizontal extent, never typed.</summary>
    public float WorkReach => (float)forever.LiveState.WorkReach.SiteFromSize(Size.X, Size.Z);
    public Vector3 LocalOrigin => FloatingOrigin.ToLocal(Origin);
    /// <summary>Whether a body at <paramref name="actor"/> stands within work reach of the site.</summary>
    public bool InWorkReach(Vector3 actor, out float distance)
    {
        // Both points are in floating-origin local space. The reach check is inclusive at the
        // boundary.
        distance = Vector3.Distance(actor, LocalOrigin);
        return distance <= WorkReach;
    }

    /// <summary>
    /// Progress is shown as a percentage: 0.42 displays as "42 %". A completed site shows no
    /// percentage.
    /// </summary>
    public string Describe() => Completed ? Localization.Building(WorksiteId) + " (" + Localization.Ui("done") + ")"
        : HasPose ? string.Format("{0} ({1}, {2:0} %)", Localization.Building(WorksiteId), Localization.Ui("construction_site"), Progress * 100f)
        : string.Format("{0} ({1} {2:0} %)", Localization.Building(WorksiteId), Localization.Ui("under_construction"), Progress * 100f);
}
