/*
 * Holds the movement state of an axis-aligned box: position, half extents, velocity, previous
 * position, orientation, a cube index and a ground flag. The ground setter and the velocity
 * accessors are virtual so a subclass such as Player can add its own effects. Callers that may
 * hold a subclass should go through GetVelocity and the SetVelocity methods rather than vel.
 */
using Microsoft.Xna.Framework;
//=============================================================
namespace _RENDAVAN {
    //=========================================================    
    public class PhysicsBox {        
        //bools
        protected bool isOnGround;                  

        //Matrix rotation
        public Matrix currentRotation;
        public int currentCubeIndex;

        public Vector3 pos;
        public Vector3 ext;
        public Vector3 vel;
        public Vector3 oldPos;
        //*********************************************************
        public PhysicsBox() {
        }
        //*********************************************************
        public PhysicsBox(float x, float y, float z, float halfWidth, float halfHeight) {
            pos = new Vector3(x, y, z);
            // Depth reuses the half width, so the box is square in plan; halfWidth 12 and
            // halfHeight 24 give a 24 by 48 by 24 box.
            ext = new Vector3(halfWidth, halfHeight, halfWidth);
            vel = new Vector3(0, 0, 0);
            oldPos = new Vector3(x, y, z);
            isOnGround = false;
        } //end PhysicsBox
        //*********************************************************
        public bool GetIsOnGround() {
            return isOnGround;
        } //end GetterIsOnGround
        //*********************************************************
        public virtual void SetIsOnGround(bool value) {
            isOnGround = value;
        } //end setterIsOnGround
        //*********************************************************
        public virtual Vector3 GetVelocity() {
            // The base version reports vel alone; Player's override adds more.
            return this.vel;
        } //end GetterVelocity
        //*********************************************************
        public virtual void SetVelocityX(float value) {
            this.vel.X = value;
        } //end setterVelocityX
        //*********************************************************
        public virtual void SetVelocityY(float value) {
            this.vel.Y = value;
        } //end setterVelocityY
        //*********************************************************
        public virtual void SetVelocityZ(float value) {
            this.vel.Z = value;
        } //end setterVelocityZ       
        //*********************************************************
    } //end PhysicsBox
    //=========================================================
} //end Namespace
