using System;
using Microsoft.Xna.Framework;

namespace ChatServer
{
    public static class GLOBALS
    {
        public const int MAX_PLAYERS = 32;
        public const int MAX_ITEMS = 32;
        public const int MAX_GUNS = 10;
        /// <summary>
        /// Each player gets 12 ints in a GameState snapshot, of which SavePlayer fills the first
        /// five.
        /// </summary>
        public const int PLAYER_CLASS_SIZE = 12;
        public const int NUMBER_OF_STATES = 64;

        public const float ITEM_PICK_UP_DISTANCE = 20;
        public const int ITEM_PICK_UP_TIME = 30 * 90;
        public const int PLAYER_RESURRECT_TIME = 6 * 30;

        public const int ITEM_TYPE_SPAWN_POSITION = 13;

        /// <summary>
        /// These shared one-element buffers make the casts unsafe to call from several threads at
        /// once.
        /// </summary>
        private static float[] _floatcast = new float[1];
        private static int[] _intcast = new int[1];

        public const int MAX_CUBES = 8;
        public static int CastToInt(float value)
        {
            int num = 0;

            _floatcast[0] = value;
            _intcast[0] = num;
            // Copies the raw 4 bytes, so the float's bit pattern is kept exactly rather than
            // rounded; e.g. 1.0f becomes 0x3F800000.
            Buffer.BlockCopy(_floatcast, 0, _intcast, 0, 4);

            return _intcast[0];
        }

        public static float CastFromInt(int value)
        {
            float num = 0f;

            _intcast[0] = value;
            _floatcast[0] = num;
            Buffer.BlockCopy(_intcast, 0, _floatcast, 0, 4);

            return _floatcast[0];
        }

        public static Cube[] cubes = new Cube[MAX_CUBES];

    }
}
