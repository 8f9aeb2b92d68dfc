/*
 * Plain settings for the sky drawing and a holder for its mesh layers, with default values and no
 * behaviour.
 */
namespace ValriNex {
    public class SkyLook {
        public double NearHandover;
        public double HorizonRadius = 2.954e13;
        public double NorthJet = 4.011e19;
        public double SouthJet = 6.171e19;
        public double GalaxyRadius = 1.697e20;
        public double FilamentLength = 9.0e19;
        public double Opening = 0.018;
        public double Wobble = 0.035;
        public float JetLight = 1f, LobeLight = 1f, GalaxyLight = 1f, CoreLight = 1f;
        public double Collimation = 2.954e17;
        public bool Lobes = true;
        public double ThinAngle = 1.0;
    }

    /// <summary>
    /// Each layer reference stays null until assigned.
    /// </summary>
    public class SkyLayers {
        public ISkyMesh Halo, Filaments, Lobes, HotSpots, DiskFar, Arc, Shadow;
        public ISkyMesh Ring, DiskNear, JetGlow, JetCore, Core, Spikes, Glints;
        public ISkyMesh GalaxyArt, Sparks;
    }
}
