/*
 * Polls the adapter about every five seconds of frame time from a scene component, caches the
 * result for other code through the static instance, and logs only when the season changes.
 */
using UnityEngine;

namespace WorldCataclysms.Seasons;

public sealed class SeasonManager : MonoBehaviour
{
    private float _refreshTimer;

    public static SeasonManager? Instance { get; private set; }
    public WorldSeason CurrentSeason { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        _refreshTimer += Time.deltaTime;

        if (_refreshTimer < 5f)
        {
            return;
        }

        // Resetting to zero rather than subtracting drops any overshoot past five seconds.
        _refreshTimer = 0f;

        var newSeason = SeasonalityAdapter.GetCurrentSeason();
        if (newSeason != CurrentSeason)
        {
            CurrentSeason = newSeason;

            if (Plugin.Instance != null)
            {
                Plugin.Log.LogInfo($"Estación detectada: {CurrentSeason}");
            }
        }
    }
}
