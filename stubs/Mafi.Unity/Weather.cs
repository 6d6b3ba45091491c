// Stand-in for the host game (not the game's code): weather rendering (fog, sky and clouds, rain).
using System.Runtime.CompilerServices;
using Mafi;
using UnityEngine;

namespace Mafi.Unity.Weather
{
    /// <summary>A colour as stored in weather settings.</summary>
    public readonly partial struct WeatherColor
    {
        public readonly float R, G, B, A;
        public WeatherColor(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
        public Color AsColor() => new Color(R, G, B, A);
    }

    /// <summary>How a weather looks.</summary>
    public partial class WeatherGraphics
    {
        public float FogIntensity;
        public WeatherColor FogColor;
        public float CloudIntensity;

        public WeatherGraphics(float fogIntensity, WeatherColor fogColor, float cloudIntensity)
        {
            FogIntensity = fogIntensity;
            FogColor = fogColor;
            CloudIntensity = cloudIntensity;
        }
    }

    /// <summary>One kind of weather.</summary>
    public partial class WeatherKind
    {
        public readonly string Name;
        public readonly WeatherGraphics Graphics;

        public WeatherKind(string name, WeatherGraphics graphics) { Name = name; Graphics = graphics; }

        public static readonly WeatherKind Sunny = new WeatherKind("Sunny", new WeatherGraphics(20f, new WeatherColor(0.8f, 0.85f, 0.9f), 0.3f));
        public static readonly WeatherKind Rainy = new WeatherKind("Rainy", new WeatherGraphics(70f, new WeatherColor(0.5f, 0.55f, 0.6f), 1f));
    }

    /// <summary>The simulation's weather: the current kind and the rain intensity.</summary>
    public partial class WeatherManager
    {
        public WeatherKind CurrentWeather { get; private set; } = WeatherKind.Sunny;
        public Percent RainIntensity { get; private set; } = Percent.Zero;

        public void SetWeather(WeatherKind weather, Percent rainIntensity) // host-only
        {
            CurrentWeather = weather;
            RainIntensity = rainIntensity;
        }
    }

    public partial class FogController
    {
        public float FogIntensity { get; private set; }
        public float FogDensity { get; private set; }
        public Color FogColor { get; private set; } = Color.white;

        /// <summary>Fog intensity in percent (0..100); the density follows from it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFogIntensity(float percent)
        {
            FogIntensity = percent;
            SetFogDensity(percent / 100f * 0.01f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFogDensity(float density)
        {
            FogDensity = density < 0f ? 0f : density;
        }

        public void SetFogColor(Color color) => FogColor = color;
    }

    public partial class SkyboxController
    {
        public float CloudIntensity { get; private set; }
        public Color SkyColor { get; private set; } = Color.white;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCloudIntensity(float intensity)
        {
            CloudIntensity = Mathf.Clamp01(intensity);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSkyColor(Color color, float cloudIntensity)
        {
            SkyColor = color;
            SetCloudIntensity(cloudIntensity);
        }
    }

    /// <summary>Pushes the current weather to fog, sky and rain each frame.</summary>
    public partial class WeatherController
    {
        private readonly FogController m_fogController;
        private readonly SkyboxController m_skyboxController;
        private readonly WeatherManager m_weatherManager;
        private WeatherKind m_currentWeather;
        private bool m_cloudsEnabled = true;

        public WeatherController(FogController fogController, SkyboxController skyboxController, WeatherManager weatherManager)
        {
            m_fogController = fogController;
            m_skyboxController = skyboxController;
            m_weatherManager = weatherManager;
            m_currentWeather = weatherManager.CurrentWeather;
        }

        public float RainIntensity { get; private set; }
        public bool CloudsEnabled => m_cloudsEnabled;

        /// <summary>One render frame: applies the weather the simulation has now.</summary>
        public void RenderUpdate() // host-only
        {
            m_currentWeather = m_weatherManager.CurrentWeather;
            WeatherGraphics g = m_currentWeather.Graphics;
            m_fogController.SetFogIntensity(g.FogIntensity);
            m_fogController.SetFogColor(g.FogColor.AsColor());
            m_skyboxController.UpdateSkyColor(g.FogColor.AsColor(), m_cloudsEnabled ? g.CloudIntensity : 0f);
            setRainIntensity(m_weatherManager.RainIntensity.ToFloat());
        }

        public void SetCloudsEnabled(bool enabled)
        {
            m_cloudsEnabled = enabled;
            m_skyboxController.SetCloudIntensity(enabled ? m_currentWeather.Graphics.CloudIntensity : 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void setRainIntensity(float rainIntensity)
        {
            RainIntensity = rainIntensity;
        }
    }
}
