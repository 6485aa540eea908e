/*
 * Holds shared game constants, two helpers that carry float bits through int storage, the table of
 * cubes, and the byte codes for message types and item commands.
 */
using System;
using Microsoft.Xna.Framework;

namespace ChatServer
{
    public static class GLOBALS
    {
        public const int MAX_PLAYERS = 32;
        public const int MAX_ITEMS = 32;
        public const int MAX_GUNS = 10;
        public const int PLAYER_CLASS_SIZE = 12;
        public const int NUMBER_OF_STATES = 64;

        public const float ITEM_PICK_UP_DISTANCE = 20;
        public const int ITEM_PICK_UP_TIME = 30 * 90;
        public const int PLAYER_RESURRECT_TIME = 6 * 30;

        public const int ITEM_TYPE_SPAWN_POSITION = 13;
        /// <summary>
        /// The gun in slot 0, which every player owns.
        /// </summary>
        public const int GUN_DEFAULT = 0;

        private static float[] _floatcast = new float[1];
        private static int[] _intcast = new int[1];

        public const int MAX_CUBES = 8;
        /// <summary>
        /// Copies the four raw bytes of the float into an int instead of converting its value, so
        /// 1.0f becomes 0x3F800000. CastFromInt reverses this exactly, which lets floats travel
        /// through int arrays such as the game state. Both helpers reuse the same two static
        /// one-element buffers.
        /// </summary>
        public static int CastToInt(float value)
        {
            _floatcast[0] = value;
            Buffer.BlockCopy(_floatcast, 0, _intcast, 0, 4);

            return _intcast[0];
        }

        public static float CastFromInt(int value)
        {
            _intcast[0] = value;
            Buffer.BlockCopy(_intcast, 0, _floatcast, 0, 4);

            return _floatcast[0];
        }

        /// <summary>
        /// Eight slots, each null until a Cube is assigned to it.
        /// </summary>
        public static Cube[] cubes = new Cube[MAX_CUBES];

    }

    /// <summary>
    /// The first byte of every data message, as the client reads and writes it.
    /// </summary>
    public enum MsgID : byte
    {
        PLAYER_CONNECTED = 0x00,
        /// <summary>
        /// Shares 0x00 with PLAYER_CONNECTED, so a leading zero byte maps to both names; 0x08 and
        /// 0x09 have no name.
        /// </summary>
        SEND_OWN_NAME = 0x00,
        SEND_OTHER_PLAYER_NAME = 0x01,
        PLAYER_DISCONNECTED = 0x02,
        GAME_STATE = 0x03,
        CHAT_TEXT = 0x04,
        MOVEMENT = 0x05,
        PLAYER_KILLED = 0x06,
        FRAGS = 0x07,
        VOXEL_CHANGE = 0x0a,
        VOXEL_CHANGE_BROADCAST = 0x0b,
        SEND_CUBES_DATA = 0x0c,
        ITEM_CREATE = 0x0d,
        ITEM_CHANGE_STATE = 0x0e,
        PLAYER_CHANGE_GUN = 0x0f,
        PLAYER_HIT = 0x10,
        PLAYER_SHOT = 0x11
    }

    public enum ITEM_COMMAND : byte
    {
        DISABLE = 0,
        ENABLE = 1,
        CHANGE_TYPE = 2,
        REMOVE = 3
    }
}
