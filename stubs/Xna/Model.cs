// Stand-in for XNA 3.1's models, sprite batch and sprite font. Model meshes and sprites are only
// recorded by the device; text is drawn onto the back buffer.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

namespace Microsoft.Xna.Framework.Graphics
{
    public class ModelEffectCollection : Collection<Effect> { }

    public class ModelMeshCollection : Collection<ModelMesh> { }

    public class ModelMesh
    {
        readonly GraphicsDevice graphicsDevice;
        internal readonly List<Vector3> Positions = new List<Vector3>();
        internal readonly List<int> Indices = new List<int>();

        internal ModelMesh(GraphicsDevice graphicsDevice, string name, Effect effect)
        {
            this.graphicsDevice = graphicsDevice;
            Name = name;
            Effects = new ModelEffectCollection { effect };
        }

        public string Name { get; private set; }
        public ModelEffectCollection Effects { get; private set; }
        public VertexBuffer VertexBuffer { get; private set; }
        public IndexBuffer IndexBuffer { get; private set; }

        /// <summary>
        /// Moves the positions and indices read from the model file into the mesh's buffers.
        /// </summary>
        internal void SetUpBuffers()
        {
            VertexBuffer = new VertexBuffer(graphicsDevice, typeof(Vector3), Positions.Count, BufferUsage.WriteOnly);
            VertexBuffer.SetData(Positions.ToArray());
            IndexBuffer = new IndexBuffer(graphicsDevice, typeof(int), Indices.Count, BufferUsage.WriteOnly);
            IndexBuffer.SetData(Indices.ToArray());
        }

        public void Draw()
        {
            foreach (Effect effect in Effects)
            {
                effect.Begin();
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Begin();
                    graphicsDevice.Vertices[0].SetSource(VertexBuffer, 0, 12);
                    graphicsDevice.Indices = IndexBuffer;
                    graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, Positions.Count, 0, Indices.Count / 3);
                    pass.End();
                }
                effect.End();
            }
        }
    }

    public class Model
    {
        internal Model()
        {
            Meshes = new ModelMeshCollection();
        }

        public ModelMeshCollection Meshes { get; private set; }
        public object Tag { get; set; }
    }

    public class SpriteFont
    {
        internal readonly Font Font;

        internal SpriteFont(string fontName, float size)
        {
            Font = new Font(fontName, size);
        }
    }

    public enum SpriteBlendMode { None, AlphaBlend }
    public enum SpriteSortMode { Deferred, Immediate }
    public enum SaveStateMode { None, SaveState }

    public class SpriteBatch : GraphicsResource
    {
        readonly GraphicsDevice graphicsDevice;

        public SpriteBatch(GraphicsDevice graphicsDevice)
        {
            this.graphicsDevice = graphicsDevice;
        }

        /// <summary>
        /// Begin and End do nothing in this stub, whatever the modes; XNA's SpriteBatch sets device
        /// states in Begin and, in Deferred mode, draws the queued sprites at End.
        /// </summary>
        public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode) { }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color)
        {
            // Only a two-triangle call is recorded; XNA would draw the texture into
            // destinationRectangle tinted by color.
            graphicsDevice.Record(texture, PrimitiveType.TriangleList, 2);
        }

        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color)
        {
            graphicsDevice.Record(text, PrimitiveType.TriangleList, 2 * text.Length);
            if (graphicsDevice.GetRenderTarget(0) == null)
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(graphicsDevice.BackBuffer))
                using (SolidBrush brush = new SolidBrush(color.ToDrawing()))
                    graphics.DrawString(text, spriteFont.Font, brush, position.X, position.Y);
        }

        public void End() { }
    }
}
