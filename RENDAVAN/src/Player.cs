/*
 * Extends PhysicsBox with a player's health, score, view angles, owned guns, crouching and a
 * separate rocket-jump velocity. GetVelocity returns vel plus the rocket-jump part, and setting
 * any axis through a SetVelocity method clears that axis's rocket part. SetIsOnGround(true) decays
 * the rocket part and re-arms the single crouch jump that SetCrouching allows per airborne period.
 * Respawn and the constructor restore health to 100 and copy the shared default gun list.
 */
using System;
using Microsoft.Xna.Framework;
//=============================================================
namespace _RENDAVAN {
    //=========================================================    
    public class Player : PhysicsBox {
	    //ints
        public int frameCount;

        //bytes
        public byte index;

        //others
        public string name;
        public int health;
        public int frags;
        //---------------------------------------------------------
        public float leftrightRot;           //player left-right rotation
        public float updownRot;              //player up-down rotation
        //---------------------------------------------------------
        public bool[] ownedGuns = new bool[GLOBALS.MAX_GUNS];
        /// <summary>
        /// Static and shared by all players; RespawnGuns copies it into each player's ownedGuns,
        /// and it stays all false until something sets it.
        /// </summary>
        public static bool[] defaultOwnedGuns = new bool[GLOBALS.MAX_GUNS];
        //---------------------------------------------------------        
        public bool isCrouching;
        private bool m_crouchJumpUsed;   //only allows crouch jumps once
        public byte currentGun;

        public Vector3 rocketJumpVel;
        //---------------------------------------------------------
        float m_halfWidth;                  //for crouching    
        float m_halfHeight;                 //for crouching    

        public float temp_jumpVelocity;
        //---------------------------------------------------------
        //*********************************************************
        public Player(float x, float y, float z, float halfWidth, float halfHeight, float halfDepth) {
            // Kept so crouching can halve ext.Y and standing up can restore it.
            this.m_halfWidth = halfWidth;
            this.m_halfHeight = halfHeight;

            pos = new Vector3(x, y, z);
            ext = new Vector3(halfWidth, halfHeight, halfWidth);
            vel = new Vector3(0, 0, 0);
            oldPos = new Vector3(x, y, z);
            isOnGround = false;

            rocketJumpVel = new Vector3(0, 0, 0);

		    health = 100;
            currentRotation = Matrix.Identity;
            RespawnGuns();
	    }
        //*********************************************************
        public void SetCrouching(bool value)  {
            // Acts only on a change of state, so holding crouch does not repeat the halving or the
            // boost. Crouching halves the vertical half extent, for example 24 to 12, without
            // moving pos.
            if (value != isCrouching) {
                isCrouching = value;
                if (isCrouching) {
                    ext.Y = 0.50f * m_halfHeight;

                    // Granted only while airborne and rising, and once until the next ground
                    // contact: vel.Y 1.0 becomes 1.2.
                    if (!isOnGround && this.vel.Y>0 && !m_crouchJumpUsed)
                    {
                        m_crouchJumpUsed = true;

                        vel.Y += GLOBALS.PLAYER_CROUCH_JUMP_VELOCITY;
                    }
                } else {
                    //standing up
                    ext.Y = m_halfHeight;
                }   
            }
        } //end SetCrouching
        public override void SetIsOnGround(bool value)
	    {
            //do it just for this boolean because we want to reset it with every new  movement, not every frame
            if (value == true)
            {
                m_crouchJumpUsed = false;
                
                //rocket jump velocity is a separate vector from the ground-based only movement
                rocketJumpVel *= 0.9f;
                // Each grounded call keeps 90% of the rocket velocity. Components below 0.001 are
                // zeroed so they end rather than shrink forever; a component of 10 reaches zero on
                // the 88th call.
                if (Math.Abs(rocketJumpVel.X) < 0.001f)
                    rocketJumpVel.X = 0;
                if (Math.Abs(rocketJumpVel.Y) < 0.001f)
                    rocketJumpVel.Y = 0;
                if (Math.Abs(rocketJumpVel.Z) < 0.001f)
                    rocketJumpVel.Z = 0;
            }

            isOnGround = value;
	    } //end SetIsOnGround
        //*********************************************************
        public void Respawn() {
		    // Only health and guns reset; position, velocity, crouching and frags stay as they
		    // are.
		    health = 100;
		    RespawnGuns();
	    } //end Respawn
        //*********************************************************
        public void RespawnGuns() {
		    for (int i=0; i<GLOBALS.MAX_GUNS; i++)
			    this.ownedGuns[i] = defaultOwnedGuns[i];
	    } //end RespawnGuns
        //*********************************************************
        public int GetDefaultGun() {
            // Returns the lowest owned gun index, or -1 when none is owned, as with the default
            // list left all false.
            for (int i = 0; i < GLOBALS.MAX_GUNS; i++) {
                if (this.ownedGuns[i])
                    return i;
            }
            return -1;
        }
        //*********************************************************
        public override Vector3 GetVelocity()
        {
            // Ground movement and rocket push are summed: vel (-1,0,0) with rocketJumpVel
            // (3,0.5,0) gives (2,0.5,0).
            return this.vel + this.rocketJumpVel;
        } //end GetVelocity
        //*********************************************************
        public override void SetVelocityX(float value)
        {
            // The rocket part is cleared, so GetVelocity then returns the value set.
            this.vel.X = value;
            this.rocketJumpVel.X = 0;
        } //end SetVelocityX
        //*********************************************************
        public override void SetVelocityY(float value)
        {
            // Same rule as X: the rocket part of this axis is dropped.
            this.vel.Y = value;
            this.rocketJumpVel.Y = 0;
        } //end SetVelocityY
        //*********************************************************
        public override void SetVelocityZ(float value)
        {
            this.vel.Z = value;
            this.rocketJumpVel.Z = 0;
        } //end SetVelocityZ
        //*********************************************************
    } //end Player
    //=========================================================
} //end Namespace
