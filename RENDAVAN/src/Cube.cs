/*
 * Builds a 16×16×16 voxel block and turns it into indexed mesh data for drawing. The constructor
 * marks solid tiles (the whole bottom layer plus the twelve edges of the grid's bounding box) and
 * then calls GenerateGeometry. GenerateGeometry walks every tile and emits a textured quad for
 * each face of a solid tile that is not hidden by a neighbour of the same type. It overwrites
 * vertices, indices and lineIndices together, so they match tiles only as of its last call.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace _RENDAVAN
{
    public class Cube
    {
        /// <summary>
        /// Half the edge length of one tile in world units; tile positions are shifted by numTiles
        /// * halfSize = 16 * 8 = 128 so the grid is centred on the origin.
        /// </summary>
        public static int halfSize = 8;
        /// <summary>
        /// Edge length of one tile: 8 * 2 = 16, so the whole grid spans 16 * 16 = 256 units, from
        /// -128 to +128 on each axis. It is computed once when the type initializes, so later
        /// changes to halfSize don't update it.
        /// </summary>
        public static int size = halfSize * 2;
        /// <summary>
        /// Tiles per axis; the tiles array, the loops and the boundary checks in GenerateGeometry
        /// all use it, so it must match the array's dimensions when the mesh is built.
        /// </summary>
        public static int numTiles = 16;

        /// <summary>
        /// Tile type per cell, indexed [x, y, z]: 0 is empty, and 1 and 2 are solid with different
        /// texture regions. Any other value produces no faces.
        /// </summary>
        public int[, ,] tiles;
        /// <summary>
        /// Four vertices per visible face, in the order GenerateGeometry found the faces.
        /// </summary>
        public VertexPositionNormalTexture[] vertices;
        /// <summary>
        /// Triangle-list indices into vertices, six per face (two triangles).
        /// </summary>
        public int[] indices;
        /// <summary>
        /// Line-list indices into vertices tracing each face's four edges, eight per face, for an
        /// outline of every quad.
        /// </summary>
        public int[] lineIndices;
        public CubeInfo[] adjacentCubes;
        public List<Particle> particles;

        /// <summary>
        /// clr is not used.
        /// </summary>
        public Cube(Color clr)
        {
            // All cells start at 0 (empty) because new int arrays are zero-filled.
            tiles = new int[numTiles, numTiles, numTiles];

            particles = new List<Particle>(100);

            for (int i = 0; i < numTiles; i++)
                for (int j = 0; j < numTiles; j++)
                    for (int k = 0; k < numTiles; k++)
                    {
                        // A cell lies on one of the grid's twelve outer edges when two of its
                        // three indices each sit at a boundary (0 or numTiles - 1). For example,
                        // (0, 0, 7) and (15, 3, 0) qualify but (0, 7, 7) does not. && binds
                        // tighter than ||, so the unparenthesised first clause groups correctly.
                        if (i == 0 && j == 0 ||
                            (i == 0 && k == 0) ||
                            (j == 0 && k == 0) ||
                            (i == numTiles-1 && j == numTiles-1) ||
                            (i == numTiles - 1 && k == numTiles - 1) ||
                            (j == numTiles - 1 && k == numTiles - 1) ||
                            (i == 0 && j == numTiles-1) ||
                            (i == 0 && k == numTiles-1) ||
                            (j == 0 && k == numTiles-1) ||
                            (i == numTiles-1 && j == 0) ||
                            (i == numTiles - 1 && k == 0) ||
                            (j == numTiles - 1 && k == 0))
                        {
                            tiles[i, j, k] = 1;
                        }
                        
                        // Separately from the edge test, the whole bottom layer (j == 0) is made
                        // solid, forming a floor.
                        if (j == 0)
                        {
                            tiles[i, j, k] = 1;
                        }
                    }

            // The mesh is built last so it reflects the tiles just set.
            GenerateGeometry();
        }

        /// <summary>
        /// Rebuilds the mesh from scratch on every call, reading only tiles and the static sizes,
        /// so it can be run again after tiles are edited.
        /// </summary>
        public void GenerateGeometry()
        {
            // Lists grow as faces are found because the number of visible faces isn't known in
            // advance.
            List<VertexPositionNormalTexture> verticesList = new List<VertexPositionNormalTexture>();
            List<int> indicesList = new List<int>();

            // Running vertex count. Each face's indices are offsets from its value when the face
            // began, and it ends equal to verticesList.Count.
            int index = 0;
            
            // Each face maps a 0.25-wide square of texture coordinates: type 1 uses u and v in [0,
            // 0.25], and type 2 shifts u to [0.25, 0.5].
            float texScale = 0.25f;

            for (int i = 0; i < numTiles; i++)
            {
                for (int j = 0; j < numTiles; j++)
                {
                    for (int k = 0; k < numTiles; k++)
                    {
                        // Minimum corner of the tile in world space. For example, i = 0 gives 0 *
                        // 16 - 16 * 8 = -128, and i = 15 gives 240 - 128 = 112, so its far face
                        // sits at 112 + 16 = 128.
                        float x = i * size - (numTiles * halfSize);
                        float y = j * size - (numTiles * halfSize);
                        float z = k * size - (numTiles * halfSize);

                        if (tiles[i, j, k] == 1)
                        {
                            // A face is emitted only when the neighbour across it is outside the
                            // grid or not type 1, so faces shared between two type-1 tiles are
                            // skipped. The boundary test comes first so short-circuit evaluation
                            // never indexes tiles at -1.
                            if (i == 0 || tiles[i - 1, j, k] != 1)
                            {
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y, z), new Vector3(-1, 0, 0), new Vector2(0, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y + size, z), new Vector3(-1, 0, 0), new Vector2(0, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y + size, z + size), new Vector3(-1, 0, 0), new Vector2(texScale, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y, z + size), new Vector3(-1, 0, 0), new Vector2(texScale, 0)));

                                // Corners 0..3 go around the face, and triangles (0, 1, 3) and (1,
                                // 2, 3) split it along the 1–3 diagonal. For the first face, index
                                // = 0 gives 0, 1, 3, 1, 2, 3, and index then becomes 4.
                                indicesList.Add(index); indicesList.Add(index + 1); indicesList.Add(index + 3);
                                indicesList.Add(index + 1); indicesList.Add(index + 2); indicesList.Add(index + 3);
                                index += 4;
                            }

                            // Same test toward +x; checking numTiles - 1 first keeps the lookup
                            // from reaching index numTiles.
                            if (i == numTiles - 1 || tiles[i + 1, j, k] != 1)
                            {
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y + size, z), new Vector3(1, 0, 0), new Vector2(texScale, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y, z), new Vector3(1, 0, 0), new Vector2(0, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y, z + size), new Vector3(1, 0, 0), new Vector2(0, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y + size, z + size), new Vector3(1, 0, 0), new Vector2(texScale, texScale)));

                                indicesList.Add(index); indicesList.Add(index + 1); indicesList.Add(index + 3);
                                indicesList.Add(index + 1); indicesList.Add(index + 2); indicesList.Add(index + 3);
                                index += 4;
                            }

                            // Faces on the grid boundary are never culled, so every floor tile
                            // draws its -y face because j == 0 has nothing below it.
                            if (j == 0 || tiles[i, j - 1, k] != 1)
                            {
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y, z), new Vector3(0, -1, 0), new Vector2(texScale, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y, z), new Vector3(0, -1, 0), new Vector2(0, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y, z + size), new Vector3(0, -1, 0), new Vector2(0, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y, z + size), new Vector3(0, -1, 0), new Vector2(texScale, texScale)));

                                indicesList.Add(index); indicesList.Add(index + 1); indicesList.Add(index + 3);
                                indicesList.Add(index + 1); indicesList.Add(index + 2); indicesList.Add(index + 3);
                                index += 4;
                            }

                            if (j == numTiles - 1 || tiles[i, j + 1, k] != 1)
                            {
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y + size, z), new Vector3(0, 1, 0), new Vector2(0, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y + size, z), new Vector3(0, 1, 0), new Vector2(texScale, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y + size, z + size), new Vector3(0, 1, 0), new Vector2(texScale, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y + size, z + size), new Vector3(0, 1, 0), new Vector2(0, texScale)));

                                indicesList.Add(index); indicesList.Add(index + 1); indicesList.Add(index + 3);
                                indicesList.Add(index + 1); indicesList.Add(index + 2); indicesList.Add(index + 3);
                                index += 4;
                            }

                            if (k == 0 || tiles[i, j, k - 1] != 1)
                            {
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y + size, z), new Vector3(0, 0, -1), new Vector2(0, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y, z), new Vector3(0, 0, -1), new Vector2(0, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y, z), new Vector3(0, 0, -1), new Vector2(texScale, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y + size, z), new Vector3(0, 0, -1), new Vector2(texScale, texScale)));

                                indicesList.Add(index); indicesList.Add(index + 1); indicesList.Add(index + 3);
                                indicesList.Add(index + 1); indicesList.Add(index + 2); indicesList.Add(index + 3);
                                index += 4;
                            }

                            if (k == numTiles - 1 || tiles[i, j, k + 1] != 1)
                            {
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y, z + size), new Vector3(0, 0, 1), new Vector2(0, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y + size, z + size), new Vector3(0, 0, 1), new Vector2(0, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y + size, z + size), new Vector3(0, 0, 1), new Vector2(texScale, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y, z + size), new Vector3(0, 0, 1), new Vector2(texScale, 0)));

                                indicesList.Add(index); indicesList.Add(index + 1); indicesList.Add(index + 3);
                                indicesList.Add(index + 1); indicesList.Add(index + 2); indicesList.Add(index + 3);
                                index += 4;
                            }
                        }
                        else if (tiles[i, j, k] == 2)
                        {
                            if (i == 0 || tiles[i - 1, j, k] != 2)
                            {
                                // Same corner layout as the type-1 -x face, but u is shifted by
                                // texScale to sample the second texture square.
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y, z), new Vector3(-1, 0, 0), new Vector2(texScale, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y + size, z), new Vector3(-1, 0, 0), new Vector2(texScale, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y + size, z + size), new Vector3(-1, 0, 0), new Vector2(texScale * 2, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y, z + size), new Vector3(-1, 0, 0), new Vector2(texScale * 2, 0)));

                                indicesList.Add(index); indicesList.Add(index + 1); indicesList.Add(index + 3);
                                indicesList.Add(index + 1); indicesList.Add(index + 2); indicesList.Add(index + 3);
                                index += 4;
                            }

                            if (i == numTiles - 1 || tiles[i + 1, j, k] != 2)
                            {
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y + size, z), new Vector3(1, 0, 0), new Vector2(texScale * 2, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y, z), new Vector3(1, 0, 0), new Vector2(texScale, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y, z + size), new Vector3(1, 0, 0), new Vector2(texScale, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y + size, z + size), new Vector3(1, 0, 0), new Vector2(texScale * 2, texScale)));

                                indicesList.Add(index); indicesList.Add(index + 1); indicesList.Add(index + 3);
                                indicesList.Add(index + 1); indicesList.Add(index + 2); indicesList.Add(index + 3);
                                index += 4;
                            }

                            if (j == 0 || tiles[i, j - 1, k] != 2)
                            {
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y, z), new Vector3(0, -1, 0), new Vector2(texScale * 2, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y, z), new Vector3(0, -1, 0), new Vector2(texScale, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y, z + size), new Vector3(0, -1, 0), new Vector2(texScale, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y, z + size), new Vector3(0, -1, 0), new Vector2(texScale * 2, texScale)));

                                indicesList.Add(index); indicesList.Add(index + 1); indicesList.Add(index + 3);
                                indicesList.Add(index + 1); indicesList.Add(index + 2); indicesList.Add(index + 3);
                                index += 4;
                            }

                            if (j == numTiles - 1 || tiles[i, j + 1, k] != 2)
                            {
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y + size, z), new Vector3(0, 1, 0), new Vector2(texScale, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y + size, z), new Vector3(0, 1, 0), new Vector2(texScale * 2, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y + size, z + size), new Vector3(0, 1, 0), new Vector2(texScale * 2, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y + size, z + size), new Vector3(0, 1, 0), new Vector2(texScale, texScale)));

                                indicesList.Add(index); indicesList.Add(index + 1); indicesList.Add(index + 3);
                                indicesList.Add(index + 1); indicesList.Add(index + 2); indicesList.Add(index + 3);
                                index += 4;
                            }

                            if (k == 0 || tiles[i, j, k - 1] != 2)
                            {
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y + size, z), new Vector3(0, 0, -1), new Vector2(texScale, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y, z), new Vector3(0, 0, -1), new Vector2(texScale, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y, z), new Vector3(0, 0, -1), new Vector2(texScale * 2, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y + size, z), new Vector3(0, 0, -1), new Vector2(texScale * 2, texScale)));

                                indicesList.Add(index); indicesList.Add(index + 1); indicesList.Add(index + 3);
                                indicesList.Add(index + 1); indicesList.Add(index + 2); indicesList.Add(index + 3);
                                index += 4;
                            }

                            if (k == numTiles - 1 || tiles[i, j, k + 1] != 2)
                            {
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y, z + size), new Vector3(0, 0, 1), new Vector2(texScale, 0)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x, y + size, z + size), new Vector3(0, 0, 1), new Vector2(texScale, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y + size, z + size), new Vector3(0, 0, 1), new Vector2(texScale * 2, texScale)));
                                verticesList.Add(new VertexPositionNormalTexture(new Vector3(x + size, y, z + size), new Vector3(0, 0, 1), new Vector2(texScale * 2, 0)));

                                indicesList.Add(index); indicesList.Add(index + 1); indicesList.Add(index + 3);
                                indicesList.Add(index + 1); indicesList.Add(index + 2); indicesList.Add(index + 3);
                                index += 4;
                            }
                        }
                    }
                }
            }

            // These arrays replace any previous mesh; with no solid tiles, both are empty.
            vertices = verticesList.ToArray();
            indices = indicesList.ToArray();

            // index now equals the vertex count, four per face, so index * 2 gives the eight line
            // indices each face needs.
            lineIndices = new int[index*2];
            index = 0;
            // Each pass outlines one quad with edges 0-1, 1-2, 2-3 and 3-0. For example, the
            // second face (vertices 4..7) fills slots 8..15 with 4, 5, 5, 6, 6, 7, 7, 4. The
            // length is a multiple of 8, so every pass fits, and an empty mesh skips the loop.
            for (int i = 0; i < lineIndices.Length-1; i += 8)
            {
                lineIndices[i] = index; lineIndices[i + 1] = index + 1;
                lineIndices[i + 2] = index + 1; lineIndices[i + 3] = index + 2;
                lineIndices[i + 4] = index + 2; lineIndices[i + 5] = index + 3;
                lineIndices[i + 6] = index + 3; lineIndices[i + 7] = index;
                index += 4;
            }
        }
    }
}
