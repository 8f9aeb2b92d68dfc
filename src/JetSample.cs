namespace ValriNex
{
    /// <summary>
    /// Plain per-sample values for a jet; nothing here checks or limits them.
    /// </summary>
    public struct JetSample
    {
        public Vec3d Offset;
        public Vec3d Tangent;
        public double Distance;
        public double Fraction;
        public double HalfWidth;
    }
}
