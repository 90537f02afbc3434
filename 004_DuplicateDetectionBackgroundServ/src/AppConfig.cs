/*
 * Resolves configuration values by checking App Service prefixed environment variables, then the
 * configuration file, then the bare environment variable. Typed getters parse that string and
 * return a caller default when parsing fails. Connection strings try each provider prefix and the
 * file's connection strings, then reuse setting lookup.
 */
using System;
using System.Configuration;

namespace DuplicateDetection.BackgroundService
{
    // Reads settings from App Service environment variables first, then the application configuration file.
    public static class AppConfig
    {
        /// <summary>
        /// The first prefixed variable found wins, so CUSTOMCONNSTR_ takes precedence over the
        /// rest.
        /// </summary>
        private static readonly string[] ConnectionStringPrefixes =
        {
            "CUSTOMCONNSTR_",
            "SQLCONNSTR_",
            "SQLAZURECONNSTR_",
            "MYSQLCONNSTR_",
            "POSTGRESQLCONNSTR_"
        };

        public static string GetSetting(string key)
        {
            var environmentValue = GetEnvironmentVariable("APPSETTING_" + key);
            if (environmentValue != null)
            {
                return environmentValue;
            }

            // Blank file entries are skipped, letting the unprefixed variable still supply the
            // value.
            var fromWebConfig = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrWhiteSpace(fromWebConfig))
            {
                return fromWebConfig;
            }

            return GetEnvironmentVariable(key);
        }

        public static int GetInt(string key, int fallback)
        {
            int parsed;
            // Zero, negative or unparsable values give the fallback; "0" with fallback 30 returns
            // 30.
            return int.TryParse(GetSetting(key), out parsed) && parsed > 0 ? parsed : fallback;
        }

        public static bool GetBool(string key, bool fallback)
        {
            bool parsed;
            // Only case-insensitive true or false parse; "1" returns the fallback.
            return bool.TryParse(GetSetting(key), out parsed) ? parsed : fallback;
        }

        public static string GetConnectionString(string name)
        {
            foreach (var prefix in ConnectionStringPrefixes)
            {
                var environmentValue = GetEnvironmentVariable(prefix + name);
                if (environmentValue != null)
                {
                    return environmentValue;
                }
            }

            var fromWebConfig = ConfigurationManager.ConnectionStrings[name];
            if (fromWebConfig != null && !string.IsNullOrWhiteSpace(fromWebConfig.ConnectionString))
            {
                return fromWebConfig.ConnectionString;
            }

            // Falls back to setting lookup, so APPSETTING_name and the bare variable also work.
            return GetSetting(name);
        }

        private static string GetEnvironmentVariable(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            // Whitespace-only values count as unset, so callers need only check for null.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
