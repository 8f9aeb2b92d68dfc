// Stand-in for the game's own assembly (not the real game): its double-precision math.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3d zero => new Vector3d(0, 0, 0);
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public Vector3d normalized { get { double m = magnitude; return m > 1e-300 ? this / m : zero; } }
    public Vector3d xzy => new Vector3d(x, z, y);
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator +(Vector3d a, Vector3 b) => a + (Vector3d)b;
    public static Vector3d operator +(Vector3 a, Vector3d b) => (Vector3d)a + b;
    public static Vector3d operator -(Vector3d a, Vector3 b) => a - (Vector3d)b;
    public static Vector3d operator -(Vector3 a, Vector3d b) => (Vector3d)a - b;
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.x * s, a.y * s, a.z * s);
    public static Vector3d operator *(double s, Vector3d a) => a * s;
    public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.x / s, a.y / s, a.z / s);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public override string ToString() => $"({x:G4}, {y:G4}, {z:G4})";
}

public struct QuaternionD
{
    public double x, y, z, w;
    public QuaternionD(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static QuaternionD identity => new QuaternionD(0, 0, 0, 1);
    public static Vector3d operator *(QuaternionD q, Vector3d v)
    {
        Vector3d u = new Vector3d(q.x, q.y, q.z);
        Vector3d t = Vector3d.Cross(u, v) * 2;
        return v + t * q.w + Vector3d.Cross(u, t);
    }
}

public static class UtilMath
{
    /// <summary>An angle brought into 0 to 2π, a turn at a time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static double ClampRadians(double angle)
    {
        while (angle > 2 * Math.PI) angle -= 2 * Math.PI;
        while (angle < 0) angle += 2 * Math.PI;
        return angle;
    }

    /// <summary>An angle brought into -π to π, a turn at a time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static double ClampRadiansPI(double angle)
    {
        while (angle > Math.PI) angle -= 2 * Math.PI;
        while (angle < -Math.PI) angle += 2 * Math.PI;
        return angle;
    }
}
