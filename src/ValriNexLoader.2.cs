using UnityEngine;

namespace ValriNex
{
    /// <summary>
    /// Makes the sky's own object once, at the main menu, and keeps it for good.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class ValriNexLoader : MonoBehaviour
    {
        private void Start()
        {
            // With its once flag, this add-on starts only at the first main menu, so one sky
            // object is made.
            GameObject o = new GameObject("ValriNex");
            DontDestroyOnLoad(o);
            o.AddComponent<SkyRenderer>();
        }
    }
}
