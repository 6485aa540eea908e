namespace ChatServer
{
    public class Item
    {
        public byte index;
        public byte type;

        public float posX;
        public float posY;
        public float posZ;
        
        public byte currentCubeIndex;

        public float qrotX;
        public float qrotY;
        public float qrotZ;
        public float qrotW;

        public int pick_up_frame;

        public bool enabled = true;
        /// <summary>
        /// 2700 frames equals GLOBALS.ITEM_PICK_UP_TIME, 30 * 90.
        /// </summary>
        public int wait_frames_reappear = 2700;
    }

}
