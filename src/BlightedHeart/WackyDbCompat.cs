using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Jotunn;

namespace BlightedHeart
{
    /// <summary>
    /// Reads the names declared by WackyDB's Recipes/*.yml files, without a
    /// dependency on WackyDB's compiled assembly. Scanned once, on first use.
    /// </summary>
    public static class WackyDbCompat
    {
        /// <summary>
        /// WackyDB's Recipes folder.
        /// </summary>
        private const string RecipesFolder = "Recipes";

        // Every `name:` declared by any Recipes/*.yml or *.yaml.
        private static HashSet<string> _recipeYamlNames;

        public static string RecipesDir
            => Path.Combine(Paths.ConfigPath, "wackysDatabase", RecipesFolder);

        /// <summary>Number of names declared by the Recipes/*.yml files,
        /// scanned once on first use.</summary>
        public static int RecipeYamlCount
        {
            get
            {
                // The scan is cached for the process; YAML files added later are not seen.
                _recipeYamlNames ??= LoadRecipeYamlNames();
                return _recipeYamlNames.Count;
            }
        }

        /// <summary>
        /// True when a Recipes/*.yml declares <paramref name="recipeName"/>
        /// (case-insensitive).
        /// </summary>
        public static bool HasRecipeYaml(string recipeName)
        {
            if (string.IsNullOrEmpty(recipeName))
            {
                return false;
            }
            _recipeYamlNames ??= LoadRecipeYamlNames();
            return _recipeYamlNames.Contains(recipeName);
        }

        // The top-level `name:` of every Recipes/*.yml and *.yaml, including
        // subfolders. Deliberately naive: a top-level key is a `name:` line
        // at zero indentation; indented lines, comments and list items are
        // skipped. A file without one counts under its file name. Never
        // throws.
        private static HashSet<string> LoadRecipeYamlNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var root = RecipesDir;
            try
            {
                if (!Directory.Exists(root))
                {
                    return names;
                }
                // The "*.y*ml" pattern also matches other extensions, hence the exact check below.
                foreach (var file in Directory.EnumerateFiles(root, "*.y*ml", SearchOption.AllDirectories))
                {
                    var ext = Path.GetExtension(file);
                    if (!ext.Equals(".yml", StringComparison.OrdinalIgnoreCase)
                        && !ext.Equals(".yaml", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var name = ReadTopLevelName(file);
                    if (string.IsNullOrEmpty(name))
                    {
                        // A file without a usable top-level name counts under its file name.
                        name = Path.GetFileNameWithoutExtension(file);
                    }
                    if (!string.IsNullOrEmpty(name))
                    {
                        names.Add(name);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Could not scan WackyDB recipe YAMLs in '{root}': {e.Message}");
            }
            return names;
        }

        private static string ReadTopLevelName(string file)
        {
            try
            {
                foreach (var rawLine in File.ReadLines(file))
                {
                    // Strips a byte order mark so a first-line name: is still found.
                    var line = rawLine.TrimStart('\uFEFF');
                    if (line.Length == 0
                        || line[0] == ' ' || line[0] == '\t'
                        || line[0] == '#' || line[0] == '-')
                    {
                        continue;
                    }
                    if (!line.StartsWith("name", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var colon = line.IndexOf(':');
                    // Rejects keys like "names:" by requiring exactly "name" before the colon.
                    if (colon < 0 || line.Substring(0, colon).Trim().Length != 4)
                    {
                        continue;
                    }
                    var value = line.Substring(colon + 1);
                    // An inline comment needs a space before '#', so a '#' inside the value is
                    // kept.
                    var hash = value.IndexOf(" #", StringComparison.Ordinal);
                    if (hash >= 0)
                    {
                        value = value.Substring(0, hash);
                    }
                    value = value.Trim().Trim('"', '\'').Trim();
                    // Only the first matching name: line counts; an empty value makes the caller
                    // fall back to the file name.
                    return value.Length > 0 ? value : null;
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Could not read WackyDB recipe YAML '{file}': {e.Message}");
            }
            return null;
        }
    }
}
