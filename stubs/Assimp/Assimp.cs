// A small stand-in for AssimpNet, written for this program: AssimpNet is not served by the NuGet
// registry here. It holds only the members that src/Program.cs calls, and AssimpContext.ExportFile
// writes a COLLADA 1.4.1 document of triangle meshes from the scene it is given.
using System.Globalization;
using System.Xml.Linq;

namespace Assimp;

public enum TextureType
{
    Diffuse
}

public enum PrimitiveType
{
    Triangle
}

public readonly record struct Vector3D(float X, float Y, float Z);

public readonly record struct Color4D(float R, float G, float B, float A);

public class Face
{
    public Face(int[] indices) => Indices = indices.ToList();

    public List<int> Indices { get; }
}

public class MaterialProperty
{
    /// <summary>
    /// This stub drops the texture type and index, unlike AssimpNet, whose property keeps them.
    /// </summary>
    public MaterialProperty(string name, string value, TextureType type, int index)
    {
        Name = name;
        Value = value;
    }

    public MaterialProperty(string name, Color4D value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }
    public object Value { get; }
}

public class Material
{
    internal readonly Dictionary<string, object> Properties = new();

    public string Name { get; set; } = "";

    /// <summary>
    /// Here properties are keyed by name alone, so a later property with the same name replaces the
    /// earlier one; AssimpNet keys them by name, texture type and index.
    /// </summary>
    public void AddProperty(MaterialProperty property) => Properties[property.Name] = property.Value;
}

public class Mesh
{
    /// <summary>
    /// This stub ignores the primitive type, unlike AssimpNet, whose Mesh records it.
    /// </summary>
    public Mesh(string name, PrimitiveType primitiveType) => Name = name;

    public string Name { get; }
    public List<Vector3D> Vertices { get; } = new();
    public List<Vector3D> Normals { get; } = new();
    public List<Vector3D>[] TextureCoordinateChannels { get; } = Enumerable.Range(0, 8).Select(_ => new List<Vector3D>()).ToArray();
    public List<Face> Faces { get; } = new();
    public int MaterialIndex { get; set; }
}

public class Node
{
    public Node(string name, Node? parent = null)
    {
        Name = name;
        Parent = parent;
    }

    public string Name { get; }
    public Node? Parent { get; }
    public List<Node> Children { get; } = new();
    public List<int> MeshIndices { get; } = new();
}

public class Scene
{
    public Node RootNode { get; set; } = new("RootNode");
    public List<Material> Materials { get; } = new();
    public List<Mesh> Meshes { get; } = new();
}

public class AssimpContext : IDisposable
{
    private static readonly XNamespace Ns = "http://www.collada.org/2005/11/COLLADASchema";

    public bool ExportFile(Scene scene, string path, string formatId)
    {
        // Only "collada" writes a file here, and any other format id returns false, while Assimp
        // exports many formats.
        if (formatId != "collada") return false;
        var now = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture);
        var libraries = new[]
        {
            Library("library_images", scene.Materials.Select((m, i) => m.Properties.TryGetValue("$tex.file", out var file)
                ? new XElement(Ns + "image", new XAttribute("id", $"image-{i}"), new XElement(Ns + "init_from", file))
                : null)),
            Library("library_effects", scene.Materials.Select(Effect)),
            Library("library_materials", scene.Materials.Select((m, i) => new XElement(Ns + "material",
                new XAttribute("id", $"material-{i}"), new XAttribute("name", m.Name),
                new XElement(Ns + "instance_effect", new XAttribute("url", $"#effect-{i}"))))),
            Library("library_geometries", scene.Meshes.Select(Geometry)),
            Library("library_visual_scenes", new[]
            {
                new XElement(Ns + "visual_scene", new XAttribute("id", "scene"), VisualNode(scene, scene.RootNode))
            })
        };
        new XDocument(new XElement(Ns + "COLLADA", new XAttribute("version", "1.4.1"),
            new XElement(Ns + "asset", new XElement(Ns + "created", now), new XElement(Ns + "modified", now),
                new XElement(Ns + "up_axis", "Y_UP")),
            libraries.Where(l => l.HasElements),
            new XElement(Ns + "scene", new XElement(Ns + "instance_visual_scene", new XAttribute("url", "#scene"))))).Save(path);
        return true;
    }

    /// <summary>
    /// Dispose does nothing in this stub; in AssimpNet it frees the native resources the context
    /// holds.
    /// </summary>
    public void Dispose()
    {
    }

    private static XElement Library(string name, IEnumerable<XElement?> items) => new(Ns + name, items);

    private static XElement Effect(Material material, int i)
    {
        XElement diffuse;
        var parameters = new List<XElement>();
        if (material.Properties.ContainsKey("$tex.file"))
        {
            parameters.Add(new XElement(Ns + "newparam", new XAttribute("sid", $"surface-{i}"),
                new XElement(Ns + "surface", new XAttribute("type", "2D"), new XElement(Ns + "init_from", $"image-{i}"))));
            parameters.Add(new XElement(Ns + "newparam", new XAttribute("sid", $"sampler-{i}"),
                new XElement(Ns + "sampler2D", new XElement(Ns + "source", $"surface-{i}"))));
            diffuse = new XElement(Ns + "texture", new XAttribute("texture", $"sampler-{i}"), new XAttribute("texcoord", "CHANNEL0"));
        }
        else
        {
            var c = material.Properties.TryGetValue("$clr.diffuse", out var value) ? (Color4D)value : new Color4D(1, 1, 1, 1);
            diffuse = new XElement(Ns + "color", Floats(new[] { c.R, c.G, c.B, c.A }));
        }

        return new XElement(Ns + "effect", new XAttribute("id", $"effect-{i}"), new XAttribute("name", material.Name),
            new XElement(Ns + "profile_COMMON", parameters, new XElement(Ns + "technique", new XAttribute("sid", "common"),
                new XElement(Ns + "lambert", new XElement(Ns + "diffuse", diffuse)))));
    }

    private static XElement Geometry(Mesh mesh, int i)
    {
        var id = $"geometry-{i}";
        var channels = mesh.TextureCoordinateChannels.Select((uv, set) => (uv, set)).Where(c => c.uv.Count > 0).ToList();
        var inputs = new List<XElement> { Input("VERTEX", $"{id}-vertices") };
        if (mesh.Normals.Count > 0) inputs.Add(Input("NORMAL", $"{id}-normals"));
        inputs.AddRange(channels.Select(c => Input("TEXCOORD", $"{id}-uv{c.set}", c.set)));
        return new XElement(Ns + "geometry", new XAttribute("id", id), new XAttribute("name", mesh.Name),
            new XElement(Ns + "mesh",
                Source($"{id}-positions", mesh.Vertices, "X", "Y", "Z"),
                mesh.Normals.Count > 0 ? Source($"{id}-normals", mesh.Normals, "X", "Y", "Z") : null,
                channels.Select(c => Source($"{id}-uv{c.set}", c.uv, "S", "T")),
                new XElement(Ns + "vertices", new XAttribute("id", $"{id}-vertices"), new XElement(Ns + "input",
                    new XAttribute("semantic", "POSITION"), new XAttribute("source", $"#{id}-positions"))),
                new XElement(Ns + "triangles", new XAttribute("material", $"material-{mesh.MaterialIndex}"),
                    new XAttribute("count", mesh.Faces.Count), inputs,
                    new XElement(Ns + "p", string.Join(" ", mesh.Faces.SelectMany(f => f.Indices))))));
    }

    private static XElement VisualNode(Scene scene, Node node) =>
        new(Ns + "node", new XAttribute("name", node.Name),
            node.MeshIndices.Select(m => new XElement(Ns + "instance_geometry", new XAttribute("url", $"#geometry-{m}"),
                scene.Meshes[m].MaterialIndex < scene.Materials.Count
                    ? new XElement(Ns + "bind_material", new XElement(Ns + "technique_common",
                        new XElement(Ns + "instance_material", new XAttribute("symbol", $"material-{scene.Meshes[m].MaterialIndex}"),
                            new XAttribute("target", $"#material-{scene.Meshes[m].MaterialIndex}"),
                            new XElement(Ns + "bind_vertex_input", new XAttribute("semantic", "CHANNEL0"),
                                new XAttribute("input_semantic", "TEXCOORD"), new XAttribute("input_set", 0)))))
                    : null)),
            node.Children.Select(child => VisualNode(scene, child)));

    private static XElement Input(string semantic, string source, int? set = null) =>
        new(Ns + "input", new XAttribute("semantic", semantic), new XAttribute("source", "#" + source),
            new XAttribute("offset", 0), set == null ? null : new XAttribute("set", set));

    private static XElement Source(string id, List<Vector3D> values, params string[] axes) =>
        new(Ns + "source", new XAttribute("id", id),
            new XElement(Ns + "float_array", new XAttribute("id", $"{id}-array"), new XAttribute("count", values.Count * axes.Length),
                Floats(values.SelectMany(v => new[] { v.X, v.Y, v.Z }.Take(axes.Length)))),
            new XElement(Ns + "technique_common", new XElement(Ns + "accessor", new XAttribute("source", $"#{id}-array"),
                new XAttribute("count", values.Count), new XAttribute("stride", axes.Length),
                axes.Select(a => new XElement(Ns + "param", new XAttribute("name", a), new XAttribute("type", "float"))))));

    private static string Floats(IEnumerable<float> values) =>
        string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
}
