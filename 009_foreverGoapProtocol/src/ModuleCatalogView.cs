/*
 * Writes and reads lists of module catalogs through BinaryWriter and BinaryReader, and checks the
 * same limits in both directions. WriteAll and ReadAll loop over catalogs and hand each one to the
 * private Write or Read. Within a catalog, each module is laid out as id, kind, bounds, solids,
 * three face lists, then a tag byte that selects a composition payload or an asset payload. Read
 * consumes fields in exactly the order Write emits them, so any layout change has to be made in
 * both methods. Every validation failure is reported as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace forever.Goap.Protocol {
/// <summary>
/// The client's renderable module vocabulary. A catalog carries 1..64 modules and is
/// keyed by a 64-digit lowercase hex hash. Each module's visual is either a composition
/// or an asset reference.
/// </summary>
public sealed class ModuleCatalogView {
    /// <summary>
    /// Both sides use these limits, so a catalog the writer accepts stays within what the reader
    /// checks; MaxText caps every validated string at 192 characters.
    /// </summary>
    public const int MaxCatalogs = 4;
    public const int MaxModules = 64;
    public const int MaxSolids = 32;
    public const int MaxFaces = 32;
    private const int MaxText = 192;

    /// <summary>
    /// The catalog count is checked and written before any catalog is validated. Each catalog then
    /// validates its own contents inside Write.
    /// </summary>
    internal static void WriteAll(BinaryWriter w, List<ModuleCatalogView> catalogs) {
        if (catalogs.Count > MaxCatalogs) throw new InvalidDataException("Too many module catalogs.");
        w.Write(catalogs.Count);
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (ModuleCatalogView c in catalogs) {
            // The key joins Id and Hash, so one Id may appear with different hashes. Because a
            // valid Hash is exactly 64 hex characters at the end of the key, an Id containing '|'
            // cannot make two distinct pairs collide.
            if (!seen.Add(c.Id + "|" + c.Hash)) throw new InvalidDataException("Duplicate module catalog.");
            c.Write(w);
        }
    }

    internal static List<ModuleCatalogView> ReadAll(BinaryReader r) {
        // Count takes max before min, so the reader accepts between 1 and 4 catalogs.
        int count = Count(r, MaxCatalogs, 1);
        List<ModuleCatalogView> catalogs = new List<ModuleCatalogView>(count);
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < count; index++) {
            ModuleCatalogView c = Read(r);
            if (!seen.Add(c.Id + "|" + c.Hash)) throw new InvalidDataException("Duplicate module catalog.");
            catalogs.Add(c);
        }
        return catalogs;
    }

    private void Write(BinaryWriter w) {
        Text(Id);
        Hash64(Hash);
        // A catalog must hold 1 to 64 modules.
        if (Modules.Count == 0 || Modules.Count > MaxModules) throw new InvalidDataException("Invalid module count.");
        w.Write(Id);
        w.Write(Hash);
        w.Write(Modules.Count);
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (ModuleView module in Modules) {
            Text(module.Id);
            Text(module.Kind);
            if (!seen.Add(module.Id)) throw new InvalidDataException("Duplicate module.");
            // An empty string means the visual kind is absent. Exactly one must be present: both
            // empty or both set throws.
            bool composed = module.VisualComposition.Length != 0;
            bool asset = module.VisualAsset.Length != 0;
            if (composed == asset) throw new InvalidDataException("Module visual must be a composition or an asset.");
            if (module.Solids.Count == 0 || module.Solids.Count > MaxSolids) throw new InvalidDataException("Invalid module solids.");
            w.Write(module.Id);
            w.Write(module.Kind);
            AgentProtocol.WriteVec(w, module.BoundsMin);
            AgentProtocol.WriteVec(w, module.BoundsMax);
            w.Write(module.Solids.Count);
            foreach (ModuleSolidView solid in module.Solids) {
                Text(solid.Id);
                w.Write(solid.Id);
                AgentProtocol.WriteVec(w, solid.Center);
                AgentProtocol.WriteVec(w, solid.Size);
                w.Write(solid.RotationX); w.Write(solid.RotationY);
                w.Write(solid.RotationZ); w.Write(solid.RotationW);
            }
            WriteFaces(w, module.TerrainFaces);
            WriteFaces(w, module.ModuleFaces);
            WriteFaces(w, module.HostFaces);
            // Tag 1 means a composition name follows, and tag 2 means asset fields follow. Read
            // switches on the same values.
            w.Write((byte)(composed ? 1 : 2));
            if (composed) {
                Text(module.VisualComposition);
                w.Write(module.VisualComposition);
            } else {
                // On the asset path, the manifest, prefab and mesh must also be valid text, the
                // texture must be a 64-digit lowercase hex hash, and the vertex count must be
                // positive.
                Text(module.VisualAsset); Text(module.VisualManifest); Text(module.VisualPrefab);
                Text(module.VisualMesh); Hash64(module.VisualTexture);
                if (module.VisualVertices <= 0) throw new InvalidDataException("Invalid module visual.");
                w.Write(module.VisualAsset); w.Write(module.VisualManifest);
                w.Write(module.VisualPrefab); w.Write(module.VisualMesh);
                w.Write(module.VisualTexture); w.Write(module.VisualVertices);
                AgentProtocol.WriteVec(w, module.VisualCenter); AgentProtocol.WriteVec(w, module.VisualSize);
            }
        }
    }

    /// <summary>
    /// Each string is validated as soon as it is read, so malformed input fails at the first bad
    /// field rather than after the whole catalog is built.
    /// </summary>
    private static ModuleCatalogView Read(BinaryReader r) {
        ModuleCatalogView c = new ModuleCatalogView {
            Id = Text(r.ReadString()),
            Hash = Hash64(r.ReadString())
        };
        int count = Count(r, MaxModules, 1);
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < count; index++) {
            // Object initializers run in textual order, so Id is read before Kind, matching the
            // write order.
            ModuleView module = new ModuleView { Id = Text(r.ReadString()), Kind = Text(r.ReadString()) };
            if (!seen.Add(module.Id)) throw new InvalidDataException("Duplicate module.");
            module.BoundsMin = AgentProtocol.ReadVec(r);
            module.BoundsMax = AgentProtocol.ReadVec(r);
            // Every module needs 1 to 32 solids. A solid is read as id, center, size, then four
            // rotation doubles in X, Y, Z, W order.
            int solids = Count(r, MaxSolids, 1);
            for (int solid = 0; solid < solids; solid++)
                module.Solids.Add(new ModuleSolidView {
                    Id = Text(r.ReadString()), Center = AgentProtocol.ReadVec(r), Size = AgentProtocol.ReadVec(r),
                    RotationX = r.ReadDouble(), RotationY = r.ReadDouble(), RotationZ = r.ReadDouble(), RotationW = r.ReadDouble()
                });
            module.TerrainFaces = ReadFaces(r);
            module.ModuleFaces = ReadFaces(r);
            module.HostFaces = ReadFaces(r);
            // Any tag other than 1 or 2 rejects the whole stream.
            switch (r.ReadByte()) {
                case 1:
                    module.VisualComposition = Text(r.ReadString());
                    break;
                case 2:
                    module.VisualAsset = Text(r.ReadString());
                    module.VisualManifest = Text(r.ReadString());
                    module.VisualPrefab = Text(r.ReadString());
                    module.VisualMesh = Text(r.ReadString());
                    module.VisualTexture = Hash64(r.ReadString());
                    module.VisualVertices = r.ReadInt32();
                    if (module.VisualVertices <= 0) throw new InvalidDataException("Invalid module visual.");
                    module.VisualCenter = AgentProtocol.ReadVec(r);
                    module.VisualSize = AgentProtocol.ReadVec(r);
                    break;
                default: throw new InvalidDataException("Invalid module visual.");
            }
            c.Modules.Add(module);
        }
        return c;
    }

    /// <summary>
    /// Face lists may be empty, unlike solids, and hold at most 32 entries. Each entry is a solid
    /// name and a face name.
    /// </summary>
    private static void WriteFaces(BinaryWriter w, List<ModuleFaceView> faces) {
        if (faces.Count > MaxFaces) throw new InvalidDataException("Invalid module faces.");
        w.Write(faces.Count);
        foreach (ModuleFaceView f in faces) { Text(f.Solid); Text(f.Face); w.Write(f.Solid); w.Write(f.Face); }
    }

    private static List<ModuleFaceView> ReadFaces(BinaryReader r) {
        int count = Count(r, MaxFaces, 0);
        List<ModuleFaceView> faces = new List<ModuleFaceView>(count);
        for (int index = 0; index < count; index++)
            faces.Add(new ModuleFaceView { Solid = Text(r.ReadString()), Face = Text(r.ReadString()) });
        return faces;
    }

    /// <summary>
    /// Arguments are max then min. For example, Count(r, MaxSolids, 1) accepts 1 to 32, and a
    /// stored 0 or 33 throws with the value in the message.
    /// </summary>
    private static int Count(BinaryReader r, int max, int min) {
        int value = r.ReadInt32();
        if (value < min || value > max) throw new InvalidDataException("Invalid module catalog count " + value + ".");
        return value;
    }

    /// <summary>
    /// Rejects null, empty, over-192-character values and values with leading or trailing
    /// whitespace; " wall" fails because Trim changes it. The value is returned so reads can be
    /// wrapped inline.
    /// </summary>
    private static string Text(string value) {
        if (string.IsNullOrEmpty(value) || value.Length > MaxText || value.Trim() != value)
            throw new InvalidDataException("Invalid module catalog text.");
        return value;
    }
    /// <summary>
    /// Requires exactly 64 characters, each 0-9 or a-f. An uppercase 'A' is rejected.
    /// </summary>
    private static string Hash64(string hash) {
        if (hash == null || hash.Length != 64) throw new InvalidDataException("Invalid module catalog hash.");
        foreach (char c in hash)
            if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) throw new InvalidDataException("Invalid module catalog hash.");
        return hash;
    }
    /// <summary>
    /// With these empty defaults, a newly created catalog fails Write's text checks until Id and
    /// Hash are set.
    /// </summary>
    public string Id = "", Hash = "";
    public List<ModuleView> Modules = new List<ModuleView>();
}
}
