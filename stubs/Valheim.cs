// Stand-in for Valheim's environment manager and its types: the game can't be had here.
// Only what the plug-in and the example use; no rendering.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class Heightmap
{
    public enum Biome
    {
        None,
        Meadows,
        Swamp,
        /// <summary>
        /// BlackForest is 3 here; in the game the biomes are bit flags and BlackForest is 8.
        /// </summary>
        BlackForest
    }
}

public class EnvSetup
{
    public string m_name = "";
    public float m_fogDensityMorning;
    public float m_fogDensityDay;
    public float m_fogDensityEvening;
    public float m_fogDensityNight;
    public float m_rainCloudAlpha;

    public EnvSetup Clone()
    {
        return (EnvSetup)MemberwiseClone();
    }
}

public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
}

public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

public class EnvMan
{
    public static EnvMan m_instance;

    public List<EnvSetup> m_environments;
    public List<BiomeEnvSetup> m_biomes;

    private EnvSetup m_currentEnv;
    private EnvSetup m_prevEnv;
    private EnvSetup m_nextEnv;
    private long m_environmentPeriod = -1;
    private Heightmap.Biome m_currentBiome = Heightmap.Biome.None;

    public EnvMan(List<EnvSetup> environments, List<BiomeEnvSetup> biomes)
    {
        m_instance = this;
        m_environments = environments;
        m_biomes = biomes;
        foreach (var env in environments)
        {
            InitializeEnvironment(env);
        }
        foreach (var biome in biomes)
        {
            InitializeBiomeEnvSetup(biome);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitializeEnvironment(EnvSetup env)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitializeBiomeEnvSetup(BiomeEnvSetup biome)
    {
        foreach (var entry in biome.m_environments)
        {
            entry.m_env = m_environments.Find(env => env.m_name == entry.m_environment);
        }
    }

    // one frame: a new period or biome picks that biome's environment, then the current one is set
    public void UpdateEnvironment(long period, Heightmap.Biome biome)
    {
        if (period != m_environmentPeriod || biome != m_currentBiome)
        {
            m_environmentPeriod = period;
            m_currentBiome = biome;
            var entries = m_biomes.Find(b => b.m_biome == biome).m_environments;
            m_prevEnv = m_currentEnv;
            // Picks by period modulo the entry count here; the game draws a weighted entry with a
            // random generator seeded from the period.
            m_currentEnv = entries[(int)(period % entries.Count)].m_env;
        }
        SetEnv(m_currentEnv);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env)
    {
    }

    public EnvSetup GetCurrentEnvironment()
    {
        return m_currentEnv;
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        return m_currentBiome;
    }
}
