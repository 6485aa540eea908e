/*
 * Describes one weapon type as a bundle of public settings. These cover firing behaviour, damage
 * in three distance bands with an optional range cutoff, bullet motion and area effects, sound,
 * texture and particle setup. The constructor fills a generic single-shot, instant-hit default,
 * and callers overwrite fields directly or through SetDamage. GetDamage is the only logic: it maps
 * a distance to one of the damages using the band limits in GLOBALS.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
//=============================================================
namespace _RENDAVAN
{
    //=========================================================
    //a gun fires only when ready; switching guns plays the switch animation first
    public enum GunState
    {
        GUN_STATE_READY,
        GUN_STATE_SWITCHING_GUNS
    }
    //=========================================================
    public class Gun
    {
        //---------------------------------------------------------
        public string name;
        //---------------------------------------------------------
        public Texture2D gunTex;
        public float animationGunRecoil;
        //---------------------------------------------------------
        public bool hasRepeatFire;
        public int fireRate;
        public int bulletsPerShot;
        public float bulletSpread;
        //---------------------------------------------------------
        public int damagePointBlank;
        public int damageMediumRange;
        public int damageLongRange;            
        public float maxiumRange;       //0 means no range limit
        //---------------------------------------------------------
        public bool instantHit;
        public float bulletSpeed;
        public Vector3 bulletGravityVelocity;
        public Vector3 bulletGravity;
        public float bulletMaxTravelDistance;
        public bool bulletAreaDamage;    //specifically for rocket
        public float bulletAreaDamageRadius;
        /// <summary>
        /// Neither this nor bulletAreaDamageRadius is applied in this class; they only describe the
        /// area hit.
        /// </summary>
        public int damageArea;
        public float bulletRocketJumpForce;
        //---------------------------------------------------------
        public ParticleSetup particleSetup;
        //---------------------------------------------------------
        public SoundEffect soundGunFired;
        //---------------------------------------------------------
        //*********************************************************
        public Gun()
        {
            name = "mystery gun";
            animationGunRecoil = 1.5f;
            //---------------------------------------------------------
            fireRate = 60;
            // The same value in all three bands keeps default damage independent of distance until
            // SetDamage changes it.
            damagePointBlank = 10;
            damageMediumRange = 10;
            damageLongRange = 10;
            hasRepeatFire = false;
            bulletsPerShot = 1;
            bulletSpread = 0f;
            // 0 switches the range cutoff in GetDamage off.
            maxiumRange = 0f;
            //---------------------------------------------------------
            instantHit = true;
		    bulletSpeed = 24.0f;
		    bulletGravityVelocity = Vector3.Zero;
		    bulletGravity = Vector3.Zero;
		    bulletMaxTravelDistance = 0f; 	//no max travel distance
		    bulletAreaDamage = false;
		    bulletAreaDamageRadius = 100f;
		    damageArea = 150;
		    bulletRocketJumpForce = 5f;		//for rocket jumping
            //---------------------------------------------------------
            particleSetup = new ParticleSetup();    //sets particle effect stuff later, blank for base
        }
        //*********************************************************
        public void SetDamage(int pointBlank, int mediumRange, int longRange)
        {
            this.damagePointBlank = pointBlank;
            this.damageMediumRange = mediumRange;
            this.damageLongRange = longRange;
        }
        //*********************************************************
        public int GetDamage(float range)
        {
            // Bands are checked in order: up to 50 gives point blank, up to 200 gives medium, and
            // beyond that long range unless maxiumRange is positive and exceeded. With maxiumRange
            // 300, distance 30 gives damagePointBlank, 120 gives damageMediumRange, 250 gives
            // damageLongRange and 500 gives 0. The cutoff is only tested past 200, so a
            // maxiumRange below 200 still leaves the two nearer bands at full damage.
            if(range <= GLOBALS.GUN_RANGE_POINT_BLANK)
                return damagePointBlank;
            else if(range <= GLOBALS.GUN_RANGE_MEDIUM)
                return damageMediumRange;
            else if(maxiumRange > 0 && range > maxiumRange)
                return 0;
            else
                return damageLongRange;
        }
        //*********************************************************
    }
    //=========================================================        
}
