/*
 * Instantiates a chest prefab at the position and rotation from a spawn order's entity data, then
 * names the instance after its world entity id and the prefab.
 */
using forever.Networking.Types;
using forever.Terrain.Unity;
using UnityEngine;

/// <summary>Places a storage chest ("Apfelbox") at the pose of its spawn order.</summary>
public static class ChestSpawner
{
    public static void SpawnChest(GameObject prefab, SpawnObjectData spawnObjectData, out GameObject chest)
    {
        var data = spawnObjectData.NetEntityData;
        // Only the position is shifted into floating-origin local space; the rotation is used as
        // received, in x, y, z, w order.
        chest = Object.Instantiate(prefab, FloatingOrigin.ToLocal(new Vector3(data.positionX, data.positionY, data.positionZ)),
            new Quaternion(data.rotationX, data.rotationY, data.rotationZ, data.rotationW));
        chest.name = spawnObjectData.WorldEntityId + "-" + prefab.name;
    }
}
