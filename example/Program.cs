// The host's part: loads the plug-in as BepInEx and Unity would, builds a small world in the game's
// EnvMan stand-in and walks the player through it, printing what the environment is at each stop.
using MelteVia;
using System;
using System.Collections.Generic;
using System.Reflection;

public static class Program
{
    // BepInEx creates the plug-in, Unity calls its Awake
    public static swamp_mild_environment load_plugin()
    {
        var plugin = new swamp_mild_environment();
        call(plugin, "Awake");
        return plugin;
    }

    // Unity calls OnDestroy when the game closes
    public static void unload_plugin(swamp_mild_environment plugin)
    {
        call(plugin, "OnDestroy");
    }

    static private void call(swamp_mild_environment plugin, string method)
    {
        // Awake and OnDestroy are private, hence the reflection. A misspelled name makes GetMethod
        // return null, and the Invoke then throws a NullReferenceException.
        typeof(swamp_mild_environment).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }

    // the environments the plug-in names and the swamp's own, each with small fog densities; three biomes
    public static EnvMan build_world()
    {
        var environments = new List<EnvSetup>();
        var names = new[] { "Clear", "Twilight_Clear", "Heath clear", "DeepForest Mist", "Rain", "LightRain", "ThunderStorm", "SwampRain" };
        for (int i = 0; i < names.Length; i++)
        {
            // Environment i gets fog scaled by i + 1. For Rain, i = 4, so morning is 0.005 and day
            // is 0.0025.
            environments.Add(new EnvSetup { m_name = names[i], m_fogDensityMorning = 0.001f * (i + 1), m_fogDensityDay = 0.0005f * (i + 1), m_fogDensityEvening = 0.001f * (i + 1), m_fogDensityNight = 0.002f * (i + 1) });
        }
        return new EnvMan(environments, new List<BiomeEnvSetup>
        {
            biome("Meadows", Heightmap.Biome.Meadows, "Clear", "Rain"),
            biome("Black forest", Heightmap.Biome.BlackForest, "DeepForest Mist"),
            biome("Swamp", Heightmap.Biome.Swamp, "SwampRain"),
        });
    }

    static private BiomeEnvSetup biome(string name, Heightmap.Biome id, params string[] env_names)
    {
        var setup = new BiomeEnvSetup { m_name = name, m_biome = id };
        foreach (var env_name in env_names)
        {
            setup.m_environments.Add(new EnvEntry { m_environment = env_name });
        }
        return setup;
    }

    // the player stays a few frames in a biome during a period
    public static EnvSetup walk(EnvMan env_man, long period, Heightmap.Biome biome)
    {
        // Several frames are needed because the SetEnv patch skips its work on the frame the
        // player enters or leaves the swamp.
        for (int frame = 0; frame < 3; frame++)
        {
            env_man.UpdateEnvironment(period, biome);
        }
        return env_man.GetCurrentEnvironment();
    }

    public static void Main()
    {
        // The plug-in is loaded before the world is built: its postfixes must already be patched
        // in when the EnvMan constructor initializes environments and biomes, or the swamp keeps
        // SwampRain.
        var plugin = load_plugin();
        var env_man = build_world();
        Console.WriteLine("period  biome        environment      fog morning/day/evening/night      rain clouds");
        // Each stop relies on the one before it. The swamp shows a copy of the weather that was
        // current outside just before, which is Rain in period 1 and DeepForest Mist in period 2.
        var stops = new (long, Heightmap.Biome)[]
        {
            (0, Heightmap.Biome.Meadows), (1, Heightmap.Biome.Meadows), (1, Heightmap.Biome.Swamp),
            (2, Heightmap.Biome.BlackForest), (2, Heightmap.Biome.Swamp),
        };
        foreach (var (period, biome) in stops)
        {
            var env = walk(env_man, period, biome);
            Console.WriteLine($"{period,-7} {biome,-12} {env.m_name,-16} {env.m_fogDensityMorning,7:F5} {env.m_fogDensityDay,7:F5} {env.m_fogDensityEvening,7:F5} {env.m_fogDensityNight,7:F5}  {env.m_rainCloudAlpha,10:F2}");
        }
        unload_plugin(plugin);
    }
}
