// Stand-in for Valheim's EnvMan and EnvSetup (the game's assembly, not available here), written for this
// project: the time of day and the weather, both read from the world clock (ZNet's time), so every session
// agrees on them.
using System.Collections.Generic;
using UnityEngine;

/// <summary>One kind of weather.</summary>
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_alwaysDark;
    public float m_windMin;
    public float m_windMax = 1f;
}

/// <summary>Day, night and weather of the world.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800L;
    public float m_environmentDuration = 666f;
    public List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear", m_windMin = 0.1f, m_windMax = 0.5f },
        new EnvSetup { m_name = "Twilight_Clear", m_windMin = 0.1f, m_windMax = 0.4f },
        new EnvSetup { m_name = "Misty", m_windMin = 0.1f, m_windMax = 0.3f },
        new EnvSetup { m_name = "Rain", m_isWet = true, m_windMin = 0.5f, m_windMax = 0.8f },
        new EnvSetup { m_name = "ThunderStorm", m_isWet = true, m_windMin = 0.8f, m_windMax = 1f }
    };

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>The part of the day gone, 0 at midnight and 0.5 at noon.</summary>
    public float GetDayFraction() => (float)(Now() % m_dayLengthSec / m_dayLengthSec);

    public int GetDay() => (int)(Now() / m_dayLengthSec);

    /// <summary>The weather of the current stretch, picked from the stretch number and the world.</summary>
    public EnvSetup GetCurrentEnvironment()
    {
        long stretch = (long)(Now() / m_environmentDuration);
        int world = ZNet.instance != null ? (int)ZNet.instance.GetWorldUID() : 0;
        int pick = ((stretch.ToString() + ":" + world).GetStableHashCode() & int.MaxValue) % m_environments.Count;
        return m_environments[pick];
    }

    /// <summary>How hard the wind blows, from 0 to 1, rising and falling within the weather's range.</summary>
    public float GetWindIntensity()
    {
        EnvSetup env = GetCurrentEnvironment();
        float swell = 0.5f + 0.5f * Mathf.Sin((float)(Now() / 60.0));
        return Mathf.Lerp(env.m_windMin, env.m_windMax, swell);
    }

    public static bool IsNight()
    {
        if (instance == null)
        {
            return false;
        }
        float fraction = instance.GetDayFraction();
        return fraction < 0.25f || fraction > 0.75f || instance.GetCurrentEnvironment().m_alwaysDark;
    }

    public static bool IsDay() => instance != null && !IsNight();

    public static bool IsWet() => instance != null && instance.GetCurrentEnvironment().m_isWet;

}
