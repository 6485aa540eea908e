/*
 * Builds a 16-by-16-by-16 grid of integer tiles, where 1 marks a filled tile and 0 an empty one;
 * the constructor fills the cube's twelve edges and the whole j == 0 layer.
 */
using Microsoft.Xna.Framework;

namespace ChatServer
{
    public class Cube
    {
        public static int halfSize = 8;
        public static int size = 16;
        public static int numTiles = 16;
        public int[,,] tiles;

        public Cube()
        {
            tiles = new int[numTiles, numTiles, numTiles];
            for (int i = 0; i < numTiles; i++)
            {
                for (int j = 0; j < numTiles; j++)
                {

                    for (int h = 0; h < numTiles; h++)
                    {
                        // A tile lies on an edge when at least two of its indices sit at 0 or
                        // numTiles-1; for example (0,5,15) has i at 0 and h at 15, so it is set,
                        // while (5,5,5) stays 0.
                        if (i==0 && j==0 || i==0 && h==0 ||j==0 && h==0 ||
                            i==numTiles-1 && j== numTiles-1 || i ==numTiles-1 && h==numTiles-1|| j ==numTiles-1 && h == numTiles-1 ||
                            i == 0 && j == numTiles - 1 || i == 0 && h == numTiles - 1 || j == 0 && h == numTiles - 1 ||
                            i == numTiles - 1 && j == 0 || i == numTiles - 1 && h == 0 || j == numTiles - 1 && h == 0)
                        {
                            tiles[i, j, h] = 1;
                        }
                        if (j ==0)
                        {
                            tiles[i, j, h] = 1;
                        }
                    }

                }
            }
        }
    }
}
