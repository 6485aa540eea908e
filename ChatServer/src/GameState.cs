/*
 * Keeps a flat int snapshot of all players, one block of PLAYER_CLASS_SIZE ints each; SavePlayer
 * copies position, health and frags in, and LoadPlayer copies them back.
 */
namespace ChatServer
{
    class GameState
    {
        public static int size = GLOBALS.MAX_PLAYERS * GLOBALS.PLAYER_CLASS_SIZE;
        public int[] data = new int[size];

        public int frameNum;

        void Init()
        {
            for (int i = 0; i < size; i++)
            {
                data[i] = 0;
            }
        }
        
        void SavePlayer(Player p)
        {
            // The block starts at index * 12, so player 3 fills slots 36 to 40 and leaves the
            // block's other seven slots alone; an index of 32 or more falls outside the 384-int
            // array.
            int startPos = ((p.index) * GLOBALS.PLAYER_CLASS_SIZE);
            data[startPos + 0] = GLOBALS.CastToInt(p.posX);
            data[startPos + 1] = GLOBALS.CastToInt(p.posY);
            data[startPos + 2] = GLOBALS.CastToInt(p.posZ);
            data[startPos + 3] = p.health;
            data[startPos + 4] = p.frags;
        }

        void LoadPlayer(Player p)
        {
            int startPos = ((p.index) * GLOBALS.PLAYER_CLASS_SIZE);
            p.posX = GLOBALS.CastFromInt(data[startPos + 0]);
            p.posY = GLOBALS.CastFromInt(data[startPos + 1]);
            p.posZ = GLOBALS.CastFromInt(data[startPos + 2]);
            p.health = (byte)data[startPos + 3];
            p.frags = data[startPos + 4];
        }
    }
}
