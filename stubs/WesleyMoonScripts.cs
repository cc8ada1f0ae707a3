// Stand-in for the WesleyMoonScripts mod, which can't run here: the cassette component of a videotape
// item, which the plugin finds by its name alone.
namespace WesleyMoonScripts.Components
{
    public class LevelCassetteItem : UnityEngine.MonoBehaviour
    {
        public string LevelSceneName, LoaderName;
        public bool unlockLevel;
    }
}
