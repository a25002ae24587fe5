/*
 * Builds the macOS per-brand folder under Library/Application Support in the user's home, taken
 * from the user-profile folder or else HOME, and throws instead of returning a relative path when
 * both are empty.
 */
using System;
using System.IO;

namespace Robohopper
{
    // Ricetta canonica Mac = $HOME/Library/Application Support/<Brand>, owner-agnostica.
    internal static class PathRecipe
    {
        internal static string MacCanonicalRoot(string brand)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home)) home = Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrEmpty(home))
                throw new InvalidOperationException("HOME non risolvibile (fail-loud, mai path relativo).");
            return Path.Combine(home, "Library", "Application Support", brand);
        }
    }
}
