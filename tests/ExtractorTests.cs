/*
 * Each test builds a .mview archive from byte entries, runs the built program on it through
 * Extract (a new temp folder, test.mview, output read back from the "test" subfolder), then checks
 * the files written there. The tests cover unpacking and decompression, the vertical flip of
 * textures, the OBJ, MTL and COLLADA files built from scene.json and its mesh files, removal of
 * top-level data files, and the runs that should write little or nothing. Run also fails a test on
 * any non-zero exit code.
 */
using System.Xml.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using static mviewExtractor.Tests.Mview;

namespace mviewExtractor.Tests;

public class ExtractorTests
{
    private static readonly XNamespace Collada = "http://www.collada.org/2005/11/COLLADASchema";

    [Fact]
    public void Unpack_WritesEveryEntryDecompressedIntoAFreshFolder()
    {
        var work = NewWorkFolder();
        Directory.CreateDirectory(Path.Combine(work, "test"));
        // A leftover file in the output folder must be gone after the run, so the folder is
        // expected to be emptied or recreated.
        File.WriteAllText(Path.Combine(work, "test", "stale.txt"), "old");

        // The four codes must expand to exactly the declared 7 bytes; the "../outside.txt" entry
        // checks that nothing is written above the output folder.
        var folder = Extract(work, [Entry("x.txt", Codes(97, 98, 256, 258), true, 7), Entry("sub/dir/y.txt", "stored"), Entry("../outside.txt", "x")]);

        Assert.Equal("abababa", File.ReadAllText(Path.Combine(folder, "x.txt")));
        Assert.Equal("stored", File.ReadAllText(Path.Combine(folder, "sub", "dir", "y.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "stale.txt")));
        Assert.False(File.Exists(Path.Combine(work, "outside.txt")));
    }

    [Fact]
    public void Textures_AreFlippedVertically_AndNonImagesLeftAsTheyWere()
    {
        // Png(Red, Blue) puts red on the top row, so after the flip blue must be at row 0; bad.png
        // cannot be decoded and must keep its bytes.
        var folder = Extract([Entry("a.png", Png(Red, Blue)), Entry("bad.png", "not an image")]);

        using var image = Image.Load<Rgba32>(Path.Combine(folder, "a.png"));
        Assert.Equal(Blue, image[0, 0]);
        Assert.Equal(Red, image[0, 1]);
        Assert.Equal("not an image", File.ReadAllText(Path.Combine(folder, "bad.png")));
    }

    [Fact]
    public void ObjAndMtl_AreWrittenFromTheScene_WithFacesOffsetAcrossMeshes()
    {
        var folder = Extract(TwoMeshScene());

        // matB still gets its map lines for b.png, although no b.png entry is in the archive.
        Assert.Equal(["newmtl matA", "map_Ka a.png", "map_Kd a.png", "", "newmtl matB", "map_Ka b.png", "map_Kd b.png", ""],
            File.ReadAllLines(Path.Combine(folder, "master.mtl")));
        var obj = File.ReadAllLines(Path.Combine(folder, "model.obj"));
        Assert.Equal("mtllib master.mtl", obj[0]);
        // MeshFile puts vertex i at (i, i + 0.5, -i); the two three-vertex meshes give six lines,
        // written with a dot although Run sets a German locale.
        Assert.Equal(["v 0 0.5 0", "v 1 1.5 -1", "v 2 2.5 -2", "v 0 0.5 0", "v 1 1.5 -1", "v 2 2.5 -2"],
            obj.Where(l => l.StartsWith("v ")));
        // Vertex 1 has uv (0.25, 0.75), so this line shows V written as 1 - 0.75 = 0.25.
        Assert.Contains("vt 0.25 0.25", obj);
        Assert.Contains("vn 0 0 1", obj);
        // m1's faces are offset by m0's three vertices and made 1-based: indices 2 1 0 become 6 5
        // 4; m0's two wire indices give no face.
        Assert.Equal(["g m0_0", "usemtl matA", "f 1/1 2/2 3/3", "g m1_0", "usemtl matB", "f 6/6 5/5 4/4", "g m1_1", "usemtl matA", "f 4/4 6/6 5/5"],
            obj.Where(l => l.StartsWith("g ") || l.StartsWith("usemtl ") || l.StartsWith("f ")));
    }

    [Fact]
    public void Collada_HoldsTheScene_WithTexCoordSourcesRenamedEvilUV()
    {
        var folder = Extract(TwoMeshScene());

        var dae = XDocument.Load(Path.Combine(folder, "model.dae"));
        // Only a.png is expected as an image, the one texture present in the archive.
        Assert.Equal("a.png", (string?)dae.Descendants(Collada + "image").Single().Element(Collada + "init_from"));
        Assert.Equal(["m0", "m1"], dae.Descendants(Collada + "visual_scene").Single().Element(Collada + "node")!.Elements(Collada + "node").Select(n => (string?)n.Attribute("name")));
        // Unlike the OBJ, these triangle lists keep each mesh's own indices, with no offset across
        // meshes.
        Assert.Equal(["0 1 2", "2 1 0", "0 2 1"], dae.Descendants(Collada + "p").Select(p => p.Value));
        Assert.Equal(["EvilUV0", "EvilUV1", "EvilUV2"],
            dae.Descendants(Collada + "mesh").Elements(Collada + "source").Select(s => (string)s.Attribute("id")!).Where(id => id.StartsWith("EvilUV")));
        Assert.Equal(["#EvilUV0", "#EvilUV1", "#EvilUV2"],
            dae.Descendants(Collada + "input").Where(i => (string?)i.Attribute("semantic") == "TEXCOORD").Select(i => (string?)i.Attribute("source")));
        // Every input must point at an id that exists, so the renaming must leave no dangling
        // reference.
        var ids = dae.Descendants().Select(e => (string?)e.Attribute("id")).ToHashSet();
        Assert.All(dae.Descendants(Collada + "input"), i => Assert.Contains(((string)i.Attribute("source")!)[1..], ids));
    }

    [Fact]
    public void CleanUp_DeletesTopLevelDataFiles_ButKeepsModelAndOthers()
    {
        var folder = Extract(TwoMeshScene().Concat([Entry("readme", "x"), Entry("x.sig", "x"), Entry("keep.txt", "x"), Entry("sub/y.dat", "x")]));

        // scene.json, the .dat mesh files, readme and x.sig are gone; keep.txt stays, and
        // sub/y.dat below shows that only the top level is cleaned.
        Assert.Equal(["a.png", "keep.txt", "master.mtl", "model.dae", "model.obj"],
            Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(folder, "sub", "y.dat")));
    }

    [Fact]
    public void Obj_Reads32BitIndices_WithVertexColourAndSecondaryUvStride()
    {
        // With 32-bit indices, one wire index and 12 extra bytes per vertex, a misread stride
        // would shift every vertex after the first.
        var folder = Extract([
            Entry("scene.json", """
                {"meshes": [{"name": "m", "file": "m.dat", "wireCount": 1, "vertexCount": 3, "indexTypeSize": 4,
                  "vertexColor": 1, "secondaryTexCoord": 1, "subMeshes": [{"material": "none", "indexCount": 3}]}]}
                """),
            Entry("m.dat", MeshFile(4, [2, 0, 1], 1, 3, 12))
        ]);

        var obj = File.ReadAllLines(Path.Combine(folder, "model.obj"));
        Assert.Equal(["v 0 0.5 0", "v 1 1.5 -1", "v 2 2.5 -2"], obj.Where(l => l.StartsWith("v ")));
        // Indices 2, 0, 1 become 3, 1, 2 once made 1-based.
        Assert.Contains("f 3/3 1/1 2/2", obj);
    }

    [Fact]
    public void QuietEnds_WriteNothingWithoutInput_AndOnlyUnpackWithoutScene()
    {
        var work = NewWorkFolder();
        // Neither a run with no arguments nor one naming a missing file may write anything, yet
        // both must exit with 0.
        Run(work);
        Run(work, "missing.mview");
        Assert.Empty(Directory.EnumerateFileSystemEntries(work));

        // Without scene.json the archive is only unpacked: x.dat is kept and no model files
        // appear.
        var folder = Extract([Entry("a.png", Png(Red, Blue)), Entry("x.dat", "x")]);
        Assert.Equal(["a.png", "x.dat"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Unpack_SkipsACompressedEntryWhoseUnpackedSizeDoesNotMatch()
    {
        // The codes give 7 bytes, so declared sizes of 9 and 5 both fail and those entries are
        // skipped, while the stored ok.txt is still written.
        var folder = Extract([Entry("bad.txt", Codes(97, 98, 256, 258), true, 9), Entry("long.txt", Codes(97, 98, 256, 258), true, 5), Entry("ok.txt", "ok")]);

        Assert.False(File.Exists(Path.Combine(folder, "bad.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "long.txt")));
        Assert.Equal("ok", File.ReadAllText(Path.Combine(folder, "ok.txt")));
    }
}
