/*
 * Fills a slider from 0 to 10, adding 1 whenever more than 1/30 second has built up, so in about a
 * third of a second. Once full, it raises OnPreLoadingComplete on every Update that follows.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Provides loading fractions to simple_loop.
/// </summary>
public class PreLoading: MonoBehaviour
{
    // Event to notify loading has been completed
    public delegate void OnPreLoading();
    public static event OnPreLoading OnPreLoadingComplete;

    [SerializeField]
    public Slider slider;

    private float tickTime;

    private void Start()
    {
        slider.minValue = 0f;
        slider.maxValue = 10f;
    }

    private void Update()
    {
        tickTime += Time.deltaTime;

        if (slider.value < slider.maxValue)
        {
            if (tickTime > 0.03333f)
            {
                slider.value += 1f;
                tickTime = 0f;
            }
        }

        if (slider.value >= slider.maxValue)
            OnPreLoadingComplete();
    }
}
