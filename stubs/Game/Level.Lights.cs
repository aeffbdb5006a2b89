// Stand-in for the game's level lighting (LightManager, PropLight, EnvironmentDirector) and its camera shake; each change shows as one "[oyun]" line.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class LightManager : MonoBehaviour
{
    public static LightManager instance;
    private List<PropLight> propLights = new List<PropLight>();
    internal List<PropLight> Lights => propLights;
    string seen;

    /// <summary>The lamps against their own brightness, as one summary: "3 lamba x0.10".</summary>
    internal string Summary()
    {
        var groups = propLights.Where(p => p != null && p.Light != null)
            .GroupBy(p => System.Math.Round(p.Light.intensity / p.Base, 2))
            .Select(g => g.Key == 1 ? $"{g.Count()} lamba normal" : $"{g.Count()} lamba x{g.Key:0.00}");
        return string.Join(", ", groups);
    }

    /// <summary>After the frame's changes: lamps changed this frame print one line.</summary>
    private void LateUpdate()
    {
        string now = Summary();
        if (seen != null && now != seen) GameWorld.Say("ışıklar: " + now);
        seen = now;
    }
}

public partial class PropLight : MonoBehaviour
{
    private Light lightComponent;
    /// <summary>The lamp's own brightness, as the level made it.</summary>
    internal float Base = 1f;
    internal Light Light => lightComponent;
    internal void Set(Light light)
    {
        lightComponent = light;
        Base = light.intensity > 0f ? light.intensity : 1f;
    }
}

/// <summary>
/// The level's ambient light and fog. Each override holds its value for the time given (in real
/// time), then the level's own value comes back.
/// </summary>
public partial class EnvironmentDirector : MonoBehaviour
{
    public static EnvironmentDirector Instance;
    internal static readonly Color LevelAmbient = new Color(0.5f, 0.5f, 0.5f), LevelFog = new Color(0.3f, 0.3f, 0.35f);
    internal static readonly Vector2 LevelFogDistance = new Vector2(0f, 40f);
    Color ambient, fog;
    Vector2 distance;
    float ambientUntil, fogUntil, distanceUntil;
    string seen;

    public void OverrideAmbientColor(Color color, float time) { ambient = color; ambientUntil = Time.unscaledTime + time; }
    public void OverrideFogColor(Color color, float time) { fog = color; fogUntil = Time.unscaledTime + time; }
    public void OverrideFogDistance(Vector2 distance, float time) { this.distance = distance; distanceUntil = Time.unscaledTime + time; }

    internal Color Ambient => Time.unscaledTime < ambientUntil ? ambient : LevelAmbient;
    internal Color Fog => Time.unscaledTime < fogUntil ? fog : LevelFog;
    internal Vector2 FogDistance => Time.unscaledTime < distanceUntil ? distance : LevelFogDistance;
    internal bool Overridden => Time.unscaledTime < Mathf.Max(ambientUntil, Mathf.Max(fogUntil, distanceUntil));

    private void LateUpdate()
    {
        Color a = Ambient, f = Fog;
        string now = $"ışık {a.r:0.000}/{a.g:0.000}/{a.b:0.000}, sis rengi {f.r:0.00}/{f.g:0.00}/{f.b:0.00}, sis {FogDistance.x:0}-{FogDistance.y:0.0} m";
        if (seen != null && now != seen) GameWorld.Say((Overridden ? "ortam: " : "ortam normale döndü: ") + now);
        seen = now;
    }
}

/// <summary>The camera's shake: it shakes for the time asked, longer when asked again.</summary>
internal sealed class CameraShaker : MonoBehaviour
{
    float until;
    internal float Strength;
    internal bool Shaking => Time.unscaledTime < until;

    internal static void Shake(float strength, float time)
    {
        var cam = Camera.main;
        if (cam == null) { GameWorld.Say("kamera yok, sarsıntı olmadı", true); return; }
        var s = cam.GetComponent<CameraShaker>() ?? cam.gameObject.AddComponent<CameraShaker>();
        if (!s.Shaking || strength != s.Strength) GameWorld.Say($"kamera sarsılıyor: güç {strength:0.0}");
        s.Strength = strength;
        s.until = Mathf.Max(s.until, Time.unscaledTime + time);
    }

    private void LateUpdate()
    {
        if (until <= 0f || Shaking) return;
        until = 0f;
        Strength = 0f;
        GameWorld.Say("kamera sarsıntısı durdu");
    }
}
