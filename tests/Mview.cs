using System.Diagnostics;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace mviewExtractor.Tests;

// Writes .mview archives and runs the built program on them, as its users do, in a fresh working folder.
internal static class Mview
{
    public static readonly Rgba32 Red = new(255, 0, 0), Blue = new(0, 0, 255);

    public static string NewWorkFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mview-" + Guid.NewGuid().ToString("N"))).FullName;

    public static void Run(string workFolder, params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { WorkingDirectory = workFolder };
        start.Environment["LC_ALL"] = "de_DE.UTF-8"; // a culture whose decimal separator is a comma
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "mviewExtractor.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    // Runs the program on test.mview made of the entries; returns the folder it writes.
    public static string Extract(string workFolder, IEnumerable<byte[]> entries)
    {
        File.WriteAllBytes(Path.Combine(workFolder, "test.mview"), entries.SelectMany(e => e).ToArray());
        Run(workFolder, "test.mview");
        return Path.Combine(workFolder, "test");
    }

    public static string Extract(IEnumerable<byte[]> entries) => Extract(NewWorkFolder(), entries);

    public static byte[] Entry(string name, byte[] data, bool compressed = false, int? unpackedSize = null)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.UTF8.GetBytes(name + "\0type\0"));
        writer.Write(compressed ? 1u : 0u);
        writer.Write((uint)data.Length);
        writer.Write((uint)(unpackedSize ?? data.Length));
        writer.Write(data);
        return stream.ToArray();
    }

    public static byte[] Entry(string name, string text) => Entry(name, Encoding.UTF8.GetBytes(text));

    // 12-bit codes: even ones take a byte and the low nibble of the next, odd ones the high nibble and the next byte.
    public static byte[] Codes(params int[] codes)
    {
        var bytes = new byte[(codes.Length * 12 + 7) / 8];
        for (var i = 0; i < codes.Length; i++)
        {
            var at = i * 3 / 2;
            if (i % 2 == 0)
            {
                bytes[at] = (byte)codes[i];
                bytes[at + 1] |= (byte)(codes[i] >> 8);
            }
            else
            {
                bytes[at] |= (byte)((codes[i] & 15) << 4);
                bytes[at + 1] = (byte)(codes[i] >> 4);
            }
        }

        return bytes;
    }

    public static byte[] Png(Rgba32 top, Rgba32 bottom)
    {
        using var image = new Image<Rgba32>(1, 2);
        image[0, 0] = top;
        image[0, 1] = bottom;
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    // A mesh file: the indices, wireCount wire indices, then vertex i at (i, i + 0.5, -i), uv (i / 4, 0.75),
    // normal (0, 0, 1), each followed by extraBytes of 0xFF (vertex colour, secondary UV set).
    public static byte[] MeshFile(int indexSize, int[] indices, int wireCount, int vertexCount, int extraBytes)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        foreach (var index in indices.Concat(new int[wireCount]))
            if (indexSize == 2) writer.Write((ushort)index);
            else writer.Write((uint)index);
        for (var i = 0; i < vertexCount; i++)
        {
            foreach (var f in new[] { i, i + 0.5f, -i, i / 4f, 0.75f, 0, 0, 1 }) writer.Write(f);
            writer.Write(Enumerable.Repeat((byte)0xFF, extraBytes).ToArray());
        }

        return stream.ToArray();
    }

    // Two materials (matA with a.png, matB whose texture is missing) and two meshes; m1 has two submeshes.
    public static byte[][] TwoMeshScene() =>
    [
        Entry("scene.json", """
            {"materials": [{"name": "matA", "albedoTex": "a.png"}, {"name": "matB", "albedoTex": "b.png"}],
             "meshes": [
              {"name": "m0", "file": "m0.dat", "wireCount": 2, "vertexCount": 3, "indexTypeSize": 2,
               "subMeshes": [{"material": "matA", "indexCount": 3}]},
              {"name": "m1", "file": "m1.dat", "wireCount": 0, "vertexCount": 3, "indexTypeSize": 2,
               "subMeshes": [{"material": "matB", "indexCount": 3}, {"material": "matA", "indexCount": 3}]}]}
            """),
        Entry("a.png", Png(Red, Blue)),
        Entry("m0.dat", MeshFile(2, [0, 1, 2], 2, 3, 0)),
        Entry("m1.dat", MeshFile(2, [2, 1, 0, 0, 2, 1], 0, 3, 0))
    ];
}
