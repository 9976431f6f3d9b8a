/*
 * Renders a heightmap terrain with a sky dome, reflective water, two animated skinned plants, GPU
 * snow particles and shadows, seen through a camera that is kept above the ground. LoadContent
 * builds all buffers, targets and textures once, in an order where the device and the heightmap
 * dimensions come first. Each Draw first steps the particle simulation in off-screen float
 * targets, then renders the scene twice into refraction and reflection targets with a clip plane
 * at the water. After that it draws the scene, the water, the snow, the shadow pass and the help
 * text. Update reads keys, advances animations and corrects the camera, while snowLevel is shared
 * state that Draw ramps and the terrain, plant shaders and terrain shadow entry all read.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ShadowMapRenderer;
using SkinnedModel;

namespace Godswood
{
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Shadow renderer set up in Initialize and given the tree, bush and terrain in
        /// LoadContent; Draw hands it the camera matrices each frame before it draws.
        /// </summary>
        ShadowMapRenderer.ShadowMapRenderer shadow;
        /// <summary>
        /// Terrain entry in the shadow renderer; DrawScene lifts it by snowLevel on Y each time the
        /// scene is drawn.
        /// </summary>
        ShadowCasterObject landShadow;

        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;

        //textures needed
        Texture2D sandTexture;
        Texture2D grassTexture;
        Texture2D rockTexture;
        Texture2D snowTexture;

        Model skyDome;
        Texture2D skyDomeTexture;

        GraphicsDevice device;
        Effect effect;
        VertexBuffer terrainVertexBuffer;
        IndexBuffer terrainIndexBuffer;
        VertexDeclaration terrainVertexDeclaration;
        Texture2D heightMap;
        /// <summary>
        /// Heightmap size in texels, set by LoadHeightData; the vertex and index buffers, draw
        /// counts and water quad size all derive from WIDTH and HEIGHT.
        /// </summary>
        int WIDTH;
        int HEIGHT;
        /// <summary>
        /// Heights indexed [x, y] and rescaled into 0..30 by LoadHeightData; both the terrain mesh
        /// and the camera ground check multiply them by 2.5.
        /// </summary>
        float[,] heightData;
        Matrix viewMatrix;
        Matrix projectionMatrix;

        RenderTarget2D refractionRenderTarg;
        Texture2D refractionMap;

        RenderTarget2D reflectionRenderTarg;
        Texture2D reflectionMap;

        VertexPositionTexture[] waterVertices;
        VertexDeclaration waterVertexDeclaration;
        Texture2D waterBumpMap;

        /// <summary>
        /// Total seconds since start, refreshed in Update and passed to the water shader as xTime.
        /// </summary>
        float totalElapsedTime = 0;

	    /// <summary>
	    /// Keyboard state from the end of the previous Update, compared with the current state to
	    /// catch the frame on which S goes down.
	    /// </summary>
	    KeyboardState oldState;
	    /// <summary>
	    /// Snow cover amount, ramped by Draw between 0 and 2.5 and passed to the terrain and plant
	    /// shaders and the terrain shadow offset.
	    /// </summary>
	    float snowLevel = 0.0f;
        /// <summary>
        /// Side length of the square simulation targets; each texel holds one particle, so 256
        /// gives 65,536 snowflakes.
        /// </summary>
        int particleCount = 256;

        Texture2D randomTexture;
        Texture2D particleTexture;

        /// <summary>
        /// Position and velocity state live in these Vector4 targets, one texel per particle;
        /// temporaryRT receives each physics pass before it is copied into its destination.
        /// </summary>
        RenderTarget2D positionRT;
        RenderTarget2D velocityRT;
        RenderTarget2D temporaryRT;
        /// <summary>
        /// Depth buffer sized like the simulation targets, swapped in by DoPhysicsPass while they
        /// are rendered.
        /// </summary>
        DepthStencilBuffer simulationDepthBuffer;

        bool isSnowing = false;
        VertexBuffer particlesVB;

        Effect renderParticleEffect;
        Effect physicsEffect;
        /// <summary>
        /// False until the reset techniques have filled both state targets once; it also decides
        /// whether those targets are bound as inputs to a pass.
        /// </summary>
        bool isPhysicsReset;

        Model treeModel;
        Model bushModel;
        AnimationPlayer animationPlayer;
        AnimationPlayer bushAnimationPlayer;

        SpriteFont spriteFont;

        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            // The camera is a game component, so base.Update moves it, and the View,
            // ReflectionView and Projection read during Draw come from it.
            myCamera = new Camera(this);
            Components.Add(myCamera);
        }

        protected override void Initialize()
        {
            shadow = new ShadowMapRenderer.ShadowMapRenderer(
                this,
                1024  //this is the size of the one (1024x1024) shadow map this library creates and uses
                );
            // The light sits at (0, 50, -50) with an orthographic size of 128 and a depth range of
            // 1 to 500; DrawScene passes the negated position as the terrain light direction.
            shadow.LightPosition = new Vector3(0, 50, -50);
            shadow.NearPlane = 1;
            shadow.FarPlane = 500;
            shadow.OrthographicsSize = 128f;

            base.Initialize();
        }

        void SetUpXNADevice()
        {
            device = graphics.GraphicsDevice;
            // The back buffer is fixed at 1024x768; the refraction and reflection targets are
            // later created from these preferred sizes, so they must be made after this call.
            graphics.PreferredBackBufferWidth = 1024;
            graphics.PreferredBackBufferHeight = 768;
            graphics.ApplyChanges();
            this.Window.Title = "Winterfell Godswood";
            effect = Content.Load<Effect>("Series4Effects");
        }

        void SetUpWaterVertices()
        {
            // Two triangles form a flat quad at height 5 spanning 0..WIDTH in X and 0..HEIGHT in
            // Z; DrawWater shifts it by -128 in X and Z. U runs 0..1 along X, and V runs from 1 at
            // Z = 0 down to 0 at Z = HEIGHT.
            waterVertices = new VertexPositionTexture[6];
            waterVertices[0] = new VertexPositionTexture(new Vector3(0, 5, 0), new Vector2(0, 1));
            waterVertices[2] = new VertexPositionTexture(new Vector3(WIDTH, 5, HEIGHT), new Vector2(1, 0));
            waterVertices[1] = new VertexPositionTexture(new Vector3(0, 5, HEIGHT), new Vector2(0, 0));

            waterVertices[3] = new VertexPositionTexture(new Vector3(0, 5, 0), new Vector2(0, 1));
            waterVertices[5] = new VertexPositionTexture(new Vector3(WIDTH, 5, 0), new Vector2(1, 1));
            waterVertices[4] = new VertexPositionTexture(new Vector3(WIDTH, 5, HEIGHT), new Vector2(1, 0));
            waterVertexDeclaration = new VertexDeclaration(device, VertexPositionTexture.VertexElements);
        }

        void LoadSkyDome()
        {
            skyDome = Content.Load<Model>("skybox");
        }

        protected override void LoadContent()
        {
	    particleTexture = Content.Load<Texture2D>("flare");
            spriteBatch = new SpriteBatch(GraphicsDevice);
            // Simulation targets are square with particleCount texels per side in Vector4 format,
            // so each texel stores a full float position or velocity.
            temporaryRT = new RenderTarget2D(this.GraphicsDevice, particleCount, particleCount, 1, SurfaceFormat.Vector4, MultiSampleType.None, 0);
            positionRT = new RenderTarget2D(this.GraphicsDevice, particleCount, particleCount, 1, SurfaceFormat.Vector4, MultiSampleType.None, 0);
            velocityRT = new RenderTarget2D(this.GraphicsDevice, particleCount, particleCount, 1, SurfaceFormat.Vector4, MultiSampleType.None, 0);
            // Matches the targets' size and reuses the back buffer's depth format.
            simulationDepthBuffer = new DepthStencilBuffer(this.GraphicsDevice, particleCount, particleCount, this.GraphicsDevice.DepthStencilBuffer.Format);
            isPhysicsReset = false;

            physicsEffect = Content.Load<Effect>("ParticlePhysics");
            renderParticleEffect = Content.Load<Effect>("Particle");

            // Must run before the terrain and water setup below, which build their buffers and
            // declarations on device.
            SetUpXNADevice();

            heightMap = Content.Load<Texture2D>("heightmap");
            // Sets WIDTH and HEIGHT, which the terrain, index and water setup that follow all
            // depend on.
            LoadHeightData();
            LoadSkyDome();
            SetUpTerrainVertices();
            SetUpTerrainIndices();
            SetUpSnowVertices();
            SetUpWaterVertices();

            sandTexture = Content.Load<Texture2D>("sand");
            grassTexture = Content.Load<Texture2D>("grass");
            rockTexture = Content.Load<Texture2D>("rock");
            snowTexture = Content.Load<Texture2D>("snow");
            waterBumpMap = Content.Load<Texture2D>("waterbump");

            spriteFont = Content.Load<SpriteFont>("SimpleFont");
            treeModel = Content.Load<Model>("tree");
            // Look up our custom skinning information.
            SkinningData skinningData = treeModel.Tag as SkinningData;

            // The tree plays the clip named Take 001 from its skinning data; Update advances it at
            // twice real time unless Space is held.
            animationPlayer = new AnimationPlayer(skinningData);

            //load a clip from the model
            AnimationClip clip = skinningData.AnimationClips["Take 001"];

            animationPlayer.StartClip(clip);

            bushModel = Content.Load<Model>("tree_f");
            // Look up our custom skinning information.
            SkinningData bushSkinningData = bushModel.Tag as SkinningData;

            bushAnimationPlayer = new AnimationPlayer(bushSkinningData);

            //load a clip from the model
            AnimationClip bushClip = bushSkinningData.AnimationClips["Take 001"];

            bushAnimationPlayer.StartClip(bushClip);

            // Evaluating the bush at time zero gives it valid bone transforms before the first
            // Draw, since Update advances it only while it snows.
            bushAnimationPlayer.Update(
                TimeSpan.Zero,
                true,
                Matrix.Identity);

            // Created at the preferred back buffer size set in SetUpXNADevice, so the water maps
            // cover the whole screen.
            refractionRenderTarg = new RenderTarget2D(GraphicsDevice, graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight, 1, SurfaceFormat.Color);
            reflectionRenderTarg = new RenderTarget2D(GraphicsDevice, graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight, 1, SurfaceFormat.Color);

            shadow.LoadContent();
            // These world transforms, applied as scale, then rotation, then translation, must stay
            // in step with the ones DrawScene uses for the same models, or the shadows will not
            // line up with the drawn meshes.
            shadow.AddShadowCaster(
                treeModel,
                Matrix.CreateScale(0.05f)
                    * Matrix.CreateRotationY(MathHelper.Pi)
                    * Matrix.CreateTranslation(new Vector3(-5f, 8f, 45f))
                , true);
            shadow.AddShadowCaster(
                bushModel,
                Matrix.CreateScale(0.15f)
                    * Matrix.CreateRotationY(MathHelper.PiOver2)
                    * Matrix.CreateTranslation(new Vector3(10f, 7f, -50f))
                , true);

            // Same transform DrawScene uses for the terrain: a grid vertex (x, y, h) becomes world
            // (x - 128, h - 2, 128 - y), which centres the grid near the origin with heights along
            // Y.
            Matrix landWorld =
                Matrix.CreateTranslation(-128, -128, -2)
                * Matrix.CreateRotationX(-MathHelper.PiOver2);
            // Reuses the terrain vertex and index buffers, so it must come after
            // SetUpTerrainVertices and SetUpTerrainIndices; its vertex and primitive counts match
            // the terrain draw call in DrawScene.
            landShadow = new ShadowCasterObject(
                terrainVertexDeclaration, terrainVertexBuffer,
                0, VertexMultitextured.SizeInBytes,
                terrainIndexBuffer, 0, WIDTH * HEIGHT, 0, (WIDTH - 1) * (HEIGHT - 1) * 2,
                landWorld);
            // isCaster is cleared for the terrain, while both plants were added with true.
            landShadow.isCaster = false;
            shadow.AddShadowCaster(landShadow);
        }

        /// <summary>
        /// Builds the point vertex buffer the snow is drawn from and the random texture that feeds
        /// the physics passes.
        /// </summary>
        void SetUpSnowVertices()
        {
            //set up a bunch of particles in a grid
            VertexPositionColor[] particlesVertices = new VertexPositionColor[particleCount * particleCount];

            Random rand = new Random();
            for (int x = 0; x < particleCount; x++)
            {
                for (int y = 0; y < particleCount; y++)
                {
                    VertexPositionColor curParticle = new VertexPositionColor();
                    // Red and green are fixed at 150 and blue is 200 to 249, so each flake is a
                    // slightly different bluish white.
                    curParticle.Color = new Color((byte)150, (byte)150, (byte)(200 + rand.Next(50)));
                    curParticle.Position = new Vector3();

                    //the X and Y coordinates don't really matter here.
                    curParticle.Position.X = (float)x / particleCount;
                    // Each axis spans 0 to (particleCount - 1) / particleCount, for example 0 to
                    // 0.996 for 256, so every point has a distinct grid cell.
                    curParticle.Position.Y = (float)y / particleCount;
					particlesVertices[x * particleCount + y] = curParticle;
                }
            }
            particlesVB = new VertexBuffer(GraphicsDevice, typeof(VertexPositionColor), particleCount * particleCount, BufferUsage.Points);
            particlesVB.SetData(particlesVertices);

            //create texture with random 4D vectors
            randomTexture = new Texture2D(this.GraphicsDevice, 512, 512, 1, TextureUsage.None, SurfaceFormat.Vector4);
            //build array of random 4d vectors...
            Vector4[] randomValues = new Vector4[512 * 512];
            for (int i = 0; i < 512 * 512; i++)
            {
                randomValues[i] = new Vector4();
                randomValues[i].X = (float)rand.NextDouble() - 0.5f;
                randomValues[i].Y = (float)rand.NextDouble() - 0.5f;
                randomValues[i].Z = (float)rand.NextDouble() - 0.5f;
                randomValues[i].W = (float)rand.NextDouble() - 0.5f;
            }
            randomTexture.SetData(randomValues);
        }

        /// <summary>
        /// Makes one vertex per heightmap texel at (x, y, 2.5 * height), with texture coordinates
        /// repeating every 50 cells and four blend weights chosen by height, then fills the buffer
        /// and declaration DrawScene uses.
        /// </summary>
        void SetUpTerrainVertices()
        {
            VertexMultitextured[] terrainVertices = new VertexMultitextured[WIDTH * HEIGHT];

            terrainVertexBuffer = new VertexBuffer(device, VertexMultitextured.SizeInBytes * WIDTH * HEIGHT, BufferUsage.WriteOnly);

            for (int x = 0; x < WIDTH; x++)
            {
                for (int y = 0; y < HEIGHT; y++)
                {
                    terrainVertices[x + y * WIDTH].Position = new Vector3(x, y, heightData[x,y]*2.5f);
                    terrainVertices[x + y * WIDTH].Normal = new Vector3(0, 0, 1);
                    terrainVertices[x + y * WIDTH].TextureCoordinate.X = (float)x / 50f;
                    terrainVertices[x + y * WIDTH].TextureCoordinate.Y = (float)y / 50f;

                    //the red portion close to the bottom
                    terrainVertices[x + y * WIDTH].TexWeights.X = MathHelper.Clamp(1.0f - Math.Abs(heightData[x, y] - 0) / 4.0f, 0, 1);

                    //the green portion
                    terrainVertices[x + y * WIDTH].TexWeights.Y = MathHelper.Clamp(1.0f - Math.Abs(heightData[x, y] - 2) / 18.0f, 0, 1);

                    //the blue portion
                    terrainVertices[x + y * WIDTH].TexWeights.Z = MathHelper.Clamp(1.0f - Math.Abs(heightData[x, y] - 20) / 6.0f, 0, 1);

                    //the final snow portion at the very top
                    terrainVertices[x + y * WIDTH].TexWeights.W = MathHelper.Clamp(1.0f - Math.Abs(heightData[x, y] - 30) / 6.0f, 0, 1);

                    //normalize
                    float totalWeight = terrainVertices[x + y * WIDTH].TexWeights.X;
                    // Over heights 0..30 at least one tent is non-zero (X below 4, Y below 20, Z
                    // from 14 to 26, W above 24), so the total is never zero and the four weights
                    // sum to 1.
                    totalWeight += terrainVertices[x + y * WIDTH].TexWeights.Y;
                    totalWeight += terrainVertices[x + y * WIDTH].TexWeights.Z;
                    totalWeight += terrainVertices[x + y * WIDTH].TexWeights.W;

                    terrainVertices[x + y * WIDTH].TexWeights.X /= totalWeight;
                    terrainVertices[x + y * WIDTH].TexWeights.Y /= totalWeight;
                    terrainVertices[x + y * WIDTH].TexWeights.Z /= totalWeight;
                    terrainVertices[x + y * WIDTH].TexWeights.W /= totalWeight;
                }
            }
            
            // Interior vertices get normals from central differences of the scaled heights, while
            // border rows and columns keep (0, 0, 1). For example, a left neighbour of 10 and a
            // right of 6 with flat Y gives (2, 0, 1) + (0, 0, 1) = (2, 0, 2), normalised to
            // (0.707, 0, 0.707).
            for (int x = 1; x < WIDTH - 1; x++)
            {
                for (int y = 1; y < HEIGHT - 1; y++)
                {
                    Vector3 v1 = new Vector3((terrainVertices[x - 1 + (y) * WIDTH].Position.Z - terrainVertices[x + 1 + (y) * WIDTH].Position.Z) / 2.0f, 0, 1);
                    Vector3 v2 = new Vector3(0, (terrainVertices[x + (y - 1) * WIDTH].Position.Z - terrainVertices[x + (y + 1) * WIDTH].Position.Z) / 2.0f, 1);
                    terrainVertices[x + y * WIDTH].Normal = v1 + v2;
                    terrainVertices[x + y * WIDTH].Normal.Normalize();
                }
            }

            terrainVertexBuffer.Dispose();
            terrainVertexBuffer = new VertexBuffer(
                device, VertexMultitextured.SizeInBytes * WIDTH * HEIGHT, BufferUsage.WriteOnly);
            terrainVertexBuffer.SetData(terrainVertices);
            terrainVertexDeclaration = new VertexDeclaration(device, VertexMultitextured.VertexElements);
        }

        /// <summary>
        /// Splits each grid cell into two triangles sharing the diagonal from (x, y) to (x + 1, y +
        /// 1); cell (x, y) writes its six indices starting at (x + y * (WIDTH - 1)) * 6.
        /// </summary>
        void SetUpTerrainIndices()
        {
            int[] terrainIndices = new int[(WIDTH - 1) * (HEIGHT - 1) * 6];

            for (int x = 0; x < WIDTH - 1; x++)
            {
                for (int y = 0; y < HEIGHT - 1; y++)
                {
                    // For a width of 256 and cell (0, 0), the first triangle is 257, 1, 0 and the
                    // second is 257, 0, 256.
                    terrainIndices[(x + y * (WIDTH - 1)) * 6] = x + 1 + (y + 1) * WIDTH;
                    terrainIndices[(x + y * (WIDTH - 1)) * 6 + 1] = x + 1 + y * WIDTH;
                    terrainIndices[(x + y * (WIDTH - 1)) * 6 + 2] = x + y * WIDTH;

                    terrainIndices[(x + y * (WIDTH - 1)) * 6 + 3] = x + 1 + (y + 1) * WIDTH;
                    terrainIndices[(x + y * (WIDTH - 1)) * 6 + 4] = x + y * WIDTH;
                    terrainIndices[(x + y * (WIDTH - 1)) * 6 + 5] = x + (y + 1) * WIDTH;
                }
            }
            // Indices are 32-bit ints, so meshes with more than 65,536 vertices can still be
            // addressed.
            terrainIndexBuffer = new IndexBuffer(device, typeof(int),
                (WIDTH - 1) * (HEIGHT - 1) * 6, BufferUsage.WriteOnly);
            terrainIndexBuffer.SetData(terrainIndices);
        }

        /// <summary>
        /// Takes the red channel of each texel (0..255) and rescales it so the lowest value becomes
        /// 0 and the highest 30. For example, with a minimum of 20 and a maximum of 220, a value of
        /// 120 becomes 100 / 200 * 30 = 15.
        /// </summary>
        void LoadHeightData()
        {
            float minHeight = 255;
            float maxHeight = 0;
            WIDTH = heightMap.Width;
            HEIGHT = heightMap.Height;
            Color[] heightMapColors = new Color[WIDTH * HEIGHT];
            // GetData returns texels row by row, so texel (x, y) sits at x + y * WIDTH, the same
            // layout the terrain vertex array uses.
            heightMap.GetData(heightMapColors);
            heightData = new float[WIDTH, HEIGHT];
            for (int x = 0; x < WIDTH; x++)
                for (int y = 0; y < HEIGHT; y++)
                {
                    heightData[x, y] = heightMapColors[x + y * WIDTH].R;
                    if (heightData[x, y] < minHeight)
                        minHeight = heightData[x, y];
                    if (heightData[x, y] > maxHeight)
                        maxHeight = heightData[x, y];
                }


            for (int x = 0; x < WIDTH; x++)
                for (int y = 0; y < HEIGHT; y++)
                    heightData[x, y] = (heightData[x, y] - minHeight) / (maxHeight - minHeight) * 30.0f;
        }

        protected override void UnloadContent()
        {
            Content.Unload();
        }

        protected override void Update(GameTime gameTime)
        {
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
                this.Exit();

            KeyboardState keybState = Keyboard.GetState();
            if (keybState.IsKeyDown(Keys.Escape))
                this.Exit();

            totalElapsedTime = (float) gameTime.TotalGameTime.TotalSeconds;

            // Holding Space freezes the tree; otherwise it advances at twice the elapsed time.
            if (Keyboard.GetState().IsKeyUp(Keys.Space))
                animationPlayer.Update(new TimeSpan(gameTime.ElapsedGameTime.Ticks * 2), true, Matrix.Identity);

            // Toggles only on the frame S goes down, by comparing against oldState from the
            // previous Update.
            if(Keyboard.GetState().IsKeyDown(Keys.S) && oldState.IsKeyUp(Keys.S)) isSnowing = !isSnowing;

	        // The bush moves only while snowing, so stopping the snow freezes it in place.
	        if(isSnowing)
            	bushAnimationPlayer.Update(new TimeSpan(gameTime.ElapsedGameTime.Ticks), true, Matrix.Identity);

            // The indices below invert the terrain transform: grid x = X + 128 and grid y = 128 -
            // Z. For a camera at (3.7, _, -2.2), floor gives 3 and -3, so the first sample is
            // [131, 130] and the second, one cell diagonally, is [132, 131].
            Vector3 camPos = myCamera.Position;
            
            //find the indices the camera is on.
            int xIndex = (int)Math.Floor(camPos.X) + 128;
            int zIndex = 127 - (int)Math.Floor(camPos.Z);

            int xIndex2 = (int)Math.Floor(camPos.X) + 1 + 128;
            int zIndex2 = 128 - (int)Math.Floor(camPos.Z);

            // Terrain is drawn at 2.5 times heightData, so both samples use that scale, and the
            // higher of the two is kept.
            float height1 = 2.5f * heightData[xIndex, zIndex];
            float height2 = 2.5f * heightData[xIndex2, zIndex2];
            float realHeight = Math.Max(height1, height2);
            
            float newHeight = camPos.Y;
            // Keeps the camera at least 10 above the sampled ground, then caps it at 40, and the
            // cap wins when ground + 10 exceeds 40. With ground 12, a camera at 15 is raised to
            // 22, while one at 50 is lowered to 40.
            if (camPos.Y < realHeight+10)
                newHeight = realHeight+10;
            if (newHeight > 40)
                myCamera.cameraPosition.Y = 40;
            else
                myCamera.cameraPosition.Y = newHeight;

            // Keeps the camera inside a 160-unit square centred on the origin in X and Z.
            if (camPos.X < -80)
               myCamera.cameraPosition.X = -80;
            if (camPos.X > 80)
               myCamera.cameraPosition.X = 80;
            if (camPos.Z < -80)
               myCamera.cameraPosition.Z = -80;
            if (camPos.Z > 80)
               myCamera.cameraPosition.Z = 80;

	    // Saved after all key checks so the next frame can spot a new S press.
	    oldState = Keyboard.GetState();

            // base.Update runs the camera component after these corrections, so its movement this
            // frame starts from the corrected position.
            base.Update(gameTime);
        }

        /// <summary>
        /// Draws the sky dome, terrain and both skinned plants with the given view, so the same
        /// geometry serves the refraction, reflection and main passes; any clip plane the caller
        /// enables applies to all of it.
        /// </summary>
        private void DrawScene(Matrix currentViewMatrix)
        {
            DrawSkyDome(currentViewMatrix);

            effect.CurrentTechnique = effect.Techniques["MultiTextured"];
            effect.Parameters["xSandTexture"].SetValue(sandTexture);
            effect.Parameters["xGrassTexture"].SetValue(grassTexture);
            effect.Parameters["xRockTexture"].SetValue(rockTexture);
            effect.Parameters["xSnowTexture"].SetValue(snowTexture);

            Matrix worldMatrix =
                Matrix.CreateTranslation(-128, -128, -2)
                * Matrix.CreateRotationX(-MathHelper.PiOver2);

	        // The terrain's shadow entry is lifted on Y by snowLevel and is reassigned on each of
	        // the three scene draws per frame.
	        landShadow.World = worldMatrix
	                * Matrix.CreateTranslation(new Vector3(0, snowLevel, 0));

            viewMatrix = currentViewMatrix;
            projectionMatrix = myCamera.Projection;

            effect.Parameters["xWorld"].SetValue(worldMatrix);
            effect.Parameters["xView"].SetValue(viewMatrix);
            effect.Parameters["xProjection"].SetValue(projectionMatrix);
            effect.Parameters["xEnableLighting"].SetValue(true);
            // The light direction is the negated light position, (0, -50, 50), pointing from the
            // light toward the origin.
            effect.Parameters["xLightDirection"].SetValue(-shadow.LightPosition);
            effect.Parameters["xAmbient"].SetValue(0f);
            effect.Parameters["xSnowLevel"].SetValue(snowLevel);

            effect.Begin();

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Begin();
                // Device state is set inside each pass; the vertex and primitive counts match
                // those given to the terrain shadow entry in LoadContent.
                device.Vertices[0].SetSource(terrainVertexBuffer, 0, VertexMultitextured.SizeInBytes);
                device.Indices = terrainIndexBuffer;
                device.VertexDeclaration = terrainVertexDeclaration;
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, WIDTH * HEIGHT, 0, (WIDTH - 1) * (HEIGHT - 1) * 2);
                pass.End();
            }

            effect.End();

            // Bone transforms reflect the last animation update made in Update; this method only
            // reads them.
            Matrix[] bones = animationPlayer.GetSkinTransforms();

            // Render the skinned mesh.
            foreach (ModelMesh mesh in treeModel.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    // The tree's world matrix must match the one passed to shadow.AddShadowCaster
                    // in LoadContent, and it is rebuilt on every call.
                    effect.Parameters["World"].SetValue(
                        Matrix.CreateScale(0.05f)
                        * Matrix.CreateRotationY(MathHelper.Pi)
                        * Matrix.CreateTranslation(new Vector3(-5f, 8f, 45f)));
                    effect.Parameters["Bones"].SetValue(bones);
                    effect.Parameters["View"].SetValue(currentViewMatrix);
                    effect.Parameters["SnowTexture"].SetValue(snowTexture);
                    effect.Parameters["SnowLevel"].SetValue(snowLevel);
                    effect.Parameters["Projection"].SetValue(myCamera.Projection);
                }

                mesh.Draw();
            }


            Matrix[] bushBones = bushAnimationPlayer.GetSkinTransforms();

            // Render the skinned mesh.
            foreach (ModelMesh mesh in bushModel.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    // Same parameters as the tree, with the bush's own scale, rotation and
                    // position, which must match its shadow caster entry.
                    effect.Parameters["World"].SetValue(
                        Matrix.CreateScale(0.15f)
                        * Matrix.CreateRotationY(MathHelper.PiOver2)
                        * Matrix.CreateTranslation(new Vector3(10f, 7f, -50f)));
                    effect.Parameters["Bones"].SetValue(bushBones);
                    effect.Parameters["View"].SetValue(currentViewMatrix);
                    effect.Parameters["SnowTexture"].SetValue(snowTexture);
                    effect.Parameters["SnowLevel"].SetValue(snowLevel);
                    effect.Parameters["Projection"].SetValue(myCamera.Projection);
                }

                mesh.Draw();
            }

        }

        /// <summary>
        /// Depth writes are off while the dome draws, so everything drawn afterwards lands in front
        /// of it. The dome is scaled by 50 and centred on the camera so it moves with the viewer,
        /// and culling is disabled so its inside faces show.
        /// </summary>
        private void DrawSkyDome(Matrix currentViewMatrix)
        {
            GraphicsDevice.RenderState.DepthBufferWriteEnable = false;
            foreach (ModelMesh mesh in skyDome.Meshes)
            {
                foreach (BasicEffect currentEffect in mesh.Effects)
                {
                    GraphicsDevice.RenderState.CullMode = CullMode.None;
                    Matrix worldMatrix =
                        Matrix.CreateScale(50) * Matrix.CreateTranslation(myCamera.Position);
                    currentEffect.World = worldMatrix;
                    currentEffect.View = currentViewMatrix;
                    currentEffect.Projection = myCamera.Projection;
                }
                mesh.Draw();
            }
            // Restores depth writes for the terrain and plants that DrawScene draws next.
            GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
        }

        /// <summary>
        /// Renders the scene from the normal view into refractionRenderTarg with a downward-facing
        /// plane at height 6. Only points where 6 - y is not negative survive, that is, geometry at
        /// or below 6, which is what shows through the water.
        /// </summary>
        private void DrawRefractionMap()
        {
            Vector3 refractionPlaneNormalDirection = new Vector3(0, -1, 0);
            refractionPlaneNormalDirection.Normalize();
            Vector4 refractionPlane = new Vector4(refractionPlaneNormalDirection, 6);
            // With shaders active the clip plane is tested in clip space, so the world plane is
            // moved there by the inverse transpose of view times projection, the transform a plane
            // needs when points use view times projection.
            Matrix refractionViewProjection = myCamera.View * myCamera.Projection;
            Matrix inverseRefractionViewProjection = Matrix.Invert(refractionViewProjection);
            inverseRefractionViewProjection = Matrix.Transpose(inverseRefractionViewProjection);
            refractionPlane = Vector4.Transform(refractionPlane, inverseRefractionViewProjection);
            Plane waterPlane = new Plane(refractionPlane);

            GraphicsDevice.ClipPlanes[0].Plane = waterPlane;
            GraphicsDevice.ClipPlanes[0].IsEnabled = true;

            GraphicsDevice.SetRenderTarget(0, refractionRenderTarg);
            GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1, 0);

            DrawScene(myCamera.View);

            // Switching back to the back buffer lets GetTexture return what was just rendered.
            GraphicsDevice.SetRenderTarget(0, null);
            refractionMap = refractionRenderTarg.GetTexture();

            // Disabled so later passes are not clipped.
            GraphicsDevice.ClipPlanes[0].IsEnabled = false;
        }

        /// <summary>
        /// Follows the same steps as the refraction map, but with the camera's ReflectionView and
        /// an upward plane at height 4.5, so only geometry at or above 4.5 enters the reflected
        /// image. DrawWater samples the result with the same ReflectionView.
        /// </summary>
        private void DrawReflectionMap()
        {
            Vector3 reflectionPlaneNormalDirection = new Vector3(0, 1, 0);
            reflectionPlaneNormalDirection.Normalize();
            Vector4 reflectionPlane = new Vector4(reflectionPlaneNormalDirection, 0);
            reflectionPlane.W = -4.5f;
            Matrix reflectionViewProjection = myCamera.ReflectionView * myCamera.Projection;
            Matrix inverseReflectionViewProjection = Matrix.Invert(reflectionViewProjection);
            inverseReflectionViewProjection = Matrix.Transpose(inverseReflectionViewProjection);
            reflectionPlane = Vector4.Transform(reflectionPlane, inverseReflectionViewProjection);
            Plane waterPlane = new Plane(reflectionPlane);

            GraphicsDevice.ClipPlanes[0].Plane = waterPlane;
            GraphicsDevice.ClipPlanes[0].IsEnabled = true;

            GraphicsDevice.SetRenderTarget(0, reflectionRenderTarg);
            GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1, 0);

            DrawScene(myCamera.ReflectionView);

            GraphicsDevice.SetRenderTarget(0, null);
            reflectionMap = reflectionRenderTarg.GetTexture();

            GraphicsDevice.ClipPlanes[0].IsEnabled = false;
        }

        private void DrawWater()
        {
            // Uses the two maps rendered earlier this frame, so this must run after
            // DrawRefractionMap and DrawReflectionMap; the -128 shift puts the quad over the
            // terrain, whose grid is shifted the same way.
            effect.CurrentTechnique = effect.Techniques["Water"];

            Matrix worldMatrix =
                Matrix.CreateTranslation(-128, 0, -128);

            effect.Parameters["xWorld"].SetValue(worldMatrix);
            effect.Parameters["xView"].SetValue(myCamera.View);
            effect.Parameters["xReflectionView"].SetValue(myCamera.ReflectionView);
            effect.Parameters["xProjection"].SetValue(myCamera.Projection);
            effect.Parameters["xReflectionMap"].SetValue(reflectionMap);
            effect.Parameters["xRefractionMap"].SetValue(refractionMap);
            effect.Parameters["xWaterBumpMap"].SetValue(waterBumpMap);
            effect.Parameters["xWaveLength"].SetValue(0.1f);
            effect.Parameters["xWaveHeight"].SetValue(0.3f);
            effect.Parameters["xCamPos"].SetValue(myCamera.Position);
            // xTime is total game seconds from Update, so the bump map moves continuously with
            // game time.
            effect.Parameters["xTime"].SetValue(totalElapsedTime);
            effect.Parameters["xWindForce"].SetValue(0.02f);

            effect.Begin();

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Begin();
                GraphicsDevice.VertexDeclaration = waterVertexDeclaration;
                GraphicsDevice.DrawUserPrimitives<VertexPositionTexture>(PrimitiveType.TriangleList, waterVertices, 0, 2);
                pass.End();
            }

            effect.End();
        }

        /// <summary>
        /// Runs one simulation technique over every particle texel, leaves the result in
        /// resultTarget, then restores the caller's render target and depth buffer. The technique
        /// draws into temporaryRT first and CopyTexture moves that into resultTarget, because the
        /// update techniques read positionRT and velocityRT as textures while one of them is the
        /// destination.
        /// </summary>
        void DoPhysicsPass(string technique, RenderTarget2D resultTarget)
        {
            RenderTarget2D previousRenderTarget = GraphicsDevice.GetRenderTarget(0) as RenderTarget2D;
            DepthStencilBuffer oldDepth = GraphicsDevice.DepthStencilBuffer;
            GraphicsDevice.DepthStencilBuffer = simulationDepthBuffer;

            GraphicsDevice.SetRenderTarget(0, temporaryRT);
            // Clearing to white gives every texel a defined start before the full-target draw
            // overwrites it.
            GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1.0f, 0);

            spriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.None);
            physicsEffect.CurrentTechnique = physicsEffect.Techniques[technique];
            physicsEffect.Begin();

            // Before the first reset the state targets hold nothing yet, so they are bound as
            // inputs only afterwards.
            if (isPhysicsReset)
            {
                physicsEffect.Parameters["positionMap"].SetValue(positionRT.GetTexture());
                physicsEffect.Parameters["velocityMap"].SetValue(velocityRT.GetTexture());
            }

            physicsEffect.CurrentTechnique.Passes[0].Begin();
            // Stretching the random texture over the particleCount square makes the pixel shader
            // run once per particle texel.
            spriteBatch.Draw(randomTexture, new Rectangle(0, 0, particleCount, particleCount), Color.White);
            physicsEffect.CurrentTechnique.Passes[0].End();

            physicsEffect.End();
            spriteBatch.End();

            // Get the data and put it into our result texture.
            GraphicsDevice.SetRenderTarget(0, null);
            // Unsetting the target before binding the next one resolves temporaryRT, so its
            // GetTexture below holds this pass's output.
            GraphicsDevice.SetRenderTarget(0, resultTarget);

            spriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.None);
            physicsEffect.CurrentTechnique = physicsEffect.Techniques["CopyTexture"];
            physicsEffect.Begin();

            physicsEffect.CurrentTechnique.Passes[0].Begin();
            spriteBatch.Draw(temporaryRT.GetTexture(), new Rectangle(0, 0, particleCount, particleCount), Color.White);
            physicsEffect.CurrentTechnique.Passes[0].End();

            physicsEffect.End();
            spriteBatch.End();

            GraphicsDevice.SetRenderTarget(0, null);
            // Rebinds whatever target was active on entry, where null means the back buffer.
            GraphicsDevice.SetRenderTarget(0, previousRenderTarget);
            GraphicsDevice.DepthStencilBuffer = oldDepth;
        }

        /// <summary>
        /// Steps the particles once per Draw, whether or not it is snowing. On the first call both
        /// targets are reset; after that velocities are updated before positions, so the position
        /// pass is given the velocities just written.
        /// </summary>
        private void SimulateParticles(GameTime gameTime)
        {
            // elapsedTime is this frame's duration in seconds.
            physicsEffect.Parameters["elapsedTime"].SetValue((float)gameTime.ElapsedGameTime.TotalSeconds);

            if (!isPhysicsReset)
            {
                DoPhysicsPass("ResetPositions", positionRT);
                DoPhysicsPass("ResetVelocities", velocityRT);
                isPhysicsReset = true;
            }

            DoPhysicsPass("UpdateVelocities", velocityRT);
            DoPhysicsPass("UpdatePositions", positionRT);
        }

        Camera myCamera;

        protected override void Draw(GameTime gameTime)
        {
            // Order matters: the particle step and both water maps come first, the white clear
            // then wipes the back buffer, water follows the scene it shows, snow follows opaque
            // geometry, and the shadow pass and text come last.
            SimulateParticles(gameTime);

            GraphicsDevice.RenderState.DepthBufferEnable = true;
            DrawRefractionMap();
            DrawReflectionMap();
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1, 0);

            GraphicsDevice.RenderState.FillMode = FillMode.Solid;

	        KeyboardState keybState = Keyboard.GetState();
	        // Holding W shows wireframe and P shows points, for the scene and water only; solid
	        // fill is restored right after.
	        if(keybState.IsKeyDown(Keys.W)) {
        		GraphicsDevice.RenderState.FillMode = FillMode.WireFrame;
            }
	        else if(Keyboard.GetState().IsKeyDown(Keys.P)) {
		        GraphicsDevice.RenderState.FillMode = FillMode.Point;
            }


            DrawScene(myCamera.View);
            DrawWater();

            GraphicsDevice.RenderState.FillMode = FillMode.Solid;

            if (isSnowing)
            {
                // At 0.05 per second the snow takes 50 seconds to reach the 2.5 cap, and as long
                // to melt back to 0.
                snowLevel += 0.05f* (float)gameTime.ElapsedGameTime.TotalSeconds;
                snowLevel = Math.Min(snowLevel, 2.5f);

                // Set some effect parameters
                renderParticleEffect.Parameters["world"].SetValue(Matrix.Identity);
                renderParticleEffect.Parameters["view"].SetValue(myCamera.View);
                renderParticleEffect.Parameters["proj"].SetValue(myCamera.Projection);
                renderParticleEffect.Parameters["textureMap"].SetValue(particleTexture);
                // Positions come from positionRT, which SimulateParticles filled at the start of
                // this Draw.
                renderParticleEffect.Parameters["positionMap"].SetValue(positionRT.GetTexture());
                renderParticleEffect.CommitChanges();
        
                // Set an appropriate renderstate for rendering points.
                GraphicsDevice.RenderState.AlphaBlendEnable = true;
                GraphicsDevice.RenderState.AlphaBlendOperation = BlendFunction.Add;
                GraphicsDevice.RenderState.DepthBufferWriteEnable = false;

                GraphicsDevice.RenderState.PointSpriteEnable = true;
                GraphicsDevice.RenderState.SourceBlend = Blend.SourceAlpha;
                GraphicsDevice.RenderState.DestinationBlend = Blend.One;
        
                // Draw as a list of points
                using (VertexDeclaration vd = new VertexDeclaration(GraphicsDevice, VertexPositionColor.VertexElements))
                {
                    GraphicsDevice.VertexDeclaration = vd;
                    renderParticleEffect.Begin();
                    renderParticleEffect.CurrentTechnique.Passes[0].Begin();
                    GraphicsDevice.Vertices[0].SetSource(particlesVB, 0, VertexPositionColor.SizeInBytes);
                    GraphicsDevice.DrawPrimitives(PrimitiveType.PointList, 0, particleCount * particleCount);
                    renderParticleEffect.CurrentTechnique.Passes[0].End();
                    renderParticleEffect.End();
                }

                // Reset renderstate.
                GraphicsDevice.RenderState.PointSpriteEnable = false;
                GraphicsDevice.RenderState.AlphaBlendEnable = false;
                GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
            }
            else {
                // While not snowing the level drops at the same rate and stops at 0.
                snowLevel -= 0.05f * (float)gameTime.ElapsedGameTime.TotalSeconds;
                snowLevel = Math.Max(0.0f, snowLevel);
            }

            // Draw Shadow Map - this will set the parameters and draw everything
            // it should place the result back into the non-shadow texture, so when
            // we're done it's back to being a normal scene with shadows applied
            shadow.CameraView = myCamera.View;
            // The shadow renderer gets the same view and projection as the main pass, so its
            // result lines up with the scene already drawn.
            shadow.CameraProjection = myCamera.Projection;
            shadow.ShadowColor = 0.4f;
            shadow.DrawShadowMap();

            // Each line is drawn in black one pixel down and right, then in white, so it stays
            // readable on any background; SaveState puts the device render states back after the
            // batch.
            spriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Immediate, SaveStateMode.SaveState);
            spriteBatch.DrawString(
                spriteFont, "Press [S] to toggle snow",
                new Vector2(12, 12), Color.Black);
            spriteBatch.DrawString(
                spriteFont, "Press [S] to toggle snow",
                new Vector2(11, 11), Color.White);

            spriteBatch.DrawString(
                spriteFont, "Press [Esc] to exit",
                new Vector2(12, 32), Color.Black);
            spriteBatch.DrawString(
                spriteFont, "Press [Esc] to exit",
                new Vector2(11, 31), Color.White);


            spriteBatch.End();

            base.Draw(gameTime);
        }

        /// <summary>
        /// Terrain vertex of 14 floats, 56 bytes: position at offset 0, normal at 12, texture
        /// coordinate at 24 as usage index 0, and blend weights at 40 as usage index 1. Field order
        /// must match VertexElements because SetData copies the struct as laid out, and only X and
        /// Y of TextureCoordinate are filled.
        /// </summary>
        public struct VertexMultitextured
        {
            public Vector3 Position;
            public Vector3 Normal;
            public Vector4 TextureCoordinate;
            public Vector4 TexWeights;

            public static int SizeInBytes = (3 + 3 + 4 + 4) * sizeof(float);
            public static VertexElement[] VertexElements = new VertexElement[]
            {
                new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
                new VertexElement(0, sizeof(float)*3, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Normal, 0),
                new VertexElement(0, sizeof(float)*6, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(0, sizeof(float)*10, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 1)
            };

        }
    }
}
