/*
 * Copies the geometry of a loaded Model into CPU-side arrays. ModelMesh keeps position, normal and
 * texture coordinate. ParticleMesh drops the normal and paints every vertex opaque white, so a
 * particle update can later fade it through vertex color.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Linq;

namespace _RENDAVAN
{
    public class ModelMesh
    {
        public VertexPositionNormalTexture[] verts;
        public short[] indices;
        public ModelMesh(Model model) 
        {
            // Only the first part of the first mesh is read, from the start of its buffers; the
            // code assumes VertexPositionNormalTexture vertex layout and 16-bit indices.
            verts = new VertexPositionNormalTexture[model.Meshes[0].MeshParts[0].VertexBuffer.VertexCount];
            indices = new short[model.Meshes[0].MeshParts[0].IndexBuffer.IndexCount];

            model.Meshes[0].MeshParts[0].VertexBuffer.GetData<VertexPositionNormalTexture>(verts, 0, model.Meshes[0].MeshParts[0].VertexBuffer.VertexCount);
            model.Meshes[0].MeshParts[0].IndexBuffer.GetData<short>(indices, 0, model.Meshes[0].MeshParts[0].IndexBuffer.IndexCount);

        }

        
    }

    //Copy of the ModelMesh class, except that it uses the VertexPositionColorTexture type
    public class ParticleMesh
    {
        public VertexPositionColorTexture[] verts;
        public short[] indices;

        public ParticleMesh(Model model)
        {
            VertexPositionNormalTexture[] verts_ = new VertexPositionNormalTexture[model.Meshes[0].MeshParts[0].VertexBuffer.VertexCount];
            indices = new short[model.Meshes[0].MeshParts[0].IndexBuffer.IndexCount];

            model.Meshes[0].MeshParts[0].VertexBuffer.GetData<VertexPositionNormalTexture>(verts_, 0, model.Meshes[0].MeshParts[0].VertexBuffer.VertexCount);
            model.Meshes[0].MeshParts[0].IndexBuffer.GetData<short>(indices, 0, model.Meshes[0].MeshParts[0].IndexBuffer.IndexCount);

            this.verts = new VertexPositionColorTexture[verts_.Count()];

            for(int i=0; i<this.verts.Count(); i++)
            {
                this.verts[i].Position = verts_[i].Position;
                // White with alpha 1 is the start that TrailUpdate and FlashUpdate overwrite as
                // life runs down.
                this.verts[i].Color = new Color(1.0f,1.0f,1.0f,1.0f);
                this.verts[i].TextureCoordinate = verts_[i].TextureCoordinate;
            }
        }
    } //end ParticleMesh class
}
