// Stand-in for XNA 3.1's graphics device: it rasterizes nothing. It keeps render states, clip
// planes, render targets and resource data, records each draw call of the current frame, fills
// the back buffer on Clear and shows it in the game window.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.Graphics
{
    [Flags]
    public enum ClearOptions { Target = 1, DepthBuffer = 2, Stencil = 4 }
    public enum SurfaceFormat { Color, Single, Vector4 }
    public enum DepthFormat { Depth24Stencil8 }
    public enum MultiSampleType { None }
    public enum TextureUsage { None }
    public enum BufferUsage { None, Points, WriteOnly }
    public enum PrimitiveType { PointList = 1, TriangleList = 4 }
    public enum FillMode { Point = 1, WireFrame, Solid }
    public enum CullMode { None = 1, CullClockwiseFace, CullCounterClockwiseFace }
    public enum Blend { One = 2, SourceAlpha = 5 }
    public enum BlendFunction { Add = 1 }
    public enum VertexElementFormat { Vector2 = 1, Vector3, Vector4, Color }
    public enum VertexElementMethod { Default }
    public enum VertexElementUsage { Position, Normal = 3, TextureCoordinate = 5, Color = 10 }

    public struct Color
    {
        public byte R;
        public byte G;
        public byte B;
        public byte A;

        public Color(byte r, byte g, byte b) : this(r, g, b, 255) { }

        public Color(byte r, byte g, byte b, byte a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public static Color Black { get { return new Color(0, 0, 0); } }
        public static Color White { get { return new Color(255, 255, 255); } }

        internal System.Drawing.Color ToDrawing()
        {
            return System.Drawing.Color.FromArgb(A, R, G, B);
        }
    }

    /// <summary>
    /// One draw call of the current frame, as the device saw it.
    /// </summary>
    public class DrawCall
    {
        /// <summary>The render target drawn to; null for the back buffer.</summary>
        public RenderTarget RenderTarget;
        public Effect Effect;
        public string Technique;
        /// <summary>The vertex buffer, vertex array, sprite texture or text drawn.</summary>
        public object Drawn;
        public PrimitiveType PrimitiveType;
        public int PrimitiveCount;
        public FillMode FillMode;
        /// <summary>Clip plane 0 while it is enabled.</summary>
        public Plane? ClipPlane;
        public VertexDeclaration VertexDeclaration;
    }

    public class RenderState
    {
        public bool DepthBufferEnable { get; set; }
        public bool DepthBufferWriteEnable { get; set; }
        public FillMode FillMode { get; set; }
        public CullMode CullMode { get; set; }
        public bool AlphaBlendEnable { get; set; }
        public BlendFunction AlphaBlendOperation { get; set; }
        public Blend SourceBlend { get; set; }
        public Blend DestinationBlend { get; set; }
        public bool PointSpriteEnable { get; set; }
    }

    public class ClipPlane
    {
        public Plane Plane { get; set; }
        public bool IsEnabled { get; set; }
    }

    public class VertexStream
    {
        public VertexBuffer VertexBuffer { get; private set; }

        /// <summary>
        /// The offset and stride are dropped and only the buffer is kept, while XNA reads vertices
        /// from that offset with that stride.
        /// </summary>
        public void SetSource(VertexBuffer vb, int offsetInBytes, int vertexStride)
        {
            VertexBuffer = vb;
        }
    }

    public class GraphicsDevice : IDisposable
    {
        readonly Control window;
        readonly RenderTarget[] renderTargets = new RenderTarget[4];
        internal Bitmap BackBuffer;
        internal Effect CurrentEffect;

        internal GraphicsDevice(Control window)
        {
            this.window = window;
            RenderState = new RenderState { DepthBufferEnable = true, DepthBufferWriteEnable = true, FillMode = FillMode.Solid, CullMode = CullMode.CullCounterClockwiseFace };
            ClipPlanes = new ClipPlane[6];
            for (int i = 0; i < ClipPlanes.Length; i++)
                ClipPlanes[i] = new ClipPlane();
            // Only stream 0 exists here, so Vertices[1] throws, while XNA's device has several
            // vertex streams.
            Vertices = new[] { new VertexStream() };
            DrawCalls = new List<DrawCall>();
        }

        public RenderState RenderState { get; private set; }
        public ClipPlane[] ClipPlanes { get; private set; }
        public VertexStream[] Vertices { get; private set; }
        public IndexBuffer Indices { get; set; }
        public VertexDeclaration VertexDeclaration { get; set; }
        public DepthStencilBuffer DepthStencilBuffer { get; set; }

        /// <summary>
        /// The draw calls of the frame being drawn, in order.
        /// </summary>
        public List<DrawCall> DrawCalls { get; private set; }

        public void SetRenderTarget(int renderTargetIndex, RenderTarget2D renderTarget)
        {
            renderTargets[renderTargetIndex] = renderTarget;
        }

        public RenderTarget GetRenderTarget(int renderTargetIndex)
        {
            return renderTargets[renderTargetIndex];
        }

        /// <summary>
        /// Only the back buffer is filled, and only when no render target is set and Target is
        /// asked for; clearing depth, stencil or a render target does nothing here, while XNA
        /// clears each of them.
        /// </summary>
        public void Clear(ClearOptions options, Color color, float depth, int stencil)
        {
            if (renderTargets[0] == null && (options & ClearOptions.Target) != 0)
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(BackBuffer))
                    graphics.Clear(color.ToDrawing());
        }

        /// <summary>
        /// No pixels are drawn: the call is only appended to DrawCalls, with startVertex ignored,
        /// where XNA rasterizes into the current target.
        /// </summary>
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
        {
            Record(Vertices[0].VertexBuffer, primitiveType, primitiveCount);
        }

        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount)
        {
            Record(Vertices[0].VertexBuffer, primitiveType, primitiveCount);
        }

        public void DrawUserPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int primitiveCount) where T : struct
        {
            Record(vertexData, primitiveType, primitiveCount);
        }

        public void Dispose()
        {
            BackBuffer.Dispose();
        }

        internal void Record(object drawn, PrimitiveType primitiveType, int primitiveCount)
        {
            DrawCalls.Add(new DrawCall
            {
                RenderTarget = renderTargets[0],
                Effect = CurrentEffect,
                Technique = CurrentEffect == null ? null : CurrentEffect.CurrentTechnique.Name,
                Drawn = drawn,
                PrimitiveType = primitiveType,
                PrimitiveCount = primitiveCount,
                FillMode = RenderState.FillMode,
                ClipPlane = ClipPlanes[0].IsEnabled ? ClipPlanes[0].Plane : (Plane?)null,
                VertexDeclaration = VertexDeclaration
            });
        }

        internal void ResizeBackBuffer(int width, int height)
        {
            if (BackBuffer != null)
                BackBuffer.Dispose();
            BackBuffer = new Bitmap(width, height);
            DepthStencilBuffer = new DepthStencilBuffer(this, width, height, DepthFormat.Depth24Stencil8);
        }

        /// <summary>
        /// Shows the back buffer in the game window.
        /// </summary>
        internal void Present()
        {
            using (System.Drawing.Graphics graphics = window.CreateGraphics())
                graphics.DrawImageUnscaled(BackBuffer, 0, 0);
        }
    }

    public abstract class GraphicsResource : IDisposable
    {
        Array data;

        public void SetData<T>(T[] data) where T : struct
        {
            this.data = (T[])data.Clone();
        }

        /// <summary>
        /// Before any SetData the stored array is null and Array.Copy throws, while XNA returns the
        /// resource's contents.
        /// </summary>
        public void GetData<T>(T[] data) where T : struct
        {
            Array.Copy(this.data, data, data.Length);
        }

        public bool IsDisposed { get; private set; }

        public virtual void Dispose()
        {
            IsDisposed = true;
        }
    }

    public class VertexBuffer : GraphicsResource
    {
        /// <summary>
        /// Size, vertex type and usage are ignored, so SetData later keeps an array of any length
        /// without the size check XNA makes.
        /// </summary>
        public VertexBuffer(GraphicsDevice graphicsDevice, Type vertexType, int elementCount, BufferUsage usage) { }

        public VertexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, BufferUsage usage) { }
    }

    public class IndexBuffer : GraphicsResource
    {
        public IndexBuffer(GraphicsDevice graphicsDevice, Type indexType, int elementCount, BufferUsage usage) { }
    }

    public class VertexDeclaration : GraphicsResource
    {
        public VertexDeclaration(GraphicsDevice graphicsDevice, VertexElement[] elements) { }
    }

    public class DepthStencilBuffer : GraphicsResource
    {
        public DepthStencilBuffer(GraphicsDevice graphicsDevice, int width, int height, DepthFormat format)
        {
            Format = format;
        }

        public DepthFormat Format { get; private set; }
    }

    public abstract class Texture : GraphicsResource { }

    public class Texture2D : Texture
    {
        /// <summary>
        /// Only the size is kept; levels, usage and format are ignored.
        /// </summary>
        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, TextureUsage usage, SurfaceFormat format)
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Loads a PNG file with its size and pixels.
        /// </summary>
        internal Texture2D(string fileName)
        {
            using (Bitmap bitmap = new Bitmap(fileName))
            {
                Width = bitmap.Width;
                Height = bitmap.Height;
                Color[] pixels = new Color[Width * Height];
                for (int y = 0; y < Height; y++)
                    for (int x = 0; x < Width; x++)
                    {
                        System.Drawing.Color pixel = bitmap.GetPixel(x, y);
                        pixels[x + y * Width] = new Color(pixel.R, pixel.G, pixel.B, pixel.A);
                    }
                SetData(pixels);
            }
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }

    public abstract class RenderTarget : GraphicsResource { }

    public class RenderTarget2D : RenderTarget
    {
        readonly Texture2D texture;

        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format)
        {
            texture = new Texture2D(graphicsDevice, width, height, numberLevels, TextureUsage.None, format);
        }

        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format, MultiSampleType multiSampleType, int multiSampleQuality)
            : this(graphicsDevice, width, height, numberLevels, format) { }

        public int Width { get { return texture.Width; } }
        public int Height { get { return texture.Height; } }

        /// <summary>
        /// This texture never gets pixel data, since nothing renders into it, so GetData on it
        /// throws here, while XNA returns what was drawn into the target.
        /// </summary>
        public Texture2D GetTexture()
        {
            return texture;
        }
    }

    public struct VertexElement
    {
        public VertexElement(short stream, short offset, VertexElementFormat elementFormat, VertexElementMethod elementMethod, VertexElementUsage elementUsage, byte usageIndex) { }
    }

    public struct VertexPositionColor
    {
        public Vector3 Position;
        public Color Color;

        public static readonly int SizeInBytes = 16;
        public static readonly VertexElement[] VertexElements =
        {
            new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
            new VertexElement(0, 12, VertexElementFormat.Color, VertexElementMethod.Default, VertexElementUsage.Color, 0)
        };
    }

    public struct VertexPositionTexture
    {
        public Vector3 Position;
        public Vector2 TextureCoordinate;

        public VertexPositionTexture(Vector3 position, Vector2 textureCoordinate)
        {
            Position = position;
            TextureCoordinate = textureCoordinate;
        }

        public static readonly int SizeInBytes = 20;
        public static readonly VertexElement[] VertexElements =
        {
            new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
            new VertexElement(0, 12, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0)
        };
    }
}
