// Plain stand-in for the ShadowMapRenderer library, a renderer, written from its callers: it draws
// the casters into its square shadow map as the light sees them, then the casters and receivers
// as the camera sees them, on the XNA stand-in, which rasterizes nothing.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ShadowMapRenderer
{
    /// <summary>
    /// Geometry from buffers of its own, drawn at World.
    /// </summary>
    public class ShadowCasterObject
    {
        internal readonly Action<GraphicsDevice> DrawBuffers;
        internal readonly Model Model;
        public bool isCaster = true;

        public ShadowCasterObject(VertexDeclaration vertexDeclaration, VertexBuffer vertexBuffer, int streamOffset, int vertexStride,
            IndexBuffer indexBuffer, int baseVertex, int numVertices, int startIndex, int primitiveCount, Matrix world)
        {
            DrawBuffers = device =>
            {
                device.VertexDeclaration = vertexDeclaration;
                device.Vertices[0].SetSource(vertexBuffer, streamOffset, vertexStride);
                device.Indices = indexBuffer;
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, baseVertex, 0, numVertices, startIndex, primitiveCount);
            };
            World = world;
        }

        internal ShadowCasterObject(Model model, Matrix world)
        {
            Model = model;
            World = world;
        }

        public Matrix World { get; set; }
    }

    public class ShadowMapRenderer
    {
        readonly Game game;
        readonly int shadowMapSize;
        readonly List<ShadowCasterObject> casters = new List<ShadowCasterObject>();
        RenderTarget2D shadowMap;
        DepthStencilBuffer shadowDepthBuffer;
        BasicEffect effect;

        public ShadowMapRenderer(Game game, int shadowMapSize)
        {
            this.game = game;
            this.shadowMapSize = shadowMapSize;
        }

        public Vector3 LightPosition { get; set; }
        public float NearPlane { get; set; }
        public float FarPlane { get; set; }
        public float OrthographicsSize { get; set; }
        public float ShadowColor { get; set; }
        public Matrix CameraView { get; set; }
        public Matrix CameraProjection { get; set; }

        public void LoadContent()
        {
            GraphicsDevice device = game.GraphicsDevice;
            shadowMap = new RenderTarget2D(device, shadowMapSize, shadowMapSize, 1, SurfaceFormat.Single);
            shadowDepthBuffer = new DepthStencilBuffer(device, shadowMapSize, shadowMapSize, device.DepthStencilBuffer.Format);
            effect = new BasicEffect(device, null);
        }

        public void AddShadowCaster(Model model, Matrix world, bool isCaster)
        {
            casters.Add(new ShadowCasterObject(model, world) { isCaster = isCaster });
        }

        public void AddShadowCaster(ShadowCasterObject caster)
        {
            casters.Add(caster);
        }

        /// <summary>
        /// Draws the casters into the shadow map from LightPosition toward the origin, then every
        /// object with the camera's matrices onto the back buffer, which is left the render target.
        /// </summary>
        public void DrawShadowMap()
        {
            GraphicsDevice device = game.GraphicsDevice;
            DepthStencilBuffer depthBuffer = device.DepthStencilBuffer;
            device.DepthStencilBuffer = shadowDepthBuffer;
            device.SetRenderTarget(0, shadowMap);
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1, 0);
            Matrix lightView = Matrix.CreateLookAt(LightPosition, Vector3.Zero, Vector3.Up);
            Matrix lightProjection = Matrix.CreateOrthographic(OrthographicsSize, OrthographicsSize, NearPlane, FarPlane);
            foreach (ShadowCasterObject caster in casters)
                if (caster.isCaster)
                    Draw(caster, lightView, lightProjection);

            device.SetRenderTarget(0, null);
            device.DepthStencilBuffer = depthBuffer;
            foreach (ShadowCasterObject caster in casters)
                Draw(caster, CameraView, CameraProjection);
        }

        void Draw(ShadowCasterObject caster, Matrix view, Matrix projection)
        {
            if (caster.Model != null)
            {
                foreach (ModelMesh mesh in caster.Model.Meshes)
                {
                    foreach (Effect meshEffect in mesh.Effects)
                    {
                        SetMatrix(meshEffect, "World", caster.World);
                        SetMatrix(meshEffect, "View", view);
                        SetMatrix(meshEffect, "Projection", projection);
                    }
                    mesh.Draw();
                }
                return;
            }
            GraphicsDevice device = game.GraphicsDevice;
            effect.World = caster.World;
            effect.View = view;
            effect.Projection = projection;
            effect.Begin();
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Begin();
                caster.DrawBuffers(device);
                pass.End();
            }
            effect.End();
        }

        static void SetMatrix(Effect effect, string name, Matrix value)
        {
            if (effect.Parameters[name] != null)
                effect.Parameters[name].SetValue(value);
        }
    }
}
