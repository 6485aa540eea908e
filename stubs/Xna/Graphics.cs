// Stand-in for XNA Framework 4.0 (Microsoft.Xna.Framework.Graphics). Rendering is not rebuilt:
// Clear fills a back buffer of the window's size, which GetBackBufferData returns; every draw
// call, effect pass and render state is accepted and draws nothing. Texture2D keeps what SetData
// gives it and SaveAsPng writes that as a real PNG.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics
{
    [Flags]
    public enum ClearOptions { Target = 1, Stencil = 4 }
    public enum CompareFunction { Always, Equal }
    public enum CullMode { None, CullCounterClockwiseFace }
    public enum DepthFormat { Depth24Stencil8 }
    public enum FillMode { Solid, WireFrame }
    public enum PrimitiveType { TriangleList, LineList }
    public enum SpriteEffects { None }
    public enum SpriteSortMode { Immediate }
    public enum StencilOperation { Keep, IncrementSaturation, DecrementSaturation }
    public enum SurfaceFormat { Color }

    public class BlendState
    {
        public static readonly BlendState Opaque = new BlendState();
        public static readonly BlendState AlphaBlend = new BlendState();
        public static readonly BlendState Additive = new BlendState();
    }

    public class SamplerState
    {
        public static readonly SamplerState PointClamp = new SamplerState();
    }

    public class DepthStencilState
    {
        public bool DepthBufferEnable { get; set; } = true;
        public bool DepthBufferWriteEnable { get; set; } = true;
        public bool StencilEnable { get; set; }
        public int ReferenceStencil { get; set; }
        public CompareFunction StencilFunction { get; set; }
        public StencilOperation StencilPass { get; set; }
    }

    public class RasterizerState
    {
        public CullMode CullMode { get; set; } = CullMode.CullCounterClockwiseFace;
        public FillMode FillMode { get; set; }
        public float DepthBias { get; set; }
    }

    public class PresentationParameters
    {
        public int BackBufferWidth { get; internal set; }
        public int BackBufferHeight { get; internal set; }
        public SurfaceFormat BackBufferFormat => SurfaceFormat.Color;
    }

    public struct Viewport
    {
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public float AspectRatio => (float)Width / Height;
    }

    public class GraphicsDevice
    {
        private int[] backBuffer = new int[0];

        public PresentationParameters PresentationParameters { get; } = new PresentationParameters();
        public Viewport Viewport { get; private set; }
        public BlendState BlendState { get; set; } = BlendState.Opaque;
        public DepthStencilState DepthStencilState { get; set; } = new DepthStencilState();
        public RasterizerState RasterizerState { get; set; } = new RasterizerState();

        internal void Resize(int width, int height)
        {
            PresentationParameters.BackBufferWidth = width;
            PresentationParameters.BackBufferHeight = height;
            Viewport = new Viewport { Width = width, Height = height };
            backBuffer = new int[width * height];
        }

        public void Clear(Color color)
        {
            Clear(ClearOptions.Target, color, 1f, 0);
        }

        public void Clear(ClearOptions options, Color color, float depth, int stencil)
        {
            // Depth and stencil are ignored because this device has no such buffers, while XNA
            // also clears whichever of them the options name.
            if ((options & ClearOptions.Target) != 0)
                for (int i = 0; i < backBuffer.Length; i++)
                    backBuffer[i] = color.PackedValue;
        }

        public void GetBackBufferData<T>(T[] data) where T : struct
        {
            Buffer.BlockCopy(backBuffer, 0, data, 0, Math.Min(Buffer.ByteLength(backBuffer), Buffer.ByteLength(data)));
        }

        public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices,
            int[] indexData, int indexOffset, int primitiveCount, VertexDeclaration vertexDeclaration) where T : struct { }

        public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices,
            short[] indexData, int indexOffset, int primitiveCount, VertexDeclaration vertexDeclaration) where T : struct { }
    }

    public class Texture2D : IDisposable
    {
        private readonly int[] pixels;

        /// <summary>The blank 1x1 placeholder that ContentManager gives for missing art.</summary>
        internal Texture2D() : this(null, 1, 1, false, SurfaceFormat.Color) { }

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat format)
        {
            pixels = new int[width * height];
        }

        /// <summary>Holds no device memory, so there is nothing to release.</summary>
        public void Dispose() { }

        public void SetData<T>(T[] data) where T : struct
        {
            // This copies only as many bytes as both arrays hold, so an array that is too short or
            // too long is taken without complaint, where XNA throws when the data's size does not
            // match the texture.
            Buffer.BlockCopy(data, 0, pixels, 0, Math.Min(Buffer.ByteLength(data), Buffer.ByteLength(pixels)));
        }

        public void SaveAsPng(Stream stream, int width, int height)
        {
            int[] argb = new int[width * height];
            for (int i = 0; i < argb.Length; i++)
            {
                int c = pixels[i];
                argb[i] = (int)(c & 0xFF00FF00) | (c & 0xFF) << 16 | (c >> 16) & 0xFF;
            }
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                BitmapData bits = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(argb, 0, bits.Scan0, argb.Length);
                bitmap.UnlockBits(bits);
                bitmap.Save(stream, ImageFormat.Png);
            }
        }
    }

    public class SpriteFont
    {
        internal SpriteFont() { }
    }

    public class SpriteBatch
    {
        public SpriteBatch(GraphicsDevice graphicsDevice) { }

        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState,
            DepthStencilState depthStencilState, RasterizerState rasterizerState) { }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color) { }

        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation,
            Vector2 origin, float scale, SpriteEffects effects, float layerDepth) { }

        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color) { }

        public void End() { }
    }

    public class EffectPass
    {
        public void Apply() { }
    }

    public class EffectPassCollection : IEnumerable<EffectPass>
    {
        private readonly EffectPass[] passes = { new EffectPass() };

        public IEnumerator<EffectPass> GetEnumerator() => ((IEnumerable<EffectPass>)passes).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => passes.GetEnumerator();
    }

    public class EffectTechnique
    {
        public EffectPassCollection Passes { get; } = new EffectPassCollection();
    }

    public class EffectTechniqueCollection
    {
        /// <summary>
        /// Any name gives a new technique with one pass that does nothing; XNA returns null for a
        /// technique the effect lacks.
        /// </summary>
        public EffectTechnique this[string name] => new EffectTechnique();
    }

    public class EffectParameter
    {
        public void SetValue(object value) { }
    }

    public class EffectParameterCollection
    {
        /// <summary>
        /// Each lookup gives a new parameter that keeps nothing, for any name, where XNA returns
        /// null for a parameter the effect lacks.
        /// </summary>
        public EffectParameter this[string name] => new EffectParameter();
    }

    /// <summary>The blank placeholder effect: any parameter and technique name is taken.</summary>
    public class Effect
    {
        internal Effect() { }

        public EffectParameterCollection Parameters { get; } = new EffectParameterCollection();
        public EffectTechniqueCollection Techniques { get; } = new EffectTechniqueCollection();
        /// <summary>
        /// This starts as null, whereas an XNA Effect starts with its first technique already
        /// current.
        /// </summary>
        public EffectTechnique CurrentTechnique { get; set; }
    }

    public class VertexDeclaration { }

    public struct VertexPositionColor
    {
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration();

        public Vector3 Position;
        public Color Color;
    }

    public struct VertexPositionColorTexture
    {
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration();

        public Vector3 Position;
        public Color Color;
        public Vector2 TextureCoordinate;
    }

    public struct VertexPositionNormalTexture
    {
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration();

        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TextureCoordinate;

        public VertexPositionNormalTexture(Vector3 position, Vector3 normal, Vector2 textureCoordinate)
        {
            Position = position;
            Normal = normal;
            TextureCoordinate = textureCoordinate;
        }
    }

    public class VertexBuffer
    {
        private readonly Array data = new VertexPositionNormalTexture[0];

        public int VertexCount => data.Length;

        public void GetData<T>(T[] target, int startIndex, int elementCount) where T : struct
        {
            // The data is always empty, so any elementCount above zero makes Array.Copy throw
            // instead of giving the mesh's vertices, and the same holds for IndexBuffer.
            Array.Copy(data, 0, target, startIndex, elementCount);
        }
    }

    public class IndexBuffer
    {
        private readonly short[] data = new short[0];

        public int IndexCount => data.Length;

        public void GetData<T>(T[] target, int startIndex, int elementCount) where T : struct
        {
            Array.Copy(data, 0, target, startIndex, elementCount);
        }
    }

    public class ModelMeshPart
    {
        public VertexBuffer VertexBuffer { get; } = new VertexBuffer();
        public IndexBuffer IndexBuffer { get; } = new IndexBuffer();
    }

    public class ModelMeshPartCollection : ReadOnlyCollection<ModelMeshPart>
    {
        internal ModelMeshPartCollection(IList<ModelMeshPart> parts) : base(parts) { }
    }

    public class ModelMesh
    {
        public ModelMeshPartCollection MeshParts { get; } = new ModelMeshPartCollection(new[] { new ModelMeshPart() });
    }

    public class ModelMeshCollection : ReadOnlyCollection<ModelMesh>
    {
        internal ModelMeshCollection(IList<ModelMesh> meshes) : base(meshes) { }
    }

    /// <summary>The blank placeholder model: one mesh of one part, whose buffers hold nothing.</summary>
    public class Model
    {
        internal Model() { }

        public ModelMeshCollection Meshes { get; } = new ModelMeshCollection(new[] { new ModelMesh() });
    }
}
