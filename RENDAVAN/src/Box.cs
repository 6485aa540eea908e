/*
 * Builds a colored box as 24 vertices and 36 indices centered on the origin, and draws it through
 * an effect at a given position and scale. The constructor allocates the vertex array and lets
 * SetSize place the corners. It then colors every vertex and builds the index list. SetSize and
 * SetColor can later reshape or recolor the same arrays in place, and Draw reads them as they are
 * at call time. ParticleSetup is a plain settings holder that Particle's constructor reads for
 * model, lifetime, scale, scale velocity and update function.
 */
using Microsoft.Xna.Framework;
//=============================================================
using Microsoft.Xna.Framework.Graphics;


namespace _RENDAVAN
{
    //=========================================================
    public class Box
    {
        //---------------------------------------------------------
        //Properties
        public VertexPositionColor[] verts;
        /// <summary>
        /// Each face owns four consecutive vertices (face i uses verts 4i to 4i+3), and indices
        /// holds two triangles per face pointing into those four.
        /// </summary>
        public int[] indices;

        //---------------------------------------------------------
        //centered in middle of the cube
        //constantly holds the half size of this cube
        public Vector3 halfSize;
        
        //basic color
        public Color color;

        //*********************************************************
        public void SetSize(int sizeX, int sizeY, int sizeZ)
        {
            // Half of each integer size, so odd sizes give .5 extents: sizes (10, 4, 3) give
            // halfSize (5, 2, 1.5) and corners at ±5, ±2, ±1.5.
            halfSize = new Vector3(0.5f * sizeX, 0.5f * sizeY, 0.5f * sizeZ);

            //scale the original vertex list for new sized cube
            Vector3 a = new Vector3((float)sizeX * 0.5f, (float)sizeY * 0.5f, (float)sizeZ * 0.5f);
            
            // Faces in order: 0-3 at +X, 4-7 at -X, 8-11 at +Y, 12-15 at -Y, 16-19 at +Z, 20-23 at
            // -Z. The doubled signs only flip the other two coordinates so each face's corners run
            // around its edge, which the index pattern relies on. verts must already hold 24
            // entries, and only positions change here.
            verts[0].Position.X = 1f*a.X;		verts[0].Position.Y = a.Y*1f;		verts[0].Position.Z = -a.Z;
            verts[1].Position.X = 1f*a.X;		verts[1].Position.Y = -a.Y*1f;		verts[1].Position.Z = -a.Z;
            verts[2].Position.X = 1f*a.X;		verts[2].Position.Y = -a.Y*1f;		verts[2].Position.Z = a.Z;
            verts[3].Position.X = 1f*a.X;		verts[3].Position.Y = a.Y*1f;		verts[3].Position.Z = a.Z;
            verts[4].Position.X = -1f*a.X;	verts[4].Position.Y = a.Y*-1;		verts[4].Position.Z = -a.Z;
            verts[5].Position.X = -1f*a.X;	verts[5].Position.Y = -a.Y*-1;		verts[5].Position.Z = -a.Z;
            verts[6].Position.X = -1f*a.X;	verts[6].Position.Y = -a.Y*-1;		verts[6].Position.Z = a.Z;
            verts[7].Position.X = -1f*a.X;	verts[7].Position.Y = a.Y*-1;		verts[7].Position.Z = a.Z;
            verts[8].Position.X = a.X*1f*-1;	verts[8].Position.Y = 1f*a.Y;		verts[8].Position.Z = -a.Z;
            verts[9].Position.X = -a.X*1f*-1;	verts[9].Position.Y = 1f*a.Y;		verts[9].Position.Z = -a.Z;
            verts[10].Position.X = -a.X*1f*-1;	verts[10].Position.Y = 1f*a.Y;	verts[10].Position.Z = a.Z;
            verts[11].Position.X = a.X*1f*-1;	verts[11].Position.Y = 1f*a.Y;		verts[11].Position.Z = a.Z;
            verts[12].Position.X = a.X*-1f*-1;	verts[12].Position.Y = -1f*a.Y;	verts[12].Position.Z = -a.Z;
            verts[13].Position.X = -a.X*-1f*-1;	verts[13].Position.Y = -1f*a.Y;	verts[13].Position.Z = -a.Z;
            verts[14].Position.X = -a.X*-1f*-1;	verts[14].Position.Y = -1f*a.Y;	verts[14].Position.Z = a.Z;
            verts[15].Position.X = a.X*-1f*-1;	verts[15].Position.Y = -1f*a.Y;	verts[15].Position.Z = a.Z;
            verts[16].Position.X = a.X*1f;		verts[16].Position.Y = -a.Y;		verts[16].Position.Z = 1f*a.Z;
            verts[17].Position.X = -a.X*1f;		verts[17].Position.Y = -a.Y;		verts[17].Position.Z = 1f*a.Z;
            verts[18].Position.X = -a.X*1f;		verts[18].Position.Y = a.Y;		verts[18].Position.Z = 1f*a.Z;
            verts[19].Position.X = a.X*1f;		verts[19].Position.Y = a.Y;		verts[19].Position.Z = 1f*a.Z;
            verts[20].Position.X = a.X*-1;		verts[20].Position.Y = -a.Y;		verts[20].Position.Z = -1f*a.Z;
            verts[21].Position.X = -a.X*-1;		verts[21].Position.Y = -a.Y;		verts[21].Position.Z = -1f*a.Z;
            verts[22].Position.X = -a.X*-1;		verts[22].Position.Y = a.Y;		verts[22].Position.Z = -1f*a.Z;
            verts[23].Position.X = a.X*-1;		verts[23].Position.Y = a.Y;		verts[23].Position.Z = -1f*a.Z;
        } //end SetSize

        //*********************************************************
        public Box(int sizeX, int sizeY, int sizeZ, float r = 1f, float g = 1f, float b = 1f, float a = 1f)
        {
            // Allocated before SetSize, which writes into these 24 slots.
            verts = new VertexPositionColor[24];

            SetSize(sizeX, sizeY, sizeZ);
            
            color = new Color(r,g,b,a);
            for(int i=0; i<6;i++)
            {
                verts[i*4].Color = new Color(r,g,b,a);
                verts[i*4+1].Color = new Color(r,g,b,a);
                verts[i*4+2].Color = new Color(r,g,b,a);
                verts[i*4+3].Color = new Color(r,g,b,a);
            }
            //6 quad sides * 2 for each triangle on each quad * 3 for each vertex = 36 indices
            indices = new int[36];
            int index = 0;
            // Since each face's corners run around its edge, triangles (0,1,3) and (1,2,3) split
            // the quad along its 1-3 diagonal; face 2 starts at index 8 and yields 8,9,11,9,10,11.
            for(int i=0; i<6; i++)
            {
                indices[i*6+0] = index+0;
                indices[i*6+1] = index+1;
                indices[i*6+2] = index+3;
                indices[i*6+3] = index+1;
                indices[i*6+4] = index+2;
                indices[i*6+5] = index+3;
                index += 4;
            }
        } //end Box

        public void SetColor(float r, float g, float b, float a)
        {
            color = new Color(r,g,b,a);

            for(int i=0; i<6;i++)
            {
                verts[i*4].Color = new Color(r,g,b,a);
                verts[i*4+1].Color = new Color(r,g,b,a);
                verts[i*4+2].Color = new Color(r,g,b,a);
                verts[i*4+3].Color = new Color(r,g,b,a);
            }
        }

        /// <summary>
        /// Sets the rasterizer and blend states on the device and leaves them set after returning.
        /// The effect must define an xWorld parameter and a ColoredNoShading technique.
        /// </summary>
        public void Draw(GraphicsDevice device, Vector3 pos, Effect effect, float scale = 1.0f)
        {
            //disable culling to draw inside the cubes as well
            RasterizerState rasterizerState = new RasterizerState();
            rasterizerState.CullMode = CullMode.None;
            device.RasterizerState = rasterizerState;

            // world transform
            Matrix world = Matrix.CreateScale(scale) * Matrix.CreateTranslation(pos);

            // Scale is applied before translation, and the vertices are centered on the origin, so
            // the box grows about its own center; scale 2 at pos (0,10,0) spans twice halfSize
            // around y=10.
            effect.Parameters["xWorld"].SetValue(world);
            effect.CurrentTechnique = effect.Techniques["ColoredNoShading"];

            // With opaque blending the alpha in the vertex colors does not mix with what is
            // behind.
            device.BlendState = BlendState.Opaque;

            foreach(var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();

                // 12 triangles from 36 indices over all 24 vertices, drawn once per pass.
                device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
                    verts,
                    0, 
                    verts.Length,
                    indices,
                    0,
                    indices.Length/3,
                    VertexPositionColor.VertexDeclaration);
            }
        }
    }
    //---------------------------------------------------------
    //*********************************************************    
    public class ParticleSetup
    {
        /// <summary>
        /// If left null, Particle falls back to BasicUpdate, which only counts life down.
        /// </summary>
        public updateDel updateFunction;
        public Model model;
        
        /// <summary>
        /// Copied into both life and life_max, so the particle's fade starts from full alpha.
        /// </summary>
        public int lifetime = 60;
        public float scaleX = 1f;
        public float scaleY = 1f;

        /// <summary>
        /// Added to scale each update only by TrailUpdate; Particle always sets the Z scale
        /// velocity to 0.
        /// </summary>
        public float scaleXVel;
        public float scaleYVel;

        public ParticleSetup()
        {

        }
    }
}
