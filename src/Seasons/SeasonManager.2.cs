/*
 * Keeps the detected world season on a Unity component that registers itself as the shared
 * instance in Awake, then every five seconds of accumulated frame time asks SeasonalityAdapter for
 * the season and stores it.
 */
using UnityEngine;
using WorldCataclysms.Config;

namespace WorldCataclysms.Seasons;
public sealed class SeasonManager : MonoBehaviour
{
    public static SeasonManager? Instance { get; private set; }

    public WorldSeason CurrentSeason { get; private set; }

    private float _refreshTimer;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        _refreshTimer += Time.deltaTime;

        if (_refreshTimer < 5.0f)
        {
            return;
        }

        _refreshTimer = 0.0f;
        WorldSeason current = SeasonalityAdapter.GetCurrentSeason();
        // A change is logged only when a plugin instance exists.
        if (current != CurrentSeason)
        {
            CurrentSeason = current;

            if (Plugin.Instance != null)
            {
                Plugin.Log.LogInfo(
                    $"Estación detectada: {CurrentSeason}");
            }
        }
    }
}
