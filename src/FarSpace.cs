/*
 * Started once at the main menu and kept across scenes: Start publishes the instance through Here
 * and hooks each helper, Update and LateUpdate drive the per-frame helpers while FlightGlobals
 * exists, and the two handlers pass events on to Arrivals and SkyMods.
 */
using UnityEngine;

namespace ValriNex
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class FarSpace : MonoBehaviour
    {
        public static FarSpace Here { get; private set; }

        void Start()
        {
            Here = this;
            DontDestroyOnLoad(this);
            Arrivals.Hook();
            MapOrigin.Hook();
            LocalSun.Hook();
            SkyMods.Hook();
            StockSuns.Hook();
            GroundStations.Hook();
            HomeLight.Hook();
            AngleGuard.Hook();
            Debug.Log("[ValriNex] far space: ready");
        }

        void Update()
        {
            HomeLight.Keep();
            if (FlightGlobals.fetch != null) LocalSun.EachFrame(LocalSun.Here());
            // Say is called on every frame where a warning is set, the scene is the space center
            // and two seconds of that scene have passed.
            if (HomeLight.Warning != null && HighLogic.LoadedScene == GameScenes.SPACECENTER && Time.timeSinceLevelLoad > 2f)
                HomeLight.Say();
        }

        void LateUpdate()
        {
            if (FlightGlobals.fetch != null) SkyMods.EachFrame(LocalSun.Here());
        }

        public void Arrived(GameEvents.HostedFromToAction<Vessel, CelestialBody> move)
        {
            Arrivals.Arrived(move.host, move.to);
        }

        public void Shifted(Vector3d by, Vector3d besides)
        {
            // Only the shift is passed on; the second vector is not used.
            SkyMods.Shifted(by);
        }
    }
}
