/*
 * Addresses and samples a planet surface built on an icosahedron refined as a quadtree. ChunkKey
 * packs a root face, a depth and two bits per level. IcoSphere turns keys into corner triangles by
 * repeated normalized-midpoint subdivision, finds the cell that holds a direction by greedy
 * descent, and gathers the cells that overlap an angular cap by pruning against bounding caps.
 * LakeBasin resamples a lake on a tangent-plane grid, computes spill levels from the grid border,
 * floods from the lowest point and serializes the wet mask bit-packed. LocalMobAggro keeps a small
 * pursue, leash and return state, and LocalMob traces a triangular walk around home.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
namespace forever.Terrain;

// Stable directional addressing for an IcoSphere quadtree. The root has 20
// faces and each child is numbered 0123, giving 20 * 4^Depth leaves. A key
// contains no planet size.
public readonly struct ChunkKey : IEquatable<ChunkKey>
{
	/// <summary>
	/// Thirty levels at two bits each use 60 bits, so the whole path fits in the ulong Path.
	/// </summary>
	public const int MaxDepth = 30;
	public readonly byte Face;
	public readonly byte Depth;
	/// <summary>
	/// The child index for level i sits in bits 2i and 2i+1, with level 0 in the lowest bits. For
	/// example, Id "3-21" has level 0 = 2 and level 1 = 1, so Path = 2 | (1 &lt;&lt; 2) = 6.
	/// </summary>
	public readonly ulong Path;
	public ChunkKey(int face, int depth, ulong path)
	{
		// The uint cast also rejects negative values, so one comparison checks both ends of the
		// range.
		if ((uint)face >= 20u) throw new ArgumentOutOfRangeException(nameof(face));
		if ((uint)depth > MaxDepth) throw new ArgumentOutOfRangeException(nameof(depth));
		Face = (byte)face; Depth = (byte)depth; Path = path;
	}
	public int ChildIndexAt(int level) => (int)((Path >> (2 * level)) & 3UL);
	/// <summary>
	/// ORs the new index into the bits for level Depth. This relies on the bits above the current
	/// depth being zero, which holds for keys built by Child, Parent, TryParse and Locate. It
	/// throws at MaxDepth because the constructor rejects depth 31.
	/// </summary>
	public ChunkKey Child(int index) => new ChunkKey(Face, Depth + 1, Path | ((ulong)index << (2 * Depth)));
	/// <summary>
	/// Masks off the deepest level. For Depth 2 and Path 6, the mask is 3, giving Depth 1 and Path
	/// 2. The root returns itself.
	/// </summary>
	public ChunkKey Parent => Depth == 0 ? this : new ChunkKey(Face, Depth - 1, Path & ((1UL << (2 * (Depth - 1))) - 1UL));
	/// <summary>
	/// Strict: a key of equal depth is never its own ancestor. At depth 0 the mask is zero, so a
	/// root key with Path 0 is an ancestor of every deeper key on the same face.
	/// </summary>
	public bool IsAncestorOf(ChunkKey other) { if (other.Face != Face || other.Depth <= Depth) return false; ulong mask = Depth == 0 ? 0UL : ((1UL << (2 * Depth)) - 1UL); return (other.Path & mask) == Path; }
	public string Id {
		get
		{
			// The capacity leaves room for a two-digit face and the dash ahead of one digit per
			// level.
			var sb = new System.Text.StringBuilder(4 + Depth);
			sb.Append(Face).Append('-');
			// Digits are written from level 0 upward, so the leftmost digit is the coarsest split.
			for (int i = 0; i < Depth; i++) sb.Append((char)('0' + ChildIndexAt(i)));
			return sb.ToString();
		}
	}
	/// <summary>
	/// Inverse of Id. Every character after the dash is one level, so "5-" parses as a root key and
	/// "5-0312" as depth 4.
	/// </summary>
	public static bool TryParse(string id, out ChunkKey key)
	{
		key = default;
		if (string.IsNullOrEmpty(id)) return false;
		int dash = id.IndexOf('-');
		// A dash at index 0, or no dash at all, leaves no face digits, so the text is rejected.
		if (dash <= 0 || !int.TryParse(id.Substring(0, dash), out int face) || face < 0 || face >= 20) return false;
		int depth = id.Length - dash - 1;
		if (depth > MaxDepth) return false;
		ulong path = 0;
		for (int i = 0; i < depth; i++) { int c = id[dash + 1 + i] - '0'; if (c < 0 || c > 3) return false; path |= (ulong)c << (2 * i); }
		key = new ChunkKey(face, depth, path);
		return true;
	}
	// Value equality (Path alone is not unique across faces or depths).
	public bool Equals(ChunkKey other) => Face == other.Face && Depth == other.Depth && Path == other.Path;
	public override bool Equals(object obj) => obj is ChunkKey other && Equals(other);
	public override int GetHashCode() => HashCode.Combine(Face, Depth, Path);
	public static bool operator ==(ChunkKey a, ChunkKey b) => a.Equals(b);
	public static bool operator !=(ChunkKey a, ChunkKey b) => !a.Equals(b);
	public override string ToString() => Id;
}

// Continuous 20-face, quadtree-refined world sampled directly from a unit
// direction. Adjacent faces use identical edge vertices; chunk boundaries line
// up by construction.
public static class IcoSphere
{
	public const double BaseEdge = 1.0514622242382672;
	private const double QueryBoundaryEpsilon = 1e-12;
	private static readonly Vec3d[] Vertices;
	private static readonly int[] Faces;
	public static IReadOnlyList<Vec3d> CornerDirections => Vertices;
	static IcoSphere()
	{
		// The twelve corners are the cyclic permutations of (0, ±1, ±phi), with phi the golden
		// ratio. Normalizing them puts them on the unit sphere.
		double phi = (1 + Math.Sqrt(5)) / 2;
		Vertices = new[] { new Vec3d(-1,phi,0),new Vec3d(1,phi,0),new Vec3d(-1,-phi,0),new Vec3d(1,-phi,0),
			new Vec3d(0,-1,phi),new Vec3d(0,1,phi),new Vec3d(0,-1,-phi),new Vec3d(0,1,-phi),
			new Vec3d(phi,0,-1),new Vec3d(phi,0,1),new Vec3d(-phi,0,-1),new Vec3d(-phi,0,1) };
		for (int i = 0; i < Vertices.Length; i++) Vertices[i] = Vertices[i].Normalized();
		Faces = new[] { 0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
			3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
		// Keep every root face counter-clockwise when viewed from outside.
		for (int face = 0; face < 20; face++)
		{
			var a = Vertices[Faces[3 * face]]; var b = Vertices[Faces[3 * face + 1]]; var c = Vertices[Faces[3 * face + 2]];
			// If the triangle's normal points into the sphere, swapping b and c flips the winding.
			// InsideScore depends on this winding to give positive values inside.
			if (Vec3d.Dot(Vec3d.Cross(b - a, c - a), a + b + c) < 0) { int t = Faces[3 * face + 1]; Faces[3 * face + 1] = Faces[3 * face + 2]; Faces[3 * face + 2] = t; }
		}
	}
	public static void FaceCornerIndices(int face, out int a, out int b, out int c) { a = Faces[3 * face]; b = Faces[3 * face + 1]; c = Faces[3 * face + 2]; }
	public static void FaceCorners(int face, out Vec3d a, out Vec3d b, out Vec3d c) { a = Vertices[Faces[3 * face]]; b = Vertices[Faces[3 * face + 1]]; c = Vertices[Faces[3 * face + 2]]; }
	public static void ChildCorners(int child, Vec3d a, Vec3d b, Vec3d c, out Vec3d ca, out Vec3d cb, out Vec3d cc)
	{
		// Midpoints are pushed back onto the unit sphere. Because a + b and b + a give identical
		// doubles, two faces that share an edge compute the same midpoint there. Each child keeps
		// the parent's winding, and any index above 2 takes the centre triangle.
		var midAb = (a + b).Normalized(); var midBc = (b + c).Normalized(); var midCa = (c + a).Normalized();
		switch (child)
		{
			case 0: ca = a; cb = midAb; cc = midCa; break;
			case 1: ca = b; cb = midBc; cc = midAb; break;
			case 2: ca = c; cb = midCa; cc = midBc; break;
			default: ca = midAb; cb = midBc; cc = midCa; break;
		}
	}
	public static void Corners(ChunkKey key, out Vec3d a, out Vec3d b, out Vec3d c)
	{
		FaceCorners(key.Face, out a, out b, out c);
		// Rebuilds the triangle from the root by applying one subdivision per level, so the cost
		// grows with Depth.
		for (int level = 0; level < key.Depth; level++) ChildCorners(key.ChildIndexAt(level), a, b, c, out a, out b, out c);
	}
	public static Vec3d Center(ChunkKey key) { Corners(key, out var a, out var b, out var c); return (a + b + c).Normalized(); }
	// Edge length of a cell at a given refinement depth (depth 0 = a root
	// face); children split each parent edge by two.
	public static double EdgeLength(int depth, double radius) => BaseEdge * radius / (1UL << depth);
	/// <summary>
	/// Solves BaseEdge * radius / 2^d = segments * spacing for d, then rounds and clamps it to
	/// 0..MaxDepth. For example, radius 1000, 16 segments and spacing 1 give log2(65.7) ≈ 6.04, so
	/// depth 6.
	/// </summary>
	public static int DepthForSpacing(double radius, int segments, double spacing)
	{
		double depth = Math.Log(BaseEdge * radius / (segments * spacing), 2.0);
		return Math.Max(0, Math.Min(ChunkKey.MaxDepth, (int)Math.Round(depth)));
	}
	/// <summary>
	/// Takes the smallest of the three signed tests against the edge planes. It is positive only
	/// when p lies on the inner side of all three edges of a counter-clockwise triangle, and higher
	/// values lie farther inside. Locate uses it as a best-match score, so a direction that misses
	/// every triangle slightly still gets the nearest one.
	/// </summary>
	private static double InsideScore(Vec3d p, Vec3d a, Vec3d b, Vec3d c)
	{
		return Math.Min(Vec3d.Dot(Vec3d.Cross(a, b), p), Math.Min(Vec3d.Dot(Vec3d.Cross(b, c), p), Vec3d.Dot(Vec3d.Cross(c, a), p)));
	}
	public static ChunkKey Locate(Vec3d direction, int depth)
	{
		var p = direction.Normalized();
		// Ties keep the lower face index because the comparison is strict, so a direction on a
		// shared edge always resolves the same way.
		int face = 0; double best = double.NegativeInfinity;
		for (int i = 0; i < 20; i++)
		{
			FaceCorners(i, out var a, out var b, out var c); double score = InsideScore(p, a, b, c);
			if (score > best) { best = score; face = i; }
		}
		var key = new ChunkKey(face, 0, 0); FaceCorners(face, out var ra, out var rb, out var rc);
		// A depth of zero or less returns the root face. A depth above MaxDepth makes Child throw.
		for (int level = 0; level < depth; level++)
		{
			// Any finite score replaces negative infinity. The central child 3 is kept only if
			// every score is NaN.
			int childBest = 3; best = double.NegativeInfinity;
			for (int child = 0; child < 4; child++)
			{
				ChildCorners(child, ra, rb, rc, out var a, out var b, out var c); double score = InsideScore(p, a, b, c);
				if (score > best) { best = score; childBest = child; }
			}
			ChildCorners(childBest, ra, rb, rc, out ra, out rb, out rc); key = key.Child(childBest);
		}
		return key;
	}
	// Collect all leaf cells at `depth` whose bounding cap overlaps the query
	// cap. The traversal is deterministic: every face then children 0123.
	public static void Query(Vec3d direction, double angularRadius, int depth, List<ChunkKey> result)
	{
		var p = ValidateQuery(direction, angularRadius, depth, result);
		long candidates = long.MaxValue, nodes = long.MaxValue;
		if (!QueryFaces(p, angularRadius, depth, result, ref candidates, ref nodes)) throw new InvalidOperationException("icosphere_query_capacity");
	}
	/// <summary>
	/// Bounded version. On false, or on an exception, the finally block removes only the entries
	/// this call added, so earlier contents survive. A node budget of 0 fails at once, while a
	/// candidate budget of 0 still succeeds if no leaf overlaps.
	/// </summary>
	public static bool TryQuery(Vec3d direction, double angularRadius, int depth, int maximumCandidates, int maximumVisitedNodes, List<ChunkKey> result)
	{
		var p = ValidateQuery(direction, angularRadius, depth, result);
		if (maximumCandidates < 0) throw new ArgumentOutOfRangeException(nameof(maximumCandidates));
		if (maximumVisitedNodes < 0) throw new ArgumentOutOfRangeException(nameof(maximumVisitedNodes));
		int count = result.Count;
		bool complete = false;
		try
		{
			long candidates = maximumCandidates, nodes = maximumVisitedNodes;
			complete = QueryFaces(p, angularRadius, depth, result, ref candidates, ref nodes);
			return complete;
		}
		finally { if (!complete) result.RemoveRange(count, result.Count - count); }
	}
	private static Vec3d ValidateQuery(Vec3d direction, double angularRadius, int depth, List<ChunkKey> result)
	{
		if (result == null) throw new ArgumentNullException(nameof(result));
		if ((uint)depth > ChunkKey.MaxDepth) throw new ArgumentOutOfRangeException(nameof(depth));
		// Writing the test as !(x >= 0) also rejects NaN, which fails every comparison. The same
		// pattern on the direction rejects zero and NaN lengths.
		if (!(angularRadius >= 0) || double.IsInfinity(angularRadius)) throw new ArgumentOutOfRangeException(nameof(angularRadius));
		double length = direction.LengthSquared; if (!(length > 0) || double.IsInfinity(length)) throw new ArgumentOutOfRangeException(nameof(direction));
		return direction.Normalized();
	}
	private static bool QueryFaces(Vec3d p, double angularRadius, int depth, List<ChunkKey> result, ref long remainingCandidates, ref long remainingNodes)
	{
		// Stops at the first face whose subtree runs out of budget, and passes the failure up.
		for (int face = 0; face < 20; face++) { FaceCorners(face, out var a, out var b, out var c); if (!QueryNode(new ChunkKey(face, 0, 0), a, b, c, p, angularRadius, depth, result, ref remainingCandidates, ref remainingNodes)) return false; }
		return true;
	}
	// Conservative squared distance from the position to each queried leaf,
	// sorted nearest first; the value is 0 whenever the position's direction
	// falls within the leaf's angular bounding cap.
	public static List<(ChunkKey key, double distanceSquared)> QueryNearest(Vec3d position, double angularRadius, int depth)
	{
		var leaves = new List<ChunkKey>();
		Query(position, angularRadius, depth, leaves);
		var result = new List<(ChunkKey key, double distanceSquared)>(leaves.Count);
		// A zero-length position never gets here, because Query rejects it first.
		double distance = position.Length; var direction = position.Normalized();
		foreach (var key in leaves)
		{
			Corners(key, out var a, out var b, out var c);
			var center = (a + b + c).Normalized();
			double capRadius = Math.Max(Vec3d.Angle(center, a), Math.Max(Vec3d.Angle(center, b), Vec3d.Angle(center, c)));
			// The angular gap between the position's direction and the leaf's cap, less a small
			// slack. It is clamped at zero inside the cap.
			double gap = Math.Max(0.0, Vec3d.Angle(direction, center) - capRadius - 1e-10);
			// The gap is capped at a right angle so that sin keeps growing. For example,
			// |position| = 1000 and a gap of 0.01 rad give a chord of about 10 and a value of
			// about 100.
			double chord = distance * Math.Sin(Math.Min(Math.PI * 0.5, gap));
			result.Add((key, chord * chord));
		}
		result.Sort((a, b) => a.distanceSquared.CompareTo(b.distanceSquared));
		return result;
	}
	private static bool QueryNode(ChunkKey key, Vec3d a, Vec3d b, Vec3d c, Vec3d p, double angularRadius, int depth, List<ChunkKey> result, ref long remainingCandidates, ref long remainingNodes)
	{
		// Every call counts as a visited node, including ones that are pruned. A false return
		// means a budget ran out and unwinds the whole traversal.
		if (remainingNodes == 0) return false;
		remainingNodes--;
		var center = (a + b + c).Normalized();
		// The cap is centred on the normalized centroid, with its radius set by the farthest
		// corner. A leaf is pruned when that cap and the query cap cannot touch.
		double capRadius = Math.Max(Vec3d.Angle(center, a), Math.Max(Vec3d.Angle(center, b), Vec3d.Angle(center, c)));
		// Returning true on a prune means "nothing here, keep going", not failure.
		if (Vec3d.Angle(p, center) > angularRadius + capRadius + QueryBoundaryEpsilon) return true;
		if (key.Depth == depth)
		{
			if (remainingCandidates == 0) return false;
			result.Add(key);
			remainingCandidates--;
			return true;
		}
		for (int child = 0; child < 4; child++) { ChildCorners(child, a, b, c, out var ca, out var cb, out var cc); if (!QueryNode(key.Child(child), ca, cb, cc, p, angularRadius, depth, result, ref remainingCandidates, ref remainingNodes)) return false; }
		return true;
	}
	public static double CapRadius(ChunkKey key)
	{
		Corners(key, out var a, out var b, out var c); var center = (a + b + c).Normalized();
		return Math.Max(Vec3d.Angle(center, a), Math.Max(Vec3d.Angle(center, b), Vec3d.Angle(center, c)));
	}
}

// A lake's wet area, resampled on a local tangent-plane grid around the
// coarse hydrology cells it covers.
internal sealed class LakeBasin
{
	/// <summary>
	/// centre, east and north form an orthonormal frame. The grid lies on the tangent plane at
	/// distance radius, in the same units as the planet radius.
	/// </summary>
	private readonly Vec3d centre, east, north;
	private readonly double radius, minX, minY, spacing;
	private readonly int width, height;
	private readonly bool[] wet;
	public Lake Lake { get; }
	internal LakeBasin(BinaryReader reader)
	{
		centre = ReadVector(reader);
		east = ReadVector(reader);
		north = ReadVector(reader);
		radius = reader.ReadDouble();
		minX = reader.ReadDouble();
		minY = reader.ReadDouble();
		spacing = reader.ReadDouble();
		width = reader.ReadInt32();
		height = reader.ReadInt32();
		// Rejects corrupt headers before allocating, limiting the mask to one million cells.
		if (width < 1 || height < 1 || (long)width * height > 1000000 || !(radius > 0) || !(spacing > 0)) throw new InvalidDataException("Invalid lake basin dimensions.");
		if (reader.ReadBoolean()) Lake = new Lake { Id = reader.ReadInt32(), Kind = (LiquidKind)reader.ReadByte(), Class = (WaterBodyClass)reader.ReadByte(), Level = reader.ReadDouble(), Area = reader.ReadDouble(), MaxDepth = reader.ReadDouble(), CellCount = reader.ReadInt32() };
		wet = new bool[width * height];
		// The mask is packed eight cells per byte, least significant bit first, with a partial
		// last byte. Write must keep exactly this field order.
		for (int i = 0; i < wet.Length; i += 8)
		{
			byte packed = reader.ReadByte();
			for (int bit = 0; bit < 8 && i + bit < wet.Length; bit++) wet[i + bit] = (packed & (1 << bit)) != 0;
		}
	}
	internal void Write(BinaryWriter writer)
	{
		WriteVector(writer, centre);
		WriteVector(writer, east);
		WriteVector(writer, north);
		writer.Write(radius);
		writer.Write(minX);
		writer.Write(minY);
		writer.Write(spacing);
		writer.Write(width);
		writer.Write(height);
		writer.Write(Lake != null);
		if (Lake != null)
		{
			writer.Write(Lake.Id);
			writer.Write((byte)Lake.Kind);
			writer.Write((byte)Lake.Class);
			writer.Write(Lake.Level);
			writer.Write(Lake.Area);
			writer.Write(Lake.MaxDepth);
			writer.Write(Lake.CellCount);
		}
		for (int i = 0; i < wet.Length; i += 8)
		{
			byte packed = 0;
			for (int bit = 0; bit < 8 && i + bit < wet.Length; bit++) if (wet[i + bit]) packed |= (byte)(1 << bit);
			writer.Write(packed);
		}
	}
	private static Vec3d ReadVector(BinaryReader reader) => new Vec3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
	private static void WriteVector(BinaryWriter writer, Vec3d vector) { writer.Write(vector.X); writer.Write(vector.Y); writer.Write(vector.Z); }

	public LakeBasin(PlanetTerrain terrain, HydrologyMap map, Lake source, List<int> members)
	{
		radius = terrain.Radius;
		var sum = new Vec3d();
		foreach (int id in members) sum += map.CellDirection(id);
		centre = sum.Normalized();
		// The reference axis switches to X when centre is near the Y axis, so the cross product
		// never collapses.
		east = Vec3d.Cross(Math.Abs(centre.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1, 0, 0), centre).Normalized();
		north = Vec3d.Cross(centre, east);
		double lowX = double.MaxValue, highX = double.MinValue, lowY = double.MaxValue, highY = double.MinValue;
		// Projects every member cell to get the footprint's bounding box on the tangent plane.
		foreach (int id in members) { Project(map.CellDirection(id), out double px, out double py); lowX = Math.Min(lowX, px); highX = Math.Max(highX, px); lowY = Math.Min(lowY, py); highY = Math.Max(highY, py); }
		double pad = 2 * map.CellSpacing;
		minX = lowX - pad; minY = lowY - pad;
		double widthMeters = highX - lowX + 2 * pad, heightMeters = highY - lowY + 2 * pad;
		// Spacing is at least 8 and at least an eighth of a coarse cell, and large enough to keep
		// the grid near 65536 cells. For example, 4000 by 2000 gives sqrt(8e6 / 65536) ≈ 11.05, so
		// a 364 by 183 grid.
		spacing = Math.Max(Math.Max(8, map.CellSpacing / 8.0), Math.Sqrt(widthMeters * heightMeters / 65536.0));
		width = (int)Math.Ceiling(widthMeters / spacing) + 1; height = (int)Math.Ceiling(heightMeters / spacing) + 1;
		var ground = new float[width * height]; var spill = new float[ground.Length]; var visited = new bool[ground.Length];
		wet = new bool[ground.Length];
		var queue = new StandingWater.MinHeap(1024);
		int low = -1; double lowest = double.MaxValue;
		for (int y = 0; y < height; y++)
		{
			for (int x = 0; x < width; x++)
			{
				int i = y * width + x; var direction = Direction(x, y); ground[i] = (float)terrain.Height(direction);
				// Border cells drain off the grid, so each is seeded with its own ground as its
				// spill level.
				bool edge = x == 0 || y == 0 || x == width - 1 || y == height - 1; if (edge) { visited[i] = true; spill[i] = ground[i]; queue.Push(ground[i], i); }
			}
		}
		foreach (int id in members)
		{
			Project(map.CellDirection(id), out double px, out double py); int cx = (int)Math.Round((px - minX) / spacing), cy = (int)Math.Round((py - minY) / spacing);
			// The flood seed is the lowest ground within two grid steps of any member cell. The
			// padding keeps these windows inside the grid.
			for (int y = Math.Max(0, cy - 2); y <= Math.Min(height - 1, cy + 2); y++) for (int x = Math.Max(0, cx - 2); x <= Math.Min(width - 1, cx + 2); x++)
			{ int i = y * width + x; if (ground[i] < lowest) { lowest = ground[i]; low = i; } }
		}
		while (queue.Count > 0)
		{
			queue.Pop(out float spillLevel, out int cell); int x = cell % width, y = cell / width;
			// Each reached neighbour's spill is the higher of the level it came from and its own
			// ground. When the heap pops lowest first, spill is the water level at which that cell
			// drains to the border.
			void Pass(int nx, int ny) { if (nx < 0 || ny < 0 || nx >= width || ny >= height) return; int i = ny * width + nx; if (visited[i]) return; visited[i] = true; spill[i] = Math.Max(spillLevel, ground[i]); queue.Push(spill[i], i); }
			Pass(x - 1, y); Pass(x + 1, y); Pass(x, y - 1); Pass(x, y + 1);
		}
		// With no seed, for example when members is empty, Lake stays null and the mask stays dry.
		if (low < 0) return;
		// The surface is 0.1 below both the source level and the seed's spill level, so the water
		// cannot overtop the basin rim. For example, a level of 105, a spill of 103.4 and lowest
		// ground of 101 give a surface of 103.3 and a depth of 2.3.
		double surface = Math.Min(source.Level, spill[low]) - 0.1;
		if (surface - lowest < 0.25) return;
		// A 4-connected breadth-first fill from the seed over cells whose ground lies below the
		// surface. The depth check above guarantees that the seed itself qualifies.
		var flood = new Queue<int>(); flood.Enqueue(low); wet[low] = true; int cells = 0;
		while (flood.Count > 0)
		{
			int cell = flood.Dequeue(), x = cell % width, y = cell / width; cells++;
			void Flow(int nx, int ny) { if (nx < 0 || ny < 0 || nx >= width || ny >= height) return; int i = ny * width + nx; if (wet[i] || ground[i] >= surface) return; wet[i] = true; flood.Enqueue(i); }
			Flow(x - 1, y); Flow(x + 1, y); Flow(x, y - 1); Flow(x, y + 1);
		}
		Lake = new Lake { Id = source.Id, Kind = source.Kind, Class = source.Class, Level = surface, Area = cells * spacing * spacing, MaxDepth = surface - lowest, CellCount = cells };
	}

	public bool Contains(PlanetTerrain terrain, Vec3d direction, double groundHeight)
	{
		// A direction in the opposite hemisphere would make Project divide by a non-positive dot,
		// so it is rejected first.
		if (Lake == null || groundHeight >= Lake.Level || Vec3d.Dot(direction, centre) <= 0) return false;
		Project(direction, out double px, out double py); int x = (int)Math.Round((px - minX) / spacing), y = (int)Math.Round((py - minY) / spacing);
		if (x < 0 || y < 0 || x >= width || y >= height) return false; if (wet[y * width + x]) return true;
		// Near the mask's edge, a dry cell still counts if a wet neighbour can be reached along
		// seven interior samples that all stay below the lake level. This keeps water out of areas
		// behind a ridge.
		for (int yy = Math.Max(0, y - 1); yy <= Math.Min(height - 1, y + 1); yy++) for (int xx = Math.Max(0, x - 1); xx <= Math.Min(width - 1, x + 1); xx++)
		{
			if (!wet[yy * width + xx]) continue; var target = Direction(xx, yy); bool clear = true;
			for (int step = 1; step < 8; step++) if (terrain.Height((direction * (8 - step) + target * step).Normalized()) >= Lake.Level) { clear = false; break; }
			if (clear) return true;
		}
		return false;
	}

	/// <summary>
	/// Inverse of Project: places the grid point on the tangent plane, then normalizes it back to a
	/// direction.
	/// </summary>
	private Vec3d Direction(int x, int y) => (centre * radius + east * (minX + x * spacing) + north * (minY + y * spacing)).Normalized();
	private void Project(Vec3d direction, out double x, out double y)
	{
		// Gnomonic projection: scales the direction so it meets the tangent plane at distance
		// radius from the origin.
		double scale = radius / Vec3d.Dot(direction, centre);
		x = Vec3d.Dot(direction, east) * scale; y = Vec3d.Dot(direction, north) * scale;
	}
}
/// <summary>
/// Optional per-species data for LocalMob. The field defaults match the fallbacks LocalMob uses
/// when no species is given.
/// </summary>
public sealed class LocalMobSpecies
{
	public string Id;
	public string Body;
	public double Weight = 1d;
	public CreatureHabitatProfile Habitat = CreatureHabitatProfile.Land;
	public float Speed = 0.9f;
}

public readonly struct MobObserver
{
	public readonly Vec3d Position;
	public readonly double Radius;
	public readonly int Id;
	public MobObserver(Vec3d position, double radius, int id = 0) { Position = position; Radius = radius; Id = id; }
}

/// <summary>
/// Three states: idle, chasing (TargetId set) and returning. Every distance is compared squared
/// against squared constants.
/// </summary>
public sealed class LocalMobAggro
{
	public const double PullDistance = 10, TargetReleaseDistance = 30, HomeLeashDistance = 60;
	public const float MaximumChaseSpeed = 5f, ReturnSpeed = 5.5f;
	public int? TargetId { get; private set; }
	public bool Returning { get; private set; }
	public bool Update(Vec3d position, Vec3d home, IReadOnlyList<MobObserver> observers, out Vec3d target)
	{
		target = home; double distanceFromHome = (position - home).LengthSquared;
		if (Returning)
		{
			// Stays in the returning state until within 8 of home, and reports no target even on
			// the call where it arrives. The next call may pick up a target again.
			if (distanceFromHome <= 8 * 8) Returning = false;
			return false;
		}
		if (TargetId.HasValue)
		{
			// The chase continues only if an observer with the target's Id is still present, the
			// mob is within the home leash, and that observer is within release distance.
			// Otherwise the target is dropped and the mob heads home.
			foreach (var observer in observers) if (observer.Id == TargetId.Value && distanceFromHome < HomeLeashDistance * HomeLeashDistance && (observer.Position - position).LengthSquared < TargetReleaseDistance * TargetReleaseDistance)
			{ target = observer.Position; return true; }
			TargetId = null; Returning = true; return false;
		}
		double nearest = PullDistance * PullDistance;
		// The leash is checked before any pick-up, so a mob far from home never acquires a target.
		if (distanceFromHome >= HomeLeashDistance * HomeLeashDistance) { Returning = true; return false; }
		foreach (var observer in observers)
		{
			// Picks the closest observer strictly inside the pull distance, and ties keep the
			// earlier observer. For example, observers at distances 6 and 9 select the one at 6.
			double distance = (observer.Position - position).LengthSquared; if (distance >= nearest) continue;
			nearest = distance; TargetId = observer.Id; target = observer.Position;
		}
		return TargetId.HasValue;
	}
}

// Deterministic surface motion for an ambient mob, expressed as unit
// directions around its home.
public readonly struct LocalMob
{
	private readonly LocalMobSpecies Species;
	public readonly Guid Id;
	public readonly string Kind;
	public readonly Vec3d Home, Forward;
	public readonly double PlanetRadius, Phase;
	internal LocalMob(Guid id, string kind, Vec3d home, Vec3d forward, double radius, double phase, LocalMobSpecies species = null)
	{
		Id = id; Kind = kind; Home = home; Forward = forward; PlanetRadius = radius; Phase = phase; Species = species;
	}
	/// <summary>
	/// Without a species, the body comes from Kind. Hostile always follows Kind alone.
	/// </summary>
	public string Body => Species?.Body ?? (Kind == "Skeleton" ? "polytope_skeleton" : Kind == "Goat" ? "ursa_goat" : "ursa_sheep");
	public bool Hostile => Kind == "Skeleton";
	public CreatureHabitatProfile Habitat => Species?.Habitat ?? CreatureHabitatProfile.Land;
	public float Speed => Species?.Speed ?? 0.9f;

	// A triangular circuit of radius 8 around home: each 24-second leg walks
	// for 16 seconds, then turns in place.
	public Vec3d DirectionAt(double seconds, out Vec3d facing)
	{
		if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
		// right is perpendicular to Home and Forward. Together they span the plane used to place
		// the three corners.
		var right = Vec3d.Cross(Home, Forward).Normalized();
		// 72 seconds is three 24-second legs, and Phase staggers mobs that share a home.
		double t = (seconds + Phase) % 72.0;
		// For example, seconds = 50 with Phase 0 gives leg 2, 2 seconds in, so the mob moves from
		// corner 2 toward corner 0 at blend 0.125.
		int start = (int)(t / 24.0); double turning = t - start * 24.0;
		var from = Corner(start, right); var to = Corner((start + 1) % 3, right);
		// The blend saturates after 16 seconds, so the mob stays at the corner for the rest of the
		// leg.
		double blend = Math.Min(1.0, turning / 16.0);
		var direction = (from * (1 - blend) + to * blend).Normalized();
		facing = (to - from).Normalized();
		// After walking 16 s, the mob holds at the corner and turns at a steady rate, which
		// reaches the next leg's direction by the end of the leg.
		if (turning > 16.0)
		{
			var next = (Corner((start + 2) % 3, right) - to).Normalized();
			double turn = Vec3d.Angle(facing, next) * (turning - 16.0) / 8.0;
			// Rotates facing about the surface normal by the angle so far. The angle grows
			// linearly from 0 at 16 seconds to the full angle at 24 seconds.
			facing = (facing * Math.Cos(turn) + Vec3d.Cross(direction, facing).Normalized() * Math.Sin(turn)).Normalized();
		}
		return direction;
	}
	private Vec3d Corner(int index, Vec3d right)
	{
		double angle = index * Math.PI * 2 / 3;
		// Corners sit at 0, 120 and 240 degrees around home. Dividing 8 by PlanetRadius turns 8
		// distance units into an offset on the unit sphere.
		return (Home + (Forward * Math.Cos(angle) + right * Math.Sin(angle)) * (8.0 / PlanetRadius)).Normalized();
	}
}
