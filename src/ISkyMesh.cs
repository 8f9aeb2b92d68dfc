/*
 * Declares an interface that adds points returning ints and builds quads from four ints, plus a
 * plain record of vectors and doubles.
 */
namespace ValriNex
{
    public interface ISkyMesh
    {
        /// <summary>
        /// Returns an index that Quad takes to refer to this vertex.
        /// </summary>
        int Add(Vec3d fromCameraMetres, float u, float v, Rgba colour);
        void Quad(int a, int b, int c, int d);
    }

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
        public double Spine;
        public double Folds;
    }
}
