/*
 * Unpacks the archive named by the first argument into a folder of the same base name under the
 * current directory, expanding packed entries with an LZW-style decoder. It then flips every
 * extracted image vertically and, if a scene.json was unpacked, rebuilds its materials and meshes
 * twice: as master.mtl plus model.obj, and as an Assimp scene exported to model.dae. The .dae is
 * then rewritten so texture-coordinate sources get new ids, and leftover raw files are deleted
 * from the top of the folder. Each stage reads files written by the one before, so their order
 * matters.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Assimp;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using Image = SixLabors.ImageSharp.Image;

namespace mviewExtractor;

internal class Program
{
    /// <summary>
    /// Reads bytes up to a zero terminator and decodes them as UTF-8; the terminator is consumed
    /// but not returned. At end of stream ReadByte throws, and Main's outer catch handles it.
    /// </summary>
    private static string ReadCStr(BinaryReader br)
    {
        var bytes = Array.Empty<byte>();
        const byte nullByte = 0;
        while (true)
        {
            var character = br.ReadByte();
            if (character == nullByte) break;
            Array.Resize(ref bytes, bytes.Length + 1);
            bytes[bytes.GetUpperBound(0)] = character;
        }

        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Decodes 12-bit codes packed two per three bytes. Dictionary entries are not copied; each is
    /// a start offset and length into the output already written. Returns null when the decoded
    /// size differs from unpackedSize, and an overflowing write throws IndexOutOfRangeException,
    /// which the caller catches.
    /// </summary>
    private static byte[]? Decompress(byte[] data, uint unpackedSize)
    {
        var output = new byte[unpackedSize];
        var outPos = 0;
        // 4096 slots, one per possible 12-bit code; codes below 256 are literal bytes and never
        // use these arrays.
        var entryStarts = new int[4096];
        var entryLengths = new int[4096];
        var nextCode = 256;
        var length = data.Length;
        var prevStart = 0;
        var prevLength = 1;
        // The first code is taken as the literal byte data[0], so decoding starts at code 1 and
        // the previous string is that single byte.
        output[outPos] = data[0];
        outPos++;
        long codeIndex = 1;
        // Code n starts at byte n + n/2. Code 1 reads bytes 1 and 2, code 2 bytes 3 and 4, code 3
        // bytes 4 and 5. The loop stops once the second byte of the next code would lie past the
        // end.
        while (codeIndex + (codeIndex >> 1) + 1 < length)
        {
            var lowByte = data[codeIndex + (codeIndex >> 1)];
            var highByte = data[codeIndex + (codeIndex >> 1) + 1];
            int code;
            // Odd codes take the high nibble of the first byte as their low 4 bits and the whole
            // next byte as their high 8. Even codes take the whole first byte plus the low nibble
            // of the next.
            if ((codeIndex & 1L) == 1L)
                code = lowByte >> 4 | highByte << 4;
            else
                code = lowByte | (highByte & 15) << 8;

            int currentStart;
            int currentLength;
            if (code < nextCode)
            {
                if (256 > code)
                {
                    currentStart = outPos;
                    currentLength = 1;
                    output[outPos] = Convert.ToByte(code);
                    ++outPos;
                }
                else
                {
                    currentStart = outPos;
                    currentLength = entryLengths[code];
                    var entryStart = entryStarts[code];
                    for (var index = entryStart; index < entryStart + currentLength; ++index)
                    {
                        output[outPos] = output[index];
                        ++outPos;
                    }
                }
            }
            else
            {
                // A code above the next free slot cannot be decoded, so decoding stops there and
                // the size check below returns null.
                if (code != nextCode) break;

                // A code equal to the next free slot is the one being defined now: the previous
                // string followed by its own first byte.
                currentStart = outPos;
                currentLength = prevLength + 1;
                for (var index = prevStart; index < prevStart + prevLength; ++index)
                {
                    output[outPos] = output[index];
                    ++outPos;
                }

                output[outPos] = output[prevStart];
                ++outPos;
            }

            // The new entry is the previous string plus one byte. The current output begins right
            // after the previous output (prevStart + prevLength == currentStart), so the byte at
            // that offset is the current string's first byte. Example: previous "AB" at offset 0
            // and current "C" at offset 2 give entry start 0, length 3, which is "ABC".
            entryStarts[nextCode] = prevStart;
            entryLengths[nextCode] = prevLength + 1;
            ++nextCode;
            prevStart = currentStart;
            prevLength = currentLength;
            // After the 4096th slot the table restarts at 256 and later entries overwrite the old
            // ones; the stream has no clear code.
            if (4096 <= nextCode) nextCode = 256;

            ++codeIndex;
        }

        return outPos == unpackedSize ? output : null;
    }

    /// <summary>
    /// Missing arguments, a missing input file or a folder that cannot be recreated end the run
    /// silently. A read failure during extraction prints the message, sets exit code 1 and skips
    /// every later stage.
    /// </summary>
    private static void Main(string[] args)
    {
        if (args.Length == 0) return;
        var input = args[0];
        if (!File.Exists(input)) return;
        var folder = Path.Combine(Environment.CurrentDirectory, Path.GetFileNameWithoutExtension(input));
        var scenePath = Path.Combine(folder, "scene.json");
        var masterMtlPath = Path.Combine(folder, "master.mtl");
        var modelObjPath = Path.Combine(folder, "model.obj");
        var modelDaePath = Path.Combine(folder, "model.dae");
        try
        {
            // Any earlier output folder is deleted first, so files from a previous run never mix
            // with this one.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
        }
        catch (Exception)
        {
            return;
        }

        try
        {
            using var fs = new FileStream(input, FileMode.Open, FileAccess.Read);
            using var br = new BinaryReader(fs);
            var length = fs.Length;
            // Each entry is a name, a second zero-terminated string that is skipped, then three
            // 32-bit values (packed flag, stored size, unpacked size), then the stored bytes.
            while (fs.Position < length)
            {
                var fileNameStr = ReadCStr(br);
                ReadCStr(br);
                var compressedFlag = br.ReadUInt32();
                var sizeCompressed = br.ReadUInt32();
                var unpackedSize = br.ReadUInt32();
                var dataRaw = br.ReadBytes((int)sizeCompressed);
                // Only a flag of 1 means packed. A failed decode leaves dataRaw null, so that
                // entry is skipped and extraction goes on with the next one.
                if (compressedFlag == 1)
                    try
                    {
                        dataRaw = Decompress(dataRaw, unpackedSize);
                    }
                    catch (IndexOutOfRangeException)
                    {
                        dataRaw = null;
                    }
                if (dataRaw != null)
                {
                    var outPath = Path.GetFullPath(Path.Combine(folder, fileNameStr));
                    // Names that resolve outside the folder, for example through ".." or a rooted
                    // path, are not written.
                    if (!outPath.StartsWith(folder + Path.DirectorySeparatorChar)) continue;
                    var dir = Path.GetDirectoryName(outPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllBytes(outPath, dataRaw);
                }
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            Environment.ExitCode = 1;
            return;
        }

        try
        {
            string[] imageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tga" };

            // Every image anywhere in the folder is overwritten in place with a vertically flipped
            // copy. A file that fails to load or save is left as it was, and the rest are still
            // processed.
            foreach (var imgPath in Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories)
                         .Where(f => imageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())))
                try
                {
                    using var img = Image.Load(imgPath);
                    img.Mutate(x => x.Flip(FlipMode.Vertical));
                    img.Save(imgPath);
                }
                catch (Exception)
                {
                }
        }
        catch (Exception)
        {
        }


        // Without scene.json there is nothing to convert, and even the cleanup step is skipped.
        if (!File.Exists(scenePath)) return;
        var json = JObject.Parse(File.ReadAllText(scenePath));

        var scene = new Scene();
        scene.RootNode = new Assimp.Node("RootNode");

        var materialsList = new List<Assimp.Material>();
        var matNameToIndex = new Dictionary<string, int>();

        using (var mtlWriter = new StreamWriter(masterMtlPath))
        {
            // Each material goes both into master.mtl and into the Assimp scene. The .mtl always
            // names the texture, but the Assimp material only gets it when the file exists on
            // disk.
            foreach (var m in json["materials"] ?? new JArray())
            {
                var matName = m["name"]?.ToString() ?? "UnnamedMaterial";
                var texName = m["albedoTex"]?.ToString() ?? "";
                var absoluteTexPath = Path.Combine(folder, texName);

                mtlWriter.WriteLine($"newmtl {matName}");
                mtlWriter.WriteLine($"map_Ka {texName}");
                mtlWriter.WriteLine($"map_Kd {texName}");
                mtlWriter.WriteLine();

                var assimpMat = new Assimp.Material { Name = matName };

                if (!string.IsNullOrEmpty(texName) && File.Exists(absoluteTexPath))
                    assimpMat.AddProperty(new MaterialProperty("$tex.file", texName,
                        TextureType.Diffuse, 0));

                assimpMat.AddProperty(new MaterialProperty("$clr.diffuse", new Color4D(1.0f, 1.0f, 1.0f, 1.0f)));

                materialsList.Add(assimpMat);
                // With duplicate names the later material takes over the name, so submeshes using
                // it resolve to the last one.
                matNameToIndex[matName] = materialsList.Count - 1;
            }
        }

        scene.Materials.AddRange(materialsList);

        // OBJ indices are global across the whole file, so each mesh's 1-based face indices are
        // shifted by the vertex and UV counts of all meshes written before it.
        uint globalVertexOffset = 0;
        uint globalUvOffset = 0;

        using (var objWriter = new StreamWriter(modelObjPath))
        {
            objWriter.WriteLine("mtllib master.mtl");
            foreach (var meshInfo in json["meshes"] ?? new JArray())
            {
                var name = meshInfo["name"]?.ToString() ?? "UnnamedMesh";
                var bin = meshInfo["file"]?.ToString() ?? "";
                var binPath = Path.Combine(folder, bin);

                // Missing fields count as zero, except the index size, which defaults to 2 bytes.
                var wireCount = (uint?)meshInfo["wireCount"] ?? 0;
                var vCount = (uint?)meshInfo["vertexCount"] ?? 0;
                var secondaryTexCoordSize = (int?)meshInfo["secondaryTexCoord"] ?? 0;
                var vertexColorSize = (int?)meshInfo["vertexColor"] ?? 0;
                var indexSize = (int?)meshInfo["indexTypeSize"] ?? 2;

                // 32 bytes is 3 position, 2 UV and 3 normal floats; vertex colour adds 4 bytes and
                // a second UV set adds 8. Example: with both present the stride is 44, and 12
                // trailing bytes are skipped per vertex.
                var stride = 32;
                if (vertexColorSize > 0) stride += 4;
                if (secondaryTexCoordSize > 0) stride += 8;

                var meshFaces = Array.Empty<object[]>();
                var meshPositions = Array.Empty<double[]>();
                var meshUVs = Array.Empty<double[]>();
                var meshNormals = Array.Empty<double[]>();
                var meshMatNames = Array.Empty<string>();

                // A mesh whose file is missing writes nothing to the OBJ and gets no Assimp node,
                // and the global offsets stay unchanged.
                if (!string.IsNullOrEmpty(bin) && File.Exists(binPath))
                {
                    using (var fs = new FileStream(binPath, FileMode.Open))
                    using (var br = new BinaryReader(fs))
                    {
                        // The file is read in a fixed order: each submesh's triangle indices in
                        // JSON order, then the wire indices, then the vertices. Reading out of
                        // this order would misalign every later read.
                        foreach (var subMesh in meshInfo["subMeshes"] ?? new JArray())
                        {
                            var faces = Array.Empty<object>();
                            var matName = subMesh["material"]?.ToString() ?? "UnnamedMaterial";
                            var indexCount = (uint?)subMesh["indexCount"] ?? 0;

                            // Both formulas give indexCount / 3 for sizes 2 and 4. Example: 300
                            // indices give 100 triangles.
                            var faceCount = (int)(indexCount * (uint)indexSize / (3 * sizeof(ushort)));
                            if (indexSize == sizeof(uint))
                                faceCount = (int)(indexCount * (uint)indexSize / (3 * sizeof(uint)));

                            // 16-bit triangles are stored as int[] and 32-bit ones as uint[]; both
                            // output stages test for each type.
                            for (var i = 0; i < faceCount; i++)
                                if (indexSize == sizeof(ushort))
                                {
                                    var face = new int[] { br.ReadUInt16(), br.ReadUInt16(), br.ReadUInt16() };
                                    Array.Resize(ref faces, faces.Length + 1);
                                    faces[faces.GetUpperBound(0)] = face;
                                }
                                else
                                {
                                    var face = new[] { br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32() };
                                    Array.Resize(ref faces, faces.Length + 1);
                                    faces[faces.GetUpperBound(0)] = face;
                                }

                            Array.Resize(ref meshFaces, meshFaces.Length + 1);
                            meshFaces[meshFaces.GetUpperBound(0)] = faces;

                            Array.Resize(ref meshMatNames, meshMatNames.Length + 1);
                            meshMatNames[meshMatNames.GetUpperBound(0)] = matName;
                        }

                        // Skip the wire indices
                        br.BaseStream.Seek((uint)(wireCount * indexSize), SeekOrigin.Current);

                        // Vertices
                        for (var i = 0u; i < vCount; i++)
                        {
                            var pos = new double[] { br.ReadSingle(), br.ReadSingle(), br.ReadSingle() };
                            var uv = new double[] { br.ReadSingle(), br.ReadSingle() };
                            var normal = new[] { 0.0, 0.0, 0.0 };
                            if (stride >= 32) normal = new double[] { br.ReadSingle(), br.ReadSingle(), br.ReadSingle() };

                            // The 32 bytes of position, UV and normal have been read, so only the
                            // extra attributes are skipped.
                            var read = 32;
                            var remainder = stride - read;
                            if (remainder > 0)
                                br.ReadBytes(remainder);

                            Array.Resize(ref meshPositions, meshPositions.Length + 1);
                            meshPositions[meshPositions.GetUpperBound(0)] = pos;
                            Array.Resize(ref meshUVs, meshUVs.Length + 1);
                            meshUVs[meshUVs.GetUpperBound(0)] = uv;
                            Array.Resize(ref meshNormals, meshNormals.Length + 1);
                            meshNormals[meshNormals.GetUpperBound(0)] = normal;
                        }
                    }

                    // Vertices, UVs and normals are written once per mesh and shared by all of its
                    // submesh groups.
                    objWriter.WriteLine($"\n# Mesh: {name}");
                    foreach (var p in meshPositions)
                        objWriter.WriteLine(string.Create(CultureInfo.InvariantCulture, $"v {p[0]} {p[1]} {p[2]}"));
                    // V is written as 1 - v.
                    foreach (var uv in meshUVs)
                        objWriter.WriteLine(string.Create(CultureInfo.InvariantCulture, $"vt {uv[0]} {1 - uv[1]}"));
                    foreach (var n in meshNormals)
                        objWriter.WriteLine(string.Create(CultureInfo.InvariantCulture, $"vn {n[0]} {n[1]} {n[2]}"));

                    // Each submesh becomes its own group, named mesh_index, with its own usemtl
                    // line.
                    var subMeshIdx = 0;
                    foreach (var faces in meshFaces)
                    {
                        objWriter.WriteLine($"\ng {name}_{subMeshIdx}");
                        objWriter.WriteLine("usemtl " + meshMatNames[subMeshIdx]);
                        foreach (var face in faces)
                        {
                            uint[] indices;
                            if (face is int[] faceInt)
                                indices = faceInt.Select(x => (uint)x).ToArray();
                            else
                                indices = (uint[])face;

                            // Faces reference position and UV by the same index, which works
                            // because every mesh writes exactly one vt per v. Normals are written
                            // but not referenced.
                            objWriter.WriteLine(
                                $"f {indices[0] + 1 + globalVertexOffset}/{indices[0] + 1 + globalUvOffset} {indices[1] + 1 + globalVertexOffset}/{indices[1] + 1 + globalUvOffset} {indices[2] + 1 + globalVertexOffset}/{indices[2] + 1 + globalUvOffset}");
                        }

                        subMeshIdx++;
                    }

                    // The same data again for Assimp, with V flipped and stored in a 3D vector
                    // whose third component is 0.
                    var assimpPositions = meshPositions.Select(v => new Vector3D((float)v[0], (float)v[1], (float)v[2]))
                        .ToList();
                    var assimpUVs = meshUVs.Select(v => new Vector3D((float)v[0], 1.0f - (float)v[1], 0.0f)).ToList();
                    var assimpNormals = meshNormals.Select(n => new Vector3D((float)n[0], (float)n[1], (float)n[2]))
                        .ToList();

                    var sceneNode = new Assimp.Node(name, scene.RootNode);
                    scene.RootNode.Children.Add(sceneNode);

                    var subMeshIndex = 0;
                    foreach (var faces in meshFaces)
                    {
                        var matName = meshMatNames[subMeshIndex];
                        var aMesh = new Assimp.Mesh($"{name}_{subMeshIndex}", PrimitiveType.Triangle);

                        // Each submesh copies the mesh's full vertex list, so the submesh's
                        // original indices stay valid without remapping.
                        aMesh.Vertices.AddRange(assimpPositions);

                        if (assimpUVs.Count == assimpPositions.Count && assimpUVs.Count > 0)
                            aMesh.TextureCoordinateChannels[0].AddRange(assimpUVs);

                        if (assimpNormals.Count == assimpPositions.Count && assimpNormals.Count > 0)
                            aMesh.Normals.AddRange(assimpNormals);

                        foreach (var face in faces)
                        {
                            if (face is int[] fInt)
                                aMesh.Faces.Add(new Face(fInt));
                            else if (face is uint[] fUint)
                                aMesh.Faces.Add(new Face(fUint.Select(x => (int)x).ToArray()));
                        }

                        // Unknown material names leave MaterialIndex at its default.
                        if (matNameToIndex.ContainsKey(matName)) aMesh.MaterialIndex = matNameToIndex[matName];

                        scene.Meshes.Add(aMesh);
                        sceneNode.MeshIndices.Add(scene.Meshes.Count - 1);
                        subMeshIndex++;
                    }

                    // Both counters grow by the same amount because each vertex carries one UV.
                    globalVertexOffset += (uint)meshPositions.Length;
                    globalUvOffset += (uint)meshUVs.Length;
                }
            }
        }

        var exportSuccess = false;
        try
        {
            using var assimpContext = new AssimpContext();
            // Export failures are ignored; exportSuccess stays false and the .dae rewrite below is
            // skipped.
            exportSuccess = assimpContext.ExportFile(scene, modelDaePath, "collada");
        }
        catch (Exception)
        {
        }

        if (exportSuccess)
            try
            {
                var doc = XDocument.Load(modelDaePath);
                XNamespace ns = "http://www.collada.org/2005/11/COLLADASchema";
                var nsManager = new XmlNamespaceManager(new NameTable());
                nsManager.AddNamespace("ns", ns.NamespaceName);

                var idCounter = 0;
                var mapping = new Dictionary<string, string>();
                // Pass one gives every source that a mesh TEXCOORD input points to a new id,
                // EvilUV0, EvilUV1 and so on in document order, and sets its name to match.
                var texCoords = doc.Root?.XPathSelectElements("//ns:mesh//ns:input[@semantic='TEXCOORD']", nsManager) ??
                                Enumerable.Empty<XElement>();
                foreach (var elem in texCoords)
                {
                    var source = (string?)elem.Attribute("source");
                    if (string.IsNullOrEmpty(source) || !source.StartsWith("#")) continue;

                    var oldId = source.Substring(1);
                    // A source shared by several inputs is renamed only once.
                    if (mapping.ContainsKey(oldId)) continue;
                    var existingSource = doc.Root?.XPathSelectElement($"//ns:source[@id='{oldId}']", nsManager);
                    if (existingSource == null) continue;
                    var newId = $"EvilUV{idCounter}";
                    mapping[oldId] = newId;

                    existingSource.SetAttributeValue("id", newId);
                    var nameAttr = existingSource.Attribute("name");
                    if (nameAttr != null)
                        nameAttr.Value = newId;
                    else
                        existingSource.SetAttributeValue("name", newId);

                    idCounter++;
                }

                // Pass two points every input that referenced a renamed id, TEXCOORD or not, at
                // the new id. Without it those references would be left dangling.
                var allInputs = doc.Root?.XPathSelectElements("//ns:input[@source]", nsManager) ??
                                Enumerable.Empty<XElement>();
                foreach (var inputElem in allInputs)
                {
                    var source = (string?)inputElem.Attribute("source");
                    if (string.IsNullOrEmpty(source) || !source.StartsWith("#")) continue;

                    var oldId = source.Substring(1);
                    if (!mapping.TryGetValue(oldId, out var newId)) continue;

                    inputElem.SetAttributeValue("source", "#" + newId);
                }

                // Any exception in either pass skips this save, leaving the .dae as Assimp
                // exported it.
                doc.Save(modelDaePath);
            }
            catch (Exception)
            {
            }

        try
        {
            HashSet<string> trashExtensions = new()
                { ".sig", ".dat", ".json" };

            // Only the top level of the folder is scanned. Files with no extension or with .sig,
            // .dat or .json (case-sensitive) are deleted, which removes scene.json, unless the
            // base name is "model".
            foreach (var file in Directory.GetFiles(folder))
            {
                var ext = Path.GetExtension(file);

                if ((string.IsNullOrEmpty(ext) || trashExtensions.Contains(ext)) &&
                    Path.GetFileNameWithoutExtension(file) != "model")
                    File.Delete(file);
            }
        }
        catch (Exception)
        {
        }
    }
}
