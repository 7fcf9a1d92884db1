// Stand-in for the game's helpers Utils (XZ distances, prefab names, byte compression) and DUtils (smooth blends).
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => LengthXZ(a - b);

    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

    public static string GetPrefabName(GameObject go)
    {
        var name = go.name;
        var i = name.IndexOf("(Clone)");
        return (i < 0 ? name : name.Substring(0, i)).Trim();
    }

    public static byte[] Compress(byte[] data)
    {
        using (var output = new MemoryStream())
        {
            using (var gz = new GZipStream(output, CompressionMode.Compress)) gz.Write(data, 0, data.Length);
            return output.ToArray();
        }
    }

    public static byte[] Decompress(byte[] data)
    {
        using (var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            gz.CopyTo(output);
            return output.ToArray();
        }
    }
}

public static class DUtils
{
    public static float Lerp(float a, float b, float t) => Mathf.Lerp(a, b, t);
    public static float SmoothStep(float from, float to, float t) => Mathf.SmoothStep(from, to, t);
}
