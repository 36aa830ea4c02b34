/*
 * Builds replacement visuals for two item prefabs and loads embedded PNG textures. One set of
 * visuals comes from a packed model resource and the other from generated geometry. SensorRelic
 * and RubberRoll each take a material with a loaded shader from the prefab's own renderers and
 * clone and retint it. They then build meshes under the prefab's "attach" child, or under the root
 * when that child is absent. The original renderers are disabled only after the new meshes exist,
 * so an exception partway leaves the stock look visible. Every generated mesh goes through
 * AddMesh, and every quad goes through Quad, which fixes the winding order all surfaces rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace AbominationSensor
{
    internal static class Appearance
    {
        /// <summary>
        /// Replaces the prefab's look with the model in the embedded "SensorModel.bin" resource. It
        /// merges every part that shares a palette index into one mesh, so the number of child
        /// objects equals the number of palette entries that have any geometry.
        /// </summary>
        internal static void SensorRelic(GameObject prefab)
        {
            // includeInactive is true, so renderers on hidden children are also found here and
            // switched off at the end.
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            Material source = null;
            foreach (Renderer renderer in renderers)
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material && material.shader)
                    {
                        source = material;
                        break;
                    }
                }
            }
            // Throws before any GameObject is created, so a prefab without a usable material is
            // left untouched.
            if (!source)
            {
                throw new InvalidOperationException("Sensor model material unavailable.");
            }
            // RelicModel.Read receives the resource stream as returned, and the stream is not
            // disposed here.
            RelicModel model = RelicModel.Read(typeof(Appearance).Assembly.GetManifestResourceStream("AbominationSensor.SensorModel.bin"));
            GameObject root = new GameObject("RootBoundAbominationHeart");
            // The "attach" child is tried first, and the prefab root is the fallback when Find
            // returns null.
            root.transform.SetParent(prefab.transform.Find("attach") ?? prefab.transform, false);
            // Each palette entry becomes at most one child mesh, named after the entry and tinted
            // with its colour.
            for (int index = 0; index < model.palette.Length; index++)
            {
                List<Vector3> vertices = new List<Vector3>();
                List<int> triangles = new List<int>();
                foreach (RelicPart part in model.parts)
                {
                    if (part.material != index)
                    {
                        continue;
                    }
                    // Triangle indices in a part are local to that part, so they are shifted by
                    // the vertices already collected. If the first matching part added 4 vertices,
                    // index 0 of the second part becomes 4.
                    int offset = vertices.Count;
                    // Part vertices are a flat float array read as x, y, z triples, so its length
                    // is expected to be a multiple of three.
                    for (int coordinate = 0; coordinate < part.vertices.Length; coordinate += 3)
                    {
                        vertices.Add(new Vector3(part.vertices[coordinate], part.vertices[coordinate + 1], part.vertices[coordinate + 2]));
                    }
                    foreach (int triangle in part.triangles)
                    {
                        triangles.Add(offset + triangle);
                    }
                }
                // A palette entry that no part references produces no object and no material.
                if (vertices.Count == 0)
                {
                    continue;
                }
                RelicMaterial relicMaterial = model.palette[index];
                // Only the first three colour values are read, so alpha stays at the Color default
                // of 1.
                Color color = new Color(relicMaterial.color[0], relicMaterial.color[1], relicMaterial.color[2]);
                Material material = TintedMaterial(source, color);
                // TintedMaterial leaves emission off, and it is turned back on only for entries
                // with positive emission on shaders that support it. The glow is the tint scaled
                // by that factor, so colour (1, 0.2, 0) with emission 2 glows at (2, 0.4, 0).
                if (relicMaterial.emission > 0 && material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", color * relicMaterial.emission);
                }
                AddMesh(root.transform, relicMaterial.name, vertices, triangles, material);
            }
            // Disabling happens last, after every mesh was added, so the original model stays
            // visible if anything above throws.
            foreach (Renderer renderer in renderers)
            {
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Reads an embedded PNG named relative to the "AbominationSensor." resource prefix and
        /// decodes it into an uncompressed texture without mipmaps. A missing resource and
        /// undecodable data each throw with the asset name.
        /// </summary>
        internal static Texture2D LoadTexture(string name)
        {
            using (Stream s = typeof(Appearance).Assembly.GetManifestResourceStream("AbominationSensor." + name))
            using (MemoryStream copy = new MemoryStream())
            {
                if (s == null)
                {
                    throw new InvalidOperationException("Missing sensor asset: " + name);
                }
                s.CopyTo(copy);
                // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded image.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, copy.ToArray()))
                {
                    throw new InvalidOperationException("Invalid sensor asset: " + name);
                }
                return texture;
            }
        }

        /// <summary>
        /// Returns a clone of source whose look depends only on color. The texture is set to white
        /// so the tint is not multiplied by the source image, and the normal map is removed.
        /// Emission is reset to off with a white emission map, so a caller enabling emission gets
        /// exactly the colour it sets.
        /// </summary>
        private static Material TintedMaterial(Material source, Color color)
        {
            Material material = UnityEngine.Object.Instantiate(source);
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", Texture2D.whiteTexture);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            if (material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", null);
            }
            if (material.HasProperty("_EmissionMap"))
            {
                material.SetTexture("_EmissionMap", Texture2D.whiteTexture);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Color.black);
            }
            material.DisableKeyword("_EMISSION");
            return material;
        }

        /// <summary>
        /// Replaces the prefab's look with a generated hollow roll plus spiral edge and cord
        /// details, all using one near-black, low-gloss clone of the prefab's material. It uses the
        /// same material search and the same disable-last order as SensorRelic.
        /// </summary>
        internal static void RubberRoll(GameObject prefab)
        {
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            Material source = null;
            foreach (Renderer renderer in renderers)
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material && material.shader)
                    {
                        source = material;
                        break;
                    }
                }
            }
            if (!source)
            {
                throw new InvalidOperationException("No loaded material on Rubber's source prefab.");
            }
            Material rubber = UnityEngine.Object.Instantiate(source);
            if (rubber.HasProperty("_MainTex"))
            {
                rubber.SetTexture("_MainTex", Texture2D.whiteTexture);
            }
            if (rubber.HasProperty("_Color"))
            {
                rubber.SetColor("_Color", new Color(0.045f, 0.045f, 0.05f));
            }
            if (rubber.HasProperty("_EmissionColor"))
            {
                rubber.SetColor("_EmissionColor", Color.black);
            }
            if (rubber.HasProperty("_EmissionMap"))
            {
                rubber.SetTexture("_EmissionMap", Texture2D.blackTexture);
            }
            if (rubber.HasProperty("_BumpMap"))
            {
                rubber.SetTexture("_BumpMap", null);
            }
            if (rubber.HasProperty("_Glossiness"))
            {
                rubber.SetFloat("_Glossiness", 0.3f);
            }
            rubber.DisableKeyword("_EMISSION");
            // Same parent choice as in SensorRelic: the "attach" child when present, otherwise the
            // root.
            Transform parent = prefab.transform.Find("attach") ?? prefab.transform;
            GameObject roll = new GameObject("RubberRoll");
            roll.transform.SetParent(parent, false);
            // The whole roll, including the detail meshes parented under it, is tilted 75 degrees
            // about the local Z axis.
            roll.transform.localRotation = Quaternion.Euler(0, 0, 75);
            Mesh mesh = new Mesh();
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            // Four rings of 49 vertices each, with the last vertex repeating the first at angle 2π
            // to close the seam. Rings 0 and 1 sit at radius 0.055 and rings 2 and 3 at radius
            // 0.043. Even rings lie at y = -0.16 and odd rings at y = 0.16, giving a tube 0.32
            // long with a 0.012 wall.
            for (int ring = 0; ring < 4; ring++)
            {
                for (int segment = 0; segment <= 48; segment++)
                {
                    float angle = segment * Mathf.PI * 2 / 48;
                    float radius = ring < 2 ? 0.055f : 0.043f;
                    vertices.Add(new Vector3(Mathf.Cos(angle) * radius, ring % 2 == 0 ? -0.16f : 0.16f, Mathf.Sin(angle) * radius));
                }
            }
            // Per segment, four quads are added: the outer wall (rings 0 and 1), the inner wall
            // (rings 2 and 3, wound the opposite way so it faces inward), the bottom rim (rings 0
            // and 2) and the top rim (rings 1 and 3). For segment 0 the outer wall is Quad(0, 1,
            // 50, 49).
            for (int segment = 0; segment < 48; segment++)
            {
                Quad(triangles, segment, segment + 1, 49 + segment + 1, 49 + segment);
                // 98 is the first index of ring 2, two rings of 49 in, and ring 3 starts 49 later
                // at 147.
                int outer = 98;
                Quad(triangles, outer + segment, outer + 48 + 1 + segment, outer + 48 + 1 + segment + 1, outer + segment + 1);
                Quad(triangles, segment, outer + segment, outer + segment + 1, segment + 1);
                Quad(triangles, 49 + segment, 49 + segment + 1, outer + 48 + 1 + segment + 1, outer + 48 + 1 + segment);
            }
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            roll.AddComponent<MeshFilter>().sharedMesh = mesh;
            roll.AddComponent<MeshRenderer>().sharedMaterial = rubber;
            AddRollDetails(roll.transform, rubber);
            foreach (Renderer renderer in renderers)
            {
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Adds two decorative meshes under parent, each with its own clone of the rubber material
        /// in a lighter grey. Both are emitted with front and back windings, so they render from
        /// either side regardless of culling.
        /// </summary>
        private static void AddRollDetails(Transform parent, Material rubber)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            // One flat spiral strip is built for each end of the roll. At y = ±0.162 it sits just
            // outside the caps at ±0.16, so it does not z-fight with them.
            for (int side = 0; side < 2; side++)
            {
                int first = vertices.Count;
                for (int step = 0; step <= 240; step++)
                {
                    float angle = step / 240f * Mathf.PI * 8;
                    // The angle runs to 8π, four full turns, while the radius grows linearly from
                    // 0.006 to 0.053. At step 120 the angle is 4π and the radius is 0.0295. Two
                    // vertices 0.003 apart give the strip its width.
                    float radius = 0.006f + 0.047f * step / 240f;
                    float y = side == 0 ? -0.162f : 0.162f;
                    vertices.Add(new Vector3(Mathf.Cos(angle) * (radius - 0.0015f), y, Mathf.Sin(angle) * (radius - 0.0015f)));
                    vertices.Add(new Vector3(Mathf.Cos(angle) * (radius + 0.0015f), y, Mathf.Sin(angle) * (radius + 0.0015f)));
                    if (step > 0)
                    {
                        // Each step appends two vertices, so the previous step's pair starts at
                        // first + (step - 1) * 2 and the current pair starts two indices later.
                        int index = first + (step - 1) * 2;
                        Quad(triangles, index, index + 1, index + 3, index + 2);
                        Quad(triangles, index + 2, index + 3, index + 1, index);
                    }
                }
            }
            Material edgeMaterial = UnityEngine.Object.Instantiate(rubber);
            if (edgeMaterial.HasProperty("_Color"))
            {
                edgeMaterial.SetColor("_Color", new Color(0.11f, 0.11f, 0.12f));
            }
            AddMesh(parent, "RolledEdges", vertices, triangles, edgeMaterial);

            vertices = new List<Vector3>();
            triangles = new List<int>();
            // A thin torus around the middle of the roll, on a grid of 49 by 9 vertices. Its major
            // radius is 0.057 and its tube radius is 0.0025, so its inner edge at 0.0545 lies just
            // inside the roll's 0.055 surface.
            for (int segment = 0; segment <= 48; segment++)
            {
                for (int point = 0; point <= 8; point++)
                {
                    float angle = segment * Mathf.PI * 2 / 48;
                    float cross = point * Mathf.PI * 2 / 8;
                    float around = 0.057f + 0.0025f * Mathf.Cos(cross);
                    vertices.Add(new Vector3(Mathf.Cos(angle) * around, 0.0025f * Mathf.Sin(cross), Mathf.Sin(angle) * around));
                    if (segment < 48 && point < 8)
                    {
                        // Rows are 9 vertices long, so i + 9 and i + 10 are the matching points in
                        // the next segment. The guard on segment and point keeps quads from
                        // reaching past the last row or column, which already duplicate the first.
                        int i = segment * 9 + point;
                        Quad(triangles, i, i + 1, i + 8 + 2, i + 8 + 1);
                        Quad(triangles, i + 8 + 1, i + 8 + 2, i + 1, i);
                    }
                }
            }
            Material threadMaterial = UnityEngine.Object.Instantiate(rubber);
            if (threadMaterial.HasProperty("_Color"))
            {
                threadMaterial.SetColor("_Color", new Color(0.23f, 0.23f, 0.24f));
            }
            AddMesh(parent, "BindingCord", vertices, triangles, threadMaterial);
        }

        /// <summary>
        /// Creates a child GameObject under parent with a new mesh built from the lists, with
        /// normals and bounds recalculated. The material is assigned as shared, so the caller owns
        /// it and the same instance is not copied per renderer.
        /// </summary>
        private static void AddMesh(Transform parent, string name, List<Vector3> vertices, List<int> triangles, Material material)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent, false);
            Mesh mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Splits the quad a-b-c-d into triangles (a, c, b) and (a, d, c). Every caller orders its
        /// corners for this winding, and swapping corner order flips the face.
        /// </summary>
        private static void Quad(List<int> triangles, int a, int b, int c, int d)
        {
            triangles.Add(a); triangles.Add(c); triangles.Add(b);
            triangles.Add(a); triangles.Add(d); triangles.Add(c);
        }
    }
}
