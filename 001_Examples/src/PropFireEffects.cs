using UnityEngine;

/// <summary>
/// The client-side flame of campfire and torch props: a particle fire and a flickering point light
/// above the prop, attached once per object.
/// </summary>
public static class PropFireEffects
{
    const string Name = "PropFire";

    public static void Attach(GameObject prop, bool campfire, int seed)
    {
        if (prop == null || prop.transform.Find(Name) != null) return;
        // The flame sits on top of the prop's drawn bounds: above the logs, or at the torch head.
        Vector3 top = prop.transform.position + prop.transform.up * (campfire ? 0.25f : 0.6f);
        bool found = false; Bounds bounds = default;
        foreach (var renderer in prop.GetComponentsInChildren<Renderer>(true))
        { if (!found) bounds = renderer.bounds; else bounds.Encapsulate(renderer.bounds); found = true; }
        if (found) top = campfire ? bounds.center - prop.transform.up * (bounds.extents.y * 0.5f) : bounds.center + prop.transform.up * bounds.extents.y;

        var fire = new GameObject(Name);
        fire.transform.SetParent(prop.transform, false);
        fire.transform.position = top;
        var particles = fire.AddComponent<ParticleSystem>();
        var main = particles.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = campfire ? 0.9f : 0.5f;
        main.startSize = campfire ? 0.45f : 0.12f;
        main.startSpeed = campfire ? 0.8f : 0.4f;
        main.startColor = new Color(1f, 0.55f, 0.15f);
        particles.emission.rateOverTime = campfire ? 30f : 14f;
        particles.shape.shapeType = ParticleSystemShapeType.Box;
        particles.shape.scale = campfire ? new Vector3(0.5f, 0.05f, 0.5f) : new Vector3(0.06f, 0.02f, 0.06f);
        var fade = new Gradient();
        fade.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.75f, 0.3f), 0f), new GradientColorKey(new Color(0.8f, 0.15f, 0.05f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        particles.colorOverLifetime.enabled = true;
        particles.colorOverLifetime.color = fade;
        particles.Play();

        var light = fire.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.6f, 0.25f);
        light.range = campfire ? 8f : 5f;
        var flicker = fire.AddComponent<PropFireFlicker>();
        flicker.Base = campfire ? 1.6f : 1.1f;
        flicker.Phase = (seed & 0xFFFF) * 0.01f;
    }
}

/// <summary>Varies the fire light's intensity; the phase keeps neighbouring fires out of step.</summary>
public sealed class PropFireFlicker : MonoBehaviour
{
    public float Base = 1f, Phase;
    Light fireLight;

    void Update()
    {
        if (fireLight == null && (fireLight = GetComponent<Light>()) == null) return;
        float t = Time.time + Phase;
        fireLight.intensity = Base * (0.85f + 0.15f * Mathf.Sin(t * 11f) * Mathf.Sin(t * 7.3f + 1.7f));
    }
}
