// Stand-in for the LethalLevelLoader mod, which can't run here: the loaded moons and their routes.
using System.Collections.Generic;

namespace LethalLevelLoader
{
    public class ExtendedLevel : UnityEngine.ScriptableObject
    {
        public string NumberlessPlanetName;
        public SelectableLevel SelectableLevel;
        public bool IsRouteLocked, IsRouteHidden;
    }

    public static class PatchedContent
    {
        public static List<ExtendedLevel> ExtendedLevels { get; } = new();
    }
}
