using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace _RENDAVAN
{
    //constants
    public static class GLOBALS
    {
        /// <summary>
        /// Not const, so it can be changed at run time, unlike the values below.
        /// </summary>
        public static bool CREATIVE_MODE = false;

        public const int MAX_PLAYERS = 32;
	    public const int MAX_GUNS = 8;
        public const int MAX_ITEMS = 32;
	
        /// <summary>
        /// Items use a plain distance check rather than the physics boxes.
        /// </summary>
        public const float ITEM_WIDTH = 12f;        //generic item cube width and height, because items do not use physics motion, only use distance check
        public const float ITEM_HEIGHT = 12f;
	
        public const int ITEM_HEALTH_SMALL = 25;    //health to add to current health when item is picked up
        public const int ITEM_HEALTH_LARGE = 60;    //health to add to current health when item is picked up
        //---------------------------------------------------------
	    public const bool SOUND_PLAY_HEART_BEAT = true;	//when the player's health is low, you hear heart beat
	    public const int SOUND_HEART_BEAT_LIMIT = 45;
	    public const int SOUND_HEART_BEAT_LOWEST = 10;
        //---------------------------------------------------------
        public const bool ITEM_AUTO_SWITCH_WEAPONS = true;
        //---------------------------------------------------------
        public const int PLAYER_CLASS_SIZE = 12;      //for quick reference in current collision detection
	    public const int NUMBER_OF_STATES = 64;

	    /// <summary>
	    /// Negative because up is positive Y; gravity -0.07 per frame takes about 143 frames from
	    /// rest to reach it.
	    /// </summary>
	    public const float TERMINAL_VELOCITY = -10.0f;
        public const float JUMP_VELOCITY = 1.85f;
        /// <summary>
        /// Added on top of the current upward velocity, not a replacement for JUMP_VELOCITY.
        /// </summary>
        public const float PLAYER_CROUCH_JUMP_VELOCITY = 0.20f;            //crouch jumping is higher
        /// <summary>
        /// Half sizes, so a player is 24 wide and 48 tall.
        /// </summary>
        public const float PLAYER_WIDTH =  12.0f;      //all in half value
        public const float PLAYER_HEIGHT = 24.0f;
        public const float PLAYER_DEPTH =  8.0f;
        public const float PLAYER_GRAVITY = -0.07f;

        public const int PLAYER_HEATH_MAX_WITH_LARGE_MEDIKIT = 150;
        public const int PLAYER_RESURRECT_TIME = 180;

        //---------------------------------------------------------
        //the server uses these for calculating damage to all players for each bullet
        public const float GUN_RANGE_POINT_BLANK = 50f;
        public const float GUN_RANGE_MEDIUM = 200f;
        public const float GUN_RANGE_LONG = 2000f;
        //---------------------------------------------------------
        public const float ROCKET_JUMP_MAX_VELOCITY = 10f;
        //---------------------------------------------------------
        public const int DRAW_RECURSION_DEPTH = 3;
        //---------------------------------------------------------
        //for text_item messages
        public const int MESSAGE_DISPLAY_TIME = 600;    
    }

    /// <summary>
    /// Shared per-cube placement data; a struct so copies never alias.
    /// </summary>
    public struct CubeInfo//flyweight
    {
        public int index;
        public Vector3 translation;     //used in physics and what side the cube is orientated on
        public Matrix rotation;           //used in keeping the wall thickness in display

        public CubeInfo(int i, Vector3 trans, Matrix rot)
        {
            index = i;
            translation = trans;
            rotation = rot;
        }
    }
}
