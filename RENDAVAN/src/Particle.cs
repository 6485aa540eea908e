using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace _RENDAVAN
{
    //the update function a particle runs every frame: BasicUpdate, TrailUpdate, FlashUpdate or BulletUpdate
    public delegate void updateDel(Particle p);

    //similar to bullet class
    public class Particle
    {
	    public int cubeIndex;                   //this allows for rotating the cube image on itself
	    public Matrix rotation;
        //updates
        public Vector3 pos;
        public int life;			            //for tracer, a few frames usually to be usable
        public int life_max;                    //used to fade the particle out over its lifetime
        public bool isPointSprite;
	    public Vector3 scale;			        //for impact effect
	    public Vector3 scaleVel;		        //change scale increment per frame
	    public Vector3 dir;			            //normal direction velocity
	    public float alpha;

        public ParticleMesh mesh;
        //function pointer to a function that updates the particle which is static so that all particles only use one copy of this function
        public updateDel update;
        //---------------------------------------------------------
        public Particle(int cubeIndex_, Matrix rotation_, ParticleSetup setup)
	    {
		    cubeIndex = cubeIndex_;
            rotation = rotation_;
            // Every particle copies the model into its own mesh, so each can fade its own vertex
            // colours without touching others.
            this.mesh = new ParticleMesh(setup.model);
            //---------------------------------------------------------
            //updates
            this.life = setup.lifetime;
            this.life_max = setup.lifetime;
            isPointSprite = false;
            this.scale = new Vector3(setup.scaleX, setup.scaleY, 1f);
            this.scaleVel = new Vector3(setup.scaleXVel, setup.scaleYVel, 0f);
            dir = Vector3.Forward;
            this.alpha = 1f;
            //---------------------------------------------------------
            if(setup.updateFunction != null)
                this.update = setup.updateFunction;
            else
                this.update = BasicUpdate;
	    } //end Particle
        //*********************************************************
        public Particle(int cubeIndex_, Matrix rotation_, Model model, updateDel updateFunction)
        {
            cubeIndex = cubeIndex_;
            rotation = rotation_;
            this.mesh = new ParticleMesh(model);
            //---------------------------------------------------------
            //updates
            life = 600;
            life_max = 600;
            isPointSprite = false;
            this.scale = new Vector3(1f, 1f, 1f);
            this.scaleVel = new Vector3(0f, 0f, 0f);
            dir = Vector3.Forward;
            this.alpha = 1f;
            //---------------------------------------------------------
            if (updateFunction != null)
                this.update = updateFunction;
            else
                this.update = BasicUpdate;
        } //end Particle
        //*********************************************************
        public void SetLifeTime(int lifetime)
        {
            life = lifetime;
            life_max = lifetime;
        }
        //*********************************************************
        public void Update()
	    {
            // Delegate chosen at construction; never null since the constructors fall back to
            // BasicUpdate.
            update(this);
	    } //end Update
        //*********************************************************
        public static void BasicUpdate(Particle p)
        {
            p.life--;
        }
        //*********************************************************
        public static void TrailUpdate(Particle p)
        {
            p.life--;
            // Squaring makes the fade drop fast early: at half life alpha is 0.25. life_max must
            // be nonzero or this divides by zero.
            p.alpha = (float)p.life / (float)p.life_max;
            p.alpha *= p.alpha;
            p.scale += p.scaleVel;

            for (int i = 0; i < p.mesh.verts.Count(); i++)
			    p.mesh.verts[i].Color = new Color(1, 1, 1, p.alpha);
        }
        //*********************************************************
        public static void FlashUpdate(Particle p)
        {
            p.life--;
            p.alpha = (float)p.life / (float)p.life_max;
            p.alpha *= p.alpha;

            for (int i = 0; i < p.mesh.verts.Count(); i++)
                p.mesh.verts[i].Color = new Color(1, 1, 1, p.alpha);
        }
        //*********************************************************
        public static void BulletUpdate(Particle p)
        {
            p.life--;
        }
        //*********************************************************
    } //end Particle

}
