/*
 * Immutable data model for a construction module: its materials, tools, support faces, optional
 * visual data and a set of solids, each an oriented box given by center, size and a rotation
 * quaternion. ConstructionModuleDefinition derives an axis-aligned bounding box from the solids'
 * rotated extents when it is built, and answers point-inside queries by asking each solid in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents;
public readonly struct ConstructionVector { public ConstructionVector(double x, double y, double z) { X = x; Y = y; Z = z; } public double X { get; } public double Y { get; } public double Z { get; } }
/// <summary>
/// RotationX to RotationW are the x, y, z and w parts of a quaternion, and the geometry below
/// assumes it has unit length.
/// </summary>
public sealed class ConstructionSolid
{
    internal ConstructionSolid(string id, ConstructionVector center, ConstructionVector size, double x, double y, double z, double w) { Id = id; Center = center; Size = size; RotationX = x; RotationY = y; RotationZ = z; RotationW = w; }
    public string Id { get; } public ConstructionVector Center { get; } public ConstructionVector Size { get; } public double RotationX { get; } public double RotationY { get; } public double RotationZ { get; } public double RotationW { get; }
    /// <summary>
    /// Moves the point into the box's own frame by rotating its offset from Center with the
    /// conjugate quaternion, then tests each axis strictly against half the size, so a point
    /// exactly on a face counts as outside.
    /// </summary>
    public bool ContainsInterior(ConstructionVector point) { double di=point.X-Center.X,dj=point.Y-Center.Y,dk=point.Z-Center.Z; double qi=-2*(RotationY*dk-RotationZ*dj), qj=-2*(RotationZ*di-RotationX*dk), qk=-2*(RotationX*dj-RotationY*di); double li=di+RotationW*qi-(RotationY*qk-RotationZ*qj), lj=dj+RotationW*qj-(RotationZ*qi-RotationX*qk), lk=dk+RotationW*qk-(RotationX*qj-RotationY*qi); return Math.Abs(li)<Size.X/2 && Math.Abs(lj)<Size.Y/2 && Math.Abs(lk)<Size.Z/2; }
    /// <summary>
    /// Half extents of the world-axis-aligned box around the rotated solid: each axis sums a row of
    /// the rotation matrix, taken as absolute values, times the half sizes. A 4×2×2 box turned 90°
    /// about Z, quaternion (0,0,√½,√½), gives (1,2,1).
    /// </summary>
    internal ConstructionVector HalfBounds() { double x=RotationX,y=RotationY,z=RotationZ,w=RotationW,hx=Size.X/2,hy=Size.Y/2,hz=Size.Z/2; return new ConstructionVector(Math.Abs(1-2*(y*y+z*z))*hx+Math.Abs(2*(x*y-z*w))*hy+Math.Abs(2*(x*z+y*w))*hz,Math.Abs(2*(x*y+z*w))*hx+Math.Abs(1-2*(x*x+z*z))*hy+Math.Abs(2*(y*z-x*w))*hz,Math.Abs(2*(x*z-y*w))*hx+Math.Abs(2*(y*z+x*w))*hy+Math.Abs(1-2*(x*x+y*y))*hz); }
}
public readonly struct ConstructionFace { internal ConstructionFace(string solid,string face){Solid=solid;Face=face;} public string Solid{get;} public string Face{get;} }
public readonly struct ConstructionMaterial { internal ConstructionMaterial(string key,int amount){Key=key;Amount=amount;} public string Key{get;} public int Amount{get;} }
/// <summary>
/// Alternatives is a read-only view over the given list, not a copy.
/// </summary>
public sealed class ConstructionTool { internal ConstructionTool(string key,List<string> alternatives){Key=key;Alternatives=alternatives.AsReadOnly();} public string Key{get;} public IReadOnlyList<string> Alternatives{get;} }
public sealed class ConstructionModuleVisual
{
    internal ConstructionModuleVisual(string composition,string asset,string manifest,string prefab,int vertices,ConstructionVector center,ConstructionVector size,string mesh=null,string texture=null){Composition=composition;Asset=asset;Manifest=manifest;Prefab=prefab;Vertices=vertices;SourceCenter=center;SourceSize=size;Mesh=mesh;Texture=texture;}
    public string Mesh{get;} public string Texture{get;} public string Composition{get;} public string Asset{get;} public string Manifest{get;} public string Prefab{get;} public int Vertices{get;} public ConstructionVector SourceCenter{get;} public ConstructionVector SourceSize{get;}
}
public sealed class ConstructionModuleDefinition
{
    /// <summary>
    /// Every collection is stored as a read-only wrapper around the caller's list, so later changes
    /// to those lists show through.
    /// </summary>
    internal ConstructionModuleDefinition(string id,string kind,double work,List<ConstructionMaterial> materials,List<ConstructionTool> tools,List<ConstructionSolid> solids,List<ConstructionFace> terrain,List<ConstructionFace> module,List<ConstructionFace> host,ConstructionModuleVisual visual=null)
    { Id=id;Kind=kind;SecondsPerResourceUnit=work;Visual=visual;Materials=materials.AsReadOnly();Tools=tools.AsReadOnly();Solids=solids.AsReadOnly();TerrainSupportFaces=terrain.AsReadOnly();ModuleSupportFaces=module.AsReadOnly();HostFaces=host.AsReadOnly();
        // With no solids the bounds stay inverted, with BoundsMin at positive infinity and
        // BoundsMax at negative infinity.
        double minX=double.PositiveInfinity,minY=double.PositiveInfinity,minZ=double.PositiveInfinity,maxX=double.NegativeInfinity,maxY=double.NegativeInfinity,maxZ=double.NegativeInfinity;
        // Grows the bounds by each solid's center plus and minus its HalfBounds, giving the union
        // of the solids' axis-aligned boxes.
        foreach(var solid in solids){var h=solid.HalfBounds();var c=solid.Center;minX=Math.Min(minX,c.X-h.X);maxX=Math.Max(maxX,c.X+h.X);minY=Math.Min(minY,c.Y-h.Y);maxY=Math.Max(maxY,c.Y+h.Y);minZ=Math.Min(minZ,c.Z-h.Z);maxZ=Math.Max(maxZ,c.Z+h.Z);}BoundsMin=new ConstructionVector(minX,minY,minZ);BoundsMax=new ConstructionVector(maxX,maxY,maxZ);}
    public string Id{get;} public string Kind{get;} public double SecondsPerResourceUnit{get;} public IReadOnlyList<ConstructionMaterial> Materials{get;} public IReadOnlyList<ConstructionTool> Tools{get;} public IReadOnlyList<ConstructionSolid> Solids{get;} public IReadOnlyList<ConstructionFace> TerrainSupportFaces{get;} public IReadOnlyList<ConstructionFace> ModuleSupportFaces{get;} public IReadOnlyList<ConstructionFace> HostFaces{get;} public ConstructionVector BoundsMin{get;} public ConstructionVector BoundsMax{get;} public ConstructionModuleVisual Visual{get;}
    /// <summary>
    /// True when any solid holds the point strictly inside; false for a module with no solids.
    /// </summary>
    public bool ContainsInterior(ConstructionVector point)=>Solids.Any(solid=>solid.ContainsInterior(point));
}
