/*
 * Holds one player's connection id, slot index, name, position, rotation, combat stats and
 * selected gun as public fields that other code reads and writes directly.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ChatServer
{
    public class Player
    {
        public long unique_connection;
        public byte index;
        public string name;

        public float posX;
        public float posY;
        public float posZ;

        public int frags;
        public int lastTimeKilled = -1000;
        public byte health;
        public int lastStateRecieved;
        public byte currentCubeIndex;

        public float qrotX;
        public float qrotY;
        public float qrotZ;
        public float qrotW;

        public float leftrightRot;
        public float updownRot;

        public byte currentGun;

        /// <summary>
        /// A unique_connection of 0 marks the slot as having no connection.
        /// </summary>
        public bool IsOnline()
        {
            return (this.unique_connection != 0);
        }
    }
}
