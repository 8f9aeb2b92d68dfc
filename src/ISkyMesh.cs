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
}
