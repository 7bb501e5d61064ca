// Stand-in for the Perfect Look At asset's component: a head-look weight that blends in over time; no bones are turned.
using UnityEngine;

public class PerfectLookAt : MonoBehaviour
{
    float weight;
    float blendFrom;
    float blendStart;
    float blendSeconds;

    public float GetLookAtWeight() => IsInTransition() ? Mathf.Lerp(blendFrom, 1f, (Time.time - blendStart) / blendSeconds) : weight;

    public void SetLookAtWeight(float _weight)
    {
        weight = Mathf.Clamp01(_weight);
        blendSeconds = 0f;
    }

    public bool IsInTransition() => blendSeconds > 0f && Time.time - blendStart < blendSeconds;

    /// <summary>Blends the weight up to 1 over the given seconds (at once when not blending).</summary>
    public void EnablePerfectLookat(float _seconds, bool _blend)
    {
        blendFrom = GetLookAtWeight();
        weight = 1f;
        blendStart = Time.time;
        blendSeconds = _blend ? Mathf.Max(0f, _seconds) : 0f;
    }
}
