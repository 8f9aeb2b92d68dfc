/*
 * Runs once, at the first main menu, and creates a GameObject that survives scene loads and
 * carries the SkyRenderer.
 */
using UnityEngine;

namespace ValriNex
{
    // puts the sky renderer on an object that outlives every scene
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class ValriNexLoader : MonoBehaviour
    {
        private void Start()
        {
            GameObject holder = new GameObject("ValriNex");
            DontDestroyOnLoad(holder);
            holder.AddComponent<SkyRenderer>();
        }
    }
}
