/*
 * Decides which entities an observer should see. InterestPolicy gives each category a radius.
 * InterestIndex groups items by icosphere region so a query can skip whole regions outside an
 * angular cone around the observer.
 */
using System;
using System.Collections.Generic;
using forever.Terrain;

namespace forever.LiveState;

/// <summary>
/// Hysteresis keeps visible entities until they are 40 units past their radius, so a player enters
/// at 400 and leaves beyond 440. Squared distances are compared to avoid a square root.
/// </summary>
public static class InterestPolicy { public const double Hysteresis=40.0; public static double Radius(InterestCategory category){ return category switch { InterestCategory.Player=>400, InterestCategory.Npc=>300, InterestCategory.GroundItem=>100, InterestCategory.Building=>600, InterestCategory.Resource=>250, _=>throw new ArgumentOutOfRangeException(nameof(category)) }; } public static bool Relevant(Vec3d observer,Vec3d entity,InterestCategory category,bool alreadyVisible){ var r=Radius(category)+(alreadyVisible?Hysteresis:0.0); return(observer-entity).LengthSquared<=r*r; } }
public sealed class InterestIndex<T> where T:notnull {
 readonly RegionLayout layout; readonly Dictionary<RegionId,Cell> cells=new(); readonly Dictionary<T,RegionId> locations=new();
 public InterestIndex(RegionLayout layout){ this.layout=layout??throw new ArgumentNullException(nameof(layout)); }
 public int Count=>locations.Count;
 /// <summary>
 /// Moving within the same region does nothing. Each new cell caches its center direction and the
 /// widest angle to its three corners.
 /// </summary>
 public void Upsert(T id,Vec3d position){ var region=layout.Locate(position); if(locations.TryGetValue(id,out var old)){ if(old==region) return; Remove(id); } if(!cells.TryGetValue(region,out var cell)){ IcoSphere.Corners(region.Key,out var a,out var b,out var c); var center=(a+b+c).Normalized(); cell=new Cell{Center=center,Angle=Math.Max(Angle(center,a),Math.Max(Angle(center,b),Angle(center,c)))}; cells.Add(region,cell); } cell.Items.Add(id); locations[id]=region; }
 public void Remove(T id){ if(!locations.TryGetValue(id,out var region)) return; locations.Remove(id); var cell=cells[region]; cell.Items.Remove(id); if(cell.Items.Count==0) cells.Remove(region); }
 /// <summary>
 /// Yields every item in cells that may intersect the cone, without checking exact distance. An
 /// observer within radius of the origin gets all items, and one at the origin gets none.
 /// </summary>
 public IEnumerable<T> Candidates(Vec3d observer,double radius){ if(observer.LengthSquared==0) yield break; var angle=radius>=observer.Length?Math.PI:Math.Asin(radius/observer.Length); var direction=observer.Normalized(); foreach(var cell in cells.Values) if(Angle(direction,cell.Center)<=angle+cell.Angle+1e-10) foreach(var item in cell.Items) yield return item; }
 static double Angle(Vec3d a,Vec3d b)=>Math.Acos(Math.Max(-1,Math.Min(1,Vec3d.Dot(a,b))));
 sealed class Cell { public Vec3d Center; public double Angle; public readonly HashSet<T> Items=new(); }
}
