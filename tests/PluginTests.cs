/*
 * Tests drive the plug-in the way the example does, through Program's load_plugin, build_world and
 * walk. Each test writes a config file, resets two static fields of the plug-in by reflection and
 * loads it, then walks from a biome outside into the swamp and checks the swamp's environment
 * against the settings. Dispose unloads the plug-in after every test, so the next test finds
 * EnvMan free of its Harmony patches.
 */
using HarmonyLib;
using MelteVia;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// Harmony patches and the plug-in's static fields are process-wide
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests : IDisposable
{
    /// <summary>
    /// The stub BaseUnityPlugin builds this same relative path from the GUID, so the file written
    /// here is the one the plug-in reads.
    /// </summary>
    private const string config_path = "BepInEx/config/MelteVia.swamp_mild_environment.cfg";
    private swamp_mild_environment my_plugin;

    // a new game with these settings in the config file, loaded as the example loads it
    private void start(string settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(config_path));
        File.WriteAllText(config_path, settings);
        var flags = BindingFlags.Static | BindingFlags.NonPublic;
        // These fields are static, so they outlive one test's plug-in; they are set back before
        // each load so no earlier walk leaks in.
        typeof(swamp_mild_environment).GetField("my_last_env_name", flags).SetValue(null, "Clear");
        typeof(swamp_mild_environment).GetField("my_biome_on", flags).SetValue(null, false);
        my_plugin = Program.load_plugin();
    }

    public void Dispose()
    {
        Program.unload_plugin(my_plugin);
    }

    private static float[] fog(EnvSetup env)
    {
        return new[] { env.m_fogDensityMorning, env.m_fogDensityDay, env.m_fogDensityEvening, env.m_fogDensityNight, env.m_rainCloudAlpha };
    }

    [Fact]
    public void loading_binds_the_settings_and_patches_env_man_until_destroyed()
    {
        start("");
        // An empty file leaves every default, and Bind writes each one back, so the night maximum
        // appears at its default.
        Assert.Contains("p_night_fog_density_max = 40", File.ReadAllText(config_path));
        var methods = new[] { "InitializeEnvironment", "InitializeBiomeEnvSetup", "SetEnv" }.Select(m => AccessTools.Method(typeof(EnvMan), m)).ToList();
        Assert.All(methods, m => Assert.Contains("MelteVia.swamp_mild_environment", Harmony.GetPatchInfo(m).Owners));
        Program.unload_plugin(my_plugin);
        // Once no patch remains, GetPatchInfo can give null, hence the null checks.
        Assert.All(methods, m => Assert.False(Harmony.GetPatchInfo(m)?.Owners.Contains("MelteVia.swamp_mild_environment") ?? false));
    }

    [Fact]
    public void settings_come_from_the_file_and_clouds_max_below_min_is_raised()
    {
        // Minimum 50 above maximum 20: the test expects the maximum raised to 50 and that value
        // written back to the file.
        start("[001-Low Foggy Clouds]\np_foggy_clouds_min = 50\np_foggy_clouds_max = 20\n");
        Assert.Contains("p_foggy_clouds_max = 50", File.ReadAllText(config_path));
        var world = Program.build_world();
        // Meadows at period 1 takes entry 1 % 2 = 1, Rain, so the swamp copies Rain; with both
        // cloud settings at 50 the expected alpha is 5.
        Program.walk(world, 1, Heightmap.Biome.Meadows);
        Assert.Equal(5f, Program.walk(world, 1, Heightmap.Biome.Swamp).m_rainCloudAlpha, 5);
    }

    [Fact]
    public void at_start_up_the_swamp_holds_one_entry_clear()
    {
        start("");
        var swamp = Program.build_world().m_biomes.Find(b => b.m_name == "Swamp");
        // build_world gave the swamp SwampRain; after the patched set-up the test expects a single
        // entry resolving to Clear.
        Assert.Equal(new[] { "Clear" }, swamp.m_environments.Select(e => e.m_env.m_name));
    }

    [Fact]
    public void the_swamp_gets_a_foggy_copy_of_the_weather_outside()
    {
        start("");
        var world = Program.build_world();
        Program.walk(world, 0, Heightmap.Biome.Meadows);
        var outside = Program.walk(world, 1, Heightmap.Biome.Meadows);
        // Same period as the walk outside, so the swamp sees Rain, and the copy must be a separate
        // object from the Rain setup.
        var swamp = Program.walk(world, 1, Heightmap.Biome.Swamp);
        Assert.Equal("Rain", swamp.m_name);
        Assert.NotSame(outside, swamp);
        // The bounds are the default settings times 0.0009: morning 10 to 20, day 5 to 20, evening
        // 10 to 25, night 25 to 40, clouds 1 to 3.
        Assert.InRange(swamp.m_fogDensityMorning, 10 * 0.0009f, 20 * 0.0009f);
        Assert.InRange(swamp.m_fogDensityDay, 5 * 0.0009f, 20 * 0.0009f);
        Assert.InRange(swamp.m_fogDensityEvening, 10 * 0.0009f, 25 * 0.0009f);
        Assert.InRange(swamp.m_fogDensityNight, 25 * 0.0009f, 40 * 0.0009f);
        Assert.InRange(swamp.m_rainCloudAlpha, 1f, 3f);

        // out of the swamp and back: the new weather outside is copied
        Program.walk(world, 2, Heightmap.Biome.BlackForest);
        // The black forest has one entry, so period 2 gives 2 % 1 = 0, DeepForest Mist.
        Assert.Equal("DeepForest Mist", Program.walk(world, 2, Heightmap.Biome.Swamp).m_name);
    }

    [Fact]
    public void fog_rules()
    {
        start("[002-Morning Fog]\np_morning_fog_density_min = 30\np_morning_fog_density_max = 20\n"
            + "[003-Day Fog]\np_day_fog_density_min = 10\np_day_fog_density_max = 40\n"
            + "[004-Evening Fog]\np_evening_fog_density_max = 0\n");
        var world = Program.build_world();
        // Changed before any walk, so the swamp copy made from Rain starts from this day fog.
        world.m_environments.Find(e => e.m_name == "Rain").m_fogDensityDay = 40;
        Program.walk(world, 1, Heightmap.Biome.Meadows);
        var swamp = Program.walk(world, 1, Heightmap.Biome.Swamp);
        Assert.Equal(20 * 0.0009f, swamp.m_fogDensityMorning, 6);   // min above max is lowered to max
        Assert.Equal(40 * 0.0009f, swamp.m_fogDensityDay, 6);       // min below the weather's own is raised to it
        Assert.Equal(0f, swamp.m_fogDensityEvening);                // max 0 gives no fog

        // fog off: the copy keeps the weather's own fog
        Program.unload_plugin(my_plugin);
        // The second start rewrites the config and resets the statics; a new world is built under
        // the reloaded plug-in.
        start("[000-FOG]\np_fog_on = false\n");
        world = Program.build_world();
        Program.walk(world, 0, Heightmap.Biome.Meadows);
        var outside = Program.walk(world, 1, Heightmap.Biome.Meadows);
        // fog includes the rain cloud alpha, so the clouds must match the weather outside too.
        Assert.Equal(fog(outside), fog(Program.walk(world, 1, Heightmap.Biome.Swamp)));
    }
}
