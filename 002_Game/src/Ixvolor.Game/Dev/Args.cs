/*
 * Collects double-dash flags from a command line into a key-to-value map; the value comes after an
 * equals sign or from the next argument that isn't a flag, or is empty.
 */
using System.Collections.Generic;

namespace Ixvolor.Game.Dev
{
    /// <summary>
    /// The game's own flags: `--a=b` or `--a b`.
    /// </summary>
    public static class Args
    {
        public static Dictionary<string, string> Parse(string[] argv)
        {
            var a = new Dictionary<string, string>();
            for (int i = 0; i < argv.Length; i++)
            {
                if (!argv[i].StartsWith("--")) continue;
                var key = argv[i][2..];
                string value = "";
                int eq = key.IndexOf('=');
                if (eq >= 0) { value = key[(eq + 1)..]; key = key[..eq]; }
                else if (i + 1 < argv.Length && !argv[i + 1].StartsWith("--")) value = argv[++i];
                a[key] = value;
            }
            return a;
        }
    }
}
