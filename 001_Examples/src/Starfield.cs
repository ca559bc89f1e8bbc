/*
 * Draws a starfield with GPU instancing. Start places batches1k groups of 1000 stars at random
 * points in a shell around a radius-10000 sphere. Each Update turns the whole set about OrbitAxis
 * and rebuilds one matrix list per group, and RenderBatches draws each list with a material taken
 * in turn.
 */
using System;
using System.Collections.Generic;
using forever.Terrain;
using forever.Terrain.Unity;
using UnityEngine;

public class Starfield : MonoBehaviour
{
    public int batches1k = 1;
    public Mesh mesh;
    public Material[] materials;
    public float scaleMin;
    public float scaleMax;
    public Vector3 OrbitAxis;
    public float OrbitSpeed;
    struct TransformStruct
    {
        public Vector3 position;
        public Vector3 scale;
    }

    /// <summary>
    /// persistentTransforms holds the fixed star data, batches the matrices rebuilt each frame (one
    /// list per group), and rotation the accumulated orbit.
    /// </summary>
    private readonly List<List<TransformStruct>> persistentTransforms = new List<List<TransformStruct>>();
    private readonly List<List<Matrix4x4>> batches = new List<List<Matrix4x4>>();
    private Quaternion rotation = Quaternion.identity;

    void Start()
    {
        // Without instancing support the component disables itself, so Update never draws.
        if (!SystemInfo.supportsInstancing)
        {
            enabled = false;
        }
        else CreatePersistentTransforms();
    }

    void Update()
    {
        CreateBatches(Time.deltaTime);
        RenderBatches();
    }

    private void CreatePersistentTransforms()
    {
        persistentTransforms.Clear();
        batches.Clear();
        rotation = Quaternion.identity;
        for (int i = 0; i < batches1k; i++)
        {
            persistentTransforms.Add(new List<TransformStruct>(1000));
            // Each group keeps 1000 transforms but only 999 matrix slots, for stars 1 to 999, so
            // star 0 of a group is not drawn. 999 stays below the 1023-instance limit of one
            // DrawMeshInstanced call.
            batches.Add(new List<Matrix4x4>(999));
            for (int j = 0; j < 1000; j++)
            {
                var t = new TransformStruct
                {
                    position = RandomStarPosition(Vector3.zero, 10000),
                    scale = new Vector3(UnityEngine.Random.Range(scaleMin, scaleMax),
                        UnityEngine.Random.Range(scaleMin, scaleMax),
                        UnityEngine.Random.Range(scaleMin, scaleMax))
                };
                persistentTransforms[i].Add(t);
                if (j > 0) batches[i].Add(Matrix4x4.identity);
            }
        }
    }

    private void CreateBatches(float deltaTime)
    {
        // The starfield is a sky object. Keep its render position local to
        // the camera origin while preserving the stored world directions.
        Vector3 skyOrigin = FloatingOrigin.ToLocal(global::forever.Terrain.Vec3d.Zero);
        // Euler takes degrees, so OrbitSpeed is degrees per second about OrbitAxis; for example,
        // axis (0,1,0) with speed 2 turns the sky 2 degrees per second. Normalizing limits the
        // drift from repeated multiplication.
        rotation = Quaternion.Euler(OrbitAxis * OrbitSpeed * deltaTime) * rotation;
        Quaternion normalized = rotation.normalized;
        for (int i = 0; i < persistentTransforms.Count; i++)
        {
            for (int j = 1; j < 1000; j++)
            {
                // Both the stored position and the star's own orientation are rotated, then offset
                // by skyOrigin.
                batches[i][j - 1] = Matrix4x4.TRS(
                    skyOrigin + normalized * persistentTransforms[i][j].position,
                    normalized, persistentTransforms[i][j].scale);
            }
        }
    }
    
    private void RenderBatches()
    {
        int index = 0;
        // Groups cycle through the first three materials (or fewer if fewer are assigned).
        int maxMaterials = Mathf.Min(3, materials.Length);

        foreach (var batch in batches)
        {
            Graphics.DrawMeshInstanced(mesh, 0, materials[index], batch);
            index++;
            if (index >= maxMaterials) index = 0;
        }
    }

    Vector3 RandomStarPosition(Vector3 center, float radius)
    {
        Vector3 pos = SphereMath.RandomSphereSurfacePosition(center, radius);

        // Pushes the point 100 units further out along its direction, then picks a random spot up
        // to 150 beyond that. For a point 10000 from the origin, the star lands 10100 to 10250
        // from the origin.
        Vector3 min = pos + pos.normalized * 100.0f;
        Vector3 max = min + pos.normalized * 150.0f;

        float c = UnityEngine.Random.Range(0.0f, 1.0f);
        Vector3 starPosition = ((1.0f - c) * min) + c * max;

        return starPosition;

    }
}
