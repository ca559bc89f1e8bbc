/*
 * Plain data classes that describe a module: its bounds, the solids it is built from, lists of
 * faces named by solid and face, and visual asset details. They hold no logic.
 */
using System.Collections.Generic;
namespace forever.Goap.Protocol {
  public sealed class ModuleSolidView {
    public string Id = "";
    public Vec3 Center;
    public Vec3 Size;
    /// <summary>
    /// X, Y and Z default to zero and W to one, which is the identity rotation when the four values
    /// are read as a quaternion.
    /// </summary>
    public double RotationX, RotationY, RotationZ, RotationW = 1;
  }
  public sealed class ModuleFaceView {
    public string Solid = "", Face = "";
  }
  public sealed class ModuleView {
    public string Id = "", Kind = "";
    public Vec3 BoundsMin, BoundsMax;
    public List<ModuleSolidView> Solids = new List<ModuleSolidView>();
    public List<ModuleFaceView> TerrainFaces = new List<ModuleFaceView>();
    public List<ModuleFaceView> ModuleFaces = new List<ModuleFaceView>();
    public List<ModuleFaceView> HostFaces = new List<ModuleFaceView>();
    public int VisualVertices;
    public Vec3 VisualCenter, VisualSize;
    public string VisualComposition = "", VisualAsset = "", VisualManifest = "";
    public string VisualPrefab = "", VisualMesh = "", VisualTexture = "";
  }
}
