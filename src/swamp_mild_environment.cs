/*
 * Reshapes the swamp biome's weather by letting it follow whatever weather was last seen outside
 * the swamp, optionally thickened with fog and low clouds. When the environment manager registers
 * environments, a postfix collects seven named ones. When it registers the swamp biome, another
 * postfix replaces the swamp's environment list with a single Clear entry and keeps that biome for
 * later. A SetEnv prefix then overwrites that single entry with a fogged clone whenever the
 * current environment name changes. All state lives in static fields shared by the patch classes,
 * so the initialize patches must run before SetEnv reads my_biomeEnvSetup.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelteVia
{
    /// <summary>
    /// Plugin entry point; BepInEx creates it, and its Awake and OnDestroy apply and remove every
    /// Harmony patch under modGUID.
    /// </summary>
    [BepInPlugin(modGUID, modName, modVersion)]
    [BepInProcess("valheim.exe")]
    public class swamp_mild_environment : BaseUnityPlugin
    {
        private const string modGUID = "MelteVia.swamp_mild_environment";
        private const string modName = "Swamp Mild Environment";
        private const string modVersion = "0.0.1.2";

        /// <summary>
        /// The Harmony id is modGUID, so OnDestroy's UnpatchAll removes only the patches made under
        /// that id.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(modGUID);

        // config options
        static private ConfigEntry<bool> p_fog_on;
        /// <summary>
        /// Cloud settings are percentages that SetEnv scales by 0.1 before using them as rain cloud
        /// alpha.
        /// </summary>
        static private ConfigEntry<float> p_foggy_clouds_min;
        static private ConfigEntry<float> p_foggy_clouds_max;
        static private ConfigEntry<float> p_morning_fog_density_min;
        static private ConfigEntry<float> p_morning_fog_density_max;
        static private ConfigEntry<float> p_day_fog_density_min;
        static private ConfigEntry<float> p_day_fog_density_max;
        static private ConfigEntry<float> p_evening_fog_density_min;
        static private ConfigEntry<float> p_evening_fog_density_max;
        static private ConfigEntry<float> p_night_fog_density_min;
        static private ConfigEntry<float> p_night_fog_density_max;

        // global variables
        static private float my_fog_multiplier = 0.0009f;
        static private string my_lastBiome = "";
        static private bool my_biome_on = false;
        /// <summary>
        /// Starting at "Clear" means a current environment named Clear is not copied until some
        /// other name has been seen first.
        /// </summary>
        static private string my_last_env_name = "Clear";
        static private EnvSetup my_swamp_env = null;
        static private EnvSetup my_last_env = null;
        static private BiomeEnvSetup my_biomeEnvSetup = null;
        static private List<EnvSetup> my_swamp_envs = null;
        static private List<string> my_swamp_env_names = null;
        /// <summary>
        /// SetEnv never copies an environment with this name into the swamp entry.
        /// </summary>
        static private string my_swamp_env_name = "SwampRain";
        static private string my_swamp_env_replace = "DeepForest Mist";

        private void Awake()
        {
            p_fog_on = Config.Bind("000-FOG", "p_fog_on", true,
                "Enable additional swamp fog");

            p_foggy_clouds_min = Config.Bind("001-Low Foggy Clouds", "p_foggy_clouds_min", 10.0F,
                "Low clouds min percent (0-100)");
            p_foggy_clouds_max = Config.Bind("001-Low Foggy Clouds", "p_foggy_clouds_max", 30.0F,
                "Low clouds max percent (0-100)");

            // Raises max to min when they are inverted, for example min 40 and max 30 leave both
            // at 40.
            p_foggy_clouds_max.Value = (p_foggy_clouds_min.Value > p_foggy_clouds_max.Value) ? p_foggy_clouds_min.Value : p_foggy_clouds_max.Value;


            p_morning_fog_density_min = Config.Bind("002-Morning Fog", "p_morning_fog_density_min", 10.0F,
                "Swamp fog min percent (0-100)");
            p_morning_fog_density_max = Config.Bind("002-Morning Fog", "p_morning_fog_density_max", 20.0F,
                "Swamp fog max percent (0-100)");

            p_day_fog_density_min = Config.Bind("003-Day Fog", "p_day_fog_density_min", 5.0F,
                "Swamp fog min percent (0-100)");
            p_day_fog_density_max = Config.Bind("003-Day Fog", "p_day_fog_density_max", 20.0F,
                "Swamp fog max percent (0-100)");

            p_evening_fog_density_min = Config.Bind("004-Evening Fog", "p_evening_fog_density_min", 10.0F,
                "Swamp fog min percent (0-100)");
            p_evening_fog_density_max = Config.Bind("004-Evening Fog", "p_evening_fog_density_max", 25.0F,
                "Swamp fog max percent (0-100)");

            p_night_fog_density_min = Config.Bind("005-Night Fog", "p_night_fog_density_min", 25.0F,
                "Swamp fog min percent (0-100)");
            p_night_fog_density_max = Config.Bind("005-Night Fog", "p_night_fog_density_max", 40.0F,
                "Swamp fog max percent (0-100)");

            // The capacity of 7 matches the seven names added below, and the
            // EnvMan_InitializeEnvironment postfix fills my_swamp_envs from them.
            my_swamp_envs = new List<EnvSetup>(7);
            my_swamp_env_names = new List<string>(7);
            my_swamp_env_names.Add("Clear");
            my_swamp_env_names.Add("Twilight_Clear");
            my_swamp_env_names.Add("Heath clear");
            my_swamp_env_names.Add("DeepForest Mist");

            my_swamp_env_names.Add("Rain");
            my_swamp_env_names.Add("LightRain");
            my_swamp_env_names.Add("ThunderStorm");


            _harmony.PatchAll();
            return;
        }

        // look for swamp EnvSetups
        [HarmonyPatch(typeof(EnvMan), "InitializeEnvironment")]
        private class EnvMan_InitializeEnvironment
        {
            /// <summary>
            /// Runs after each environment is initialized and keeps it only if its name is one of
            /// the listed names.
            /// </summary>
            [HarmonyPostfix]
            static private void Postfix(EnvSetup __0)
            {
                if (my_swamp_env_replace == __0.m_name)
                {
                }
                if (my_swamp_env_names.Contains(__0.m_name))
                {
                    my_swamp_envs.Add(__0);
                }
                return;
            }
        }

        // get swamp biome
        // - erases all the old environments in the swamp biome
        [HarmonyPatch(typeof(EnvMan), "InitializeBiomeEnvSetup")]
        private class EnvMan_InitializeBiomeEnvSetup
        {
            /// <summary>
            /// Empties the swamp biome's list and refills it with one Clear entry. That entry is
            /// added only if a Clear environment was collected earlier by the InitializeEnvironment
            /// postfix, and SetEnv later indexes it as entry 0.
            /// </summary>
            [HarmonyPostfix]
            static private void Postfix(ref EnvMan ___m_instance, BiomeEnvSetup __0)
            {
                if (__0.m_name == "Swamp")
                {
                    __0.m_environments.Clear();
                    foreach (var env in my_swamp_envs)
                    {
                        if (env.m_name == "Clear")
                        {
                            var this_env_entry = new EnvEntry();
                            this_env_entry.m_env = env;
                            this_env_entry.m_environment = env.m_name;
                            __0.m_environments.Add(this_env_entry);
                            break;
                        }
                    }
                    my_biomeEnvSetup = __0;
                }
                // For Black forest, records the first listed environment and marks Black forest as
                // the last biome.
                if (__0.m_name == "Black forest")
                {
                    foreach (var env in __0.m_environments)
                    {
                        my_last_env = env.m_env;
                        my_lastBiome = "Black forest";
                        break;
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Prefix on SetEnv that rewrites the swamp's single environment before the original method
        /// runs. It always returns true, so the original SetEnv runs every time.
        /// </summary>
        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        public class EnvMan_SetEnv
        {
            static bool Prefix(EnvMan __instance, EnvSetup ___m_currentEnv, EnvSetup ___m_prevEnv, EnvSetup ___m_nextEnv, ref long ___m_environmentPeriod)
            {
                string target_biome = "Swamp";
                var current_env = __instance.GetCurrentEnvironment();
                var current_biome = __instance.GetCurrentBiome().ToString();

                // Leaving the swamp for a real biome clears my_biome_on and skips the copy step on
                // that call; the value "None" is treated like being in the swamp.
                if (current_biome != target_biome && current_biome != "None")
                {
                    if (my_biome_on)
                    {
                        my_biome_on = false;
                        return true;
                    }
                }
                else if (my_biome_on == false && current_biome == target_biome)
                {
                    my_biome_on = true;
                    return true;
                }

                // Copies only when the environment name differs from the last copied one, so
                // repeated SetEnv calls with the same weather do not reroll fog and clouds.
                if (my_last_env_name != current_env.m_name)
                {
                    if (current_env.m_name != my_swamp_env_name)
                    {
                        my_last_env_name = current_env.m_name;
                        my_last_env = current_env;
                        // The fog step edits the object returned by Clone rather than current_env.
                        my_biomeEnvSetup.m_environments[0].m_env = current_env.Clone();

                        //modify new setup
                        if (p_fog_on.Value)
                        {
                            my_biomeEnvSetup.m_environments[0].m_env = AddFog(my_biomeEnvSetup.m_environments[0].m_env);
                            // Cloud alpha is the cloud percent times 0.1, so the defaults 10 and
                            // 30 give a value between 1 and 3.
                            my_biomeEnvSetup.m_environments[0].m_env.m_rainCloudAlpha = randomFloat(p_foggy_clouds_min.Value * 0.1f, p_foggy_clouds_max.Value * 0.1f);
                        }

                    }
                }

                // my_lastBiome is only updated for a named biome other than the swamp.
                if (my_lastBiome != current_biome && current_biome != "None")
                {
                    if (current_biome != target_biome && current_biome != "None")
                    {
                        my_lastBiome = current_biome;
                    }
                }
                return true;
            }
        }

        // add fog to the swamp
        private static EnvSetup AddFog(EnvSetup _envSetup)
        {
            // A max of zero or less turns that period's fog off. Otherwise min is first lowered to
            // max, then raised to at least the environment's current density, and the result is
            // written back into the config entry.
            if (p_morning_fog_density_max.Value > 0)
            {
                p_morning_fog_density_min.Value = p_morning_fog_density_min.Value > p_morning_fog_density_max.Value ? p_morning_fog_density_max.Value : p_morning_fog_density_min.Value;
                p_morning_fog_density_min.Value = p_morning_fog_density_min.Value < _envSetup.m_fogDensityMorning ? _envSetup.m_fogDensityMorning : p_morning_fog_density_min.Value;

                // Example with defaults 10 and 20: a random 15 times the multiplier gives a
                // morning density of 0.0135.
                _envSetup.m_fogDensityMorning = randomFloat(p_morning_fog_density_min.Value, p_morning_fog_density_max.Value) * my_fog_multiplier;
            }
            else
            {
                _envSetup.m_fogDensityMorning = 0;
            }

            // Day fog follows the same steps as morning fog, using the day settings and
            // m_fogDensityDay.
            if (p_day_fog_density_max.Value > 0)
            {
                p_day_fog_density_min.Value = p_day_fog_density_min.Value > p_day_fog_density_max.Value ? p_day_fog_density_max.Value : p_day_fog_density_min.Value;
                p_day_fog_density_min.Value = p_day_fog_density_min.Value < _envSetup.m_fogDensityDay ? _envSetup.m_fogDensityDay : p_day_fog_density_min.Value;

                _envSetup.m_fogDensityDay = randomFloat(p_day_fog_density_min.Value, p_day_fog_density_max.Value) * my_fog_multiplier;
            }
            else
            {
                _envSetup.m_fogDensityDay = 0;
            }

            // Evening fog follows the same steps, using the evening settings and
            // m_fogDensityEvening.
            if (p_evening_fog_density_max.Value > 0)
            {
                p_evening_fog_density_min.Value = p_evening_fog_density_min.Value > p_evening_fog_density_max.Value ? p_evening_fog_density_max.Value : p_evening_fog_density_min.Value;
                p_evening_fog_density_min.Value = p_evening_fog_density_min.Value < _envSetup.m_fogDensityEvening ? _envSetup.m_fogDensityEvening : p_evening_fog_density_min.Value;

                _envSetup.m_fogDensityEvening = randomFloat(p_evening_fog_density_min.Value, p_evening_fog_density_max.Value) * my_fog_multiplier;
            }
            else
            {
                _envSetup.m_fogDensityEvening = 0;
            }

            // Night fog follows the same steps, using the night settings and m_fogDensityNight.
            if (p_night_fog_density_max.Value > 0)
            {
                p_night_fog_density_min.Value = p_night_fog_density_min.Value > p_night_fog_density_max.Value ? p_night_fog_density_max.Value : p_night_fog_density_min.Value;
                p_night_fog_density_min.Value = p_night_fog_density_min.Value < _envSetup.m_fogDensityNight ? _envSetup.m_fogDensityNight : p_night_fog_density_min.Value;

                _envSetup.m_fogDensityNight = randomFloat(p_night_fog_density_min.Value, p_night_fog_density_max.Value) * my_fog_multiplier;
            }
            else
            {
                _envSetup.m_fogDensityNight = 0;
            }

            // Returns the same instance it was given, after editing it in place.
            return _envSetup;
        }


        // get a random float
        static private float randomFloat(float min, float max)
        {
            Random random = new Random();
            // NextDouble is in [0, 1), so min 1 and max 3 with a draw of 0.5 give 2. The result
            // lies in [min, max) when min is below max.
            return (float)(random.NextDouble() * (max - min) + min);
        }


        private void OnDestroy()
        {
            // Removes the patches made under this plugin's id when the plugin is destroyed.
            _harmony.UnpatchAll(modGUID);
        }
    }
}
