/*
 * Reads a relic model from a binary stream: an Int32 count of palette materials, each a
 * length-prefixed UTF-8 name, three colour floats and an emission float, then an Int32 count of
 * parts, each a material index, a counted float array of vertex coordinates and a counted Int32
 * array of triangle indices. The data must hold these fields in exactly this order, and reading
 * disposes the stream.
 */
using System.IO;
using System.Text;

namespace AbominationSensor
{
    internal sealed class RelicModel
    {
        internal RelicMaterial[] palette;
        internal RelicPart[] parts;

        internal static RelicModel Read(Stream stream)
        {
            // Disposing the reader closes the stream too, so it cannot be read again afterwards.
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                RelicModel model = new RelicModel();
                model.palette = new RelicMaterial[reader.ReadInt32()];
                for (int index = 0; index < model.palette.Length; index++)
                {
                    model.palette[index] = new RelicMaterial
                    {
                        name = reader.ReadString(),
                        color = Floats(reader, 3),
                        emission = reader.ReadSingle()
                    };
                }
                model.parts = new RelicPart[reader.ReadInt32()];
                for (int index = 0; index < model.parts.Length; index++)
                {
                    RelicPart part = new RelicPart();
                    part.material = reader.ReadInt32();
                    // The stored count is of floats, not of vertices.
                    part.vertices = Floats(reader, reader.ReadInt32());
                    part.triangles = new int[reader.ReadInt32()];
                    for (int triangle = 0; triangle < part.triangles.Length; triangle++)
                    {
                        part.triangles[triangle] = reader.ReadInt32();
                    }
                    model.parts[index] = part;
                }
                return model;
            }
        }

        /// <summary>
        /// A stream that ends before count floats throws EndOfStreamException; a negative count
        /// throws when the array is made.
        /// </summary>
        private static float[] Floats(BinaryReader reader, int count)
        {
            float[] values = new float[count];
            for (int index = 0; index < count; index++)
            {
                values[index] = reader.ReadSingle();
            }
            return values;
        }
    }

    internal sealed class RelicPart
    {
        internal int material;
        internal float[] vertices;
        internal int[] triangles;
    }

    internal sealed class RelicMaterial
    {
        internal string name;
        internal float[] color;
        internal float emission;
    }
}
