using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace _RENDAVAN
{
    /// <summary>
    /// A projectile moved once per Update call, with an optional drift that builds up into a
    /// downward curve.
    /// </summary>
    public class Bullet
    {
        public int playerIndex = -1;        //the index of the player who fired the gun
        public int gunIndex = -1;           //the index of the gun that fired
        public Vector3 pos;
        public Vector3 oldPos;
        public float speed;
        public Vector3 dir;
        public Particle particle;
        public int cubeIndex;
        public Matrix rotationMatrix;
        /// <summary>
        /// Sums speed each frame, so it counts straight-line steps only and ignores the gravity
        /// drift.
        /// </summary>
        public float totalDistanceTraveled;		//to compare against max travel distance of rocket

		public Vector3 gravity;					//significnace of all of this is for gravity affected bullets
		public Vector3 gravityVelocity;			//vector that will add up to create a curve on the bullet path like a parabola
		public float maxDistance;				//as always this is the maximum distance, in this case, it is the length of this direction vector
		public bool doAreaDamage;				//for the rocket, does damage to others that are within the rocket bullets damage radius

        public Bullet()
        {
            this.pos = Vector3.Zero;
            this.dir = Vector3.Forward;
            this.particle = null;
            this.cubeIndex = 0;
            this.rotationMatrix = new Matrix();
            this.gravityVelocity = Vector3.Zero;
            gravity = Vector3.Zero;
        }
        public Bullet(int cubeIndex_, Matrix rotationMatrix_, Particle p)
        {
            this.pos = Vector3.Zero;
            this.dir = Vector3.Forward;
            this.particle = p;
            this.cubeIndex = cubeIndex_;
            this.rotationMatrix = rotationMatrix_;

            //doesn't require gravity to be on, but it is similar to physics combined with guns
            gravityVelocity = Vector3.Zero;
            gravity = Vector3.Zero;
        }
        /// <summary>
        /// Order matters: oldPos must be saved before any movement so the segment from oldPos to
        /// pos covers the whole step.
        /// </summary>
        public void Update()
        {
            this.oldPos = pos;
            pos += dir * speed;

            //if gravity is affecting the shot, the shot goes in a curve shape downward
            gravityVelocity += gravity;
            pos += gravityVelocity;
            // Adds speed, not the length of dir * speed, so this equals real distance only while
            // dir is unit length.
            totalDistanceTraveled += speed;
        }
    }
}
