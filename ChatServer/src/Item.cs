/*
 * Plain record of one item's server-side state: its slot and type, position, cube index, qrot
 * components and pick-up timing.
 */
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
        /// Starts at GLOBALS.ITEM_PICK_UP_TIME, which is 30 * 90 = 2700.
        /// </summary>
        public int wait_frames_reappear = GLOBALS.ITEM_PICK_UP_TIME;
    }

}
