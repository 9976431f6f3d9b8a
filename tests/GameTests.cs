/*
 * Plays Game1 under xUnit frame by frame, as a player would: Play adds a Script component whose
 * Update runs after Game1's own. That Update hands a test's step the frame number and exits the
 * game after a set count. Steps press keys on the static stub Keyboard and move the stub cursor.
 * They then inspect what the previous frame left: the draw calls GraphicsDevice recorded, the
 * Camera component, and parameters of effects in loaded content. Play releases every key
 * afterwards, and one test drives AnimationPlayer directly on a two-bone skeleton.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SkinnedModel;
using Xunit;

// The games share the static keyboard and the cursor, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Godswood.Tests
{
    public class GameTests
    {
        /// <summary>
        /// A 256 by 256 vertex grid, as read back in CameraKeepsClearOfTheTerrainUnderIt, has 255
        /// by 255 cells of two triangles each, so 130050 triangles; a draw with this primitive
        /// count is taken to be the terrain.
        /// </summary>
        const int TerrainTriangles = 255 * 255 * 2;

        /// <summary>
        /// Runs after Game1's own update each frame: it feeds input as the window does and looks
        /// at the draw calls of the frame before.
        /// </summary>
        class Script : GameComponent
        {
            /// <summary>
            /// frames is the count after which the game is told to exit; step receives each frame's
            /// number starting at 0.
            /// </summary>
            readonly int frames;
            readonly Action<int> step;

            public Script(Game game, int frames, Action<int> step)
                : base(game)
            {
                this.frames = frames;
                this.step = step;
            }

            public int Frame { get; private set; }

            public override void Update(GameTime gameTime)
            {
                // The post-increment hands step the old value, so the first call gets 0; once the
                // step for frame frames - 1 has run, Frame equals frames and Exit is called, so
                // Frame ends below frames only when the game stops itself first.
                step(Frame++);
                if (Frame == frames)
                    Game.Exit();
            }
        }

        /// <summary>
        /// Runs the game as Program does, for at most the given number of frames, and returns
        /// how many it ran.
        /// </summary>
        static int Play(int frames, Action<Game1, int> step)
        {
            try
            {
                using (Game1 game = new Game1())
                {
                    Script script = new Script(game, frames, frame => step(game, frame));
                    game.Components.Add(script);
                    game.Run();
                    // Frame counts the steps that ran, e.g. 4 when Escape ends the game early.
                    return script.Frame;
                }
            }
            finally
            {
                // Keyboard's held keys are static, so every key is released even when a step's
                // assertion throws; otherwise it would stay pressed into the next test.
                foreach (Keys key in Enum.GetValues(typeof(Keys)))
                    Keyboard.Release(key);
            }
        }

        static Camera CameraOf(Game game)
        {
            // Single throws unless exactly one Camera is among the components, so every caller
            // also checks there is just one.
            return game.Components.OfType<Camera>().Single();
        }

        static bool IsDrawnTo(DrawCall draw, int width, int height)
        {
            // as yields null for the back buffer or any other kind of target, which counts as not
            // drawn to that size.
            RenderTarget2D target = draw.RenderTarget as RenderTarget2D;
            return target != null && target.Width == width && target.Height == height;
        }

        static int Changes(List<Matrix[]> poses)
        {
            // Compares each pose with the one before it, matrix by matrix, so 48 poses give 47
            // comparisons; the list needs at least one pose, since Range with a count of -1
            // throws.
            return Enumerable.Range(1, poses.Count - 1).Count(i => !poses[i].SequenceEqual(poses[i - 1]));
        }

        static Vector3 Direction(Matrix view, Vector3 viewDirection)
        {
            // The inverse of the view is the camera's world matrix; subtracting the transformed
            // origin removes its translation, leaving the view-space direction turned into world
            // space, e.g. (0, 0, -1) gives the way the camera looks.
            Matrix world = Matrix.Invert(view);
            return Vector3.Transform(viewDirection, world) - Vector3.Transform(Vector3.Zero, world);
        }

        static void AssertMovedAlong(Vector3 from, Vector3 to, Vector3 direction)
        {
            Vector3 moved = to - from;
            // Only X and Z count: the horizontal dot product must exceed 4 and the horizontal
            // cross product must be 0 to three places, so the camera went forward along the
            // direction's ground projection without sideways drift; height is not checked.
            Assert.True(moved.X * direction.X + moved.Z * direction.Z > 4);
            Assert.Equal(0, moved.X * direction.Z - moved.Z * direction.X, 3);
        }

        [Fact]
        public void StartShowsTheTitledWindowWithTheHudEachFrame()
        {
            Play(4, (game, frame) =>
            {
                Assert.Equal("Winterfell Godswood", game.Window.Title);
                Assert.Equal(1024, game.Window.ClientBounds.Width);
                Assert.Equal(768, game.Window.ClientBounds.Height);
                // Frame 0's step runs before any Draw, so the HUD is checked from frame 1 on,
                // among back-buffer draws only: its two strings, in this order, and no other text.
                if (frame > 0)
                    Assert.Equal(
                        new[] { "Press [S] to toggle snow", "Press [Esc] to exit" },
                        game.GraphicsDevice.DrawCalls.Where(draw => draw.RenderTarget == null).Select(draw => draw.Drawn).OfType<string>().Distinct());
            });
        }

        [Fact]
        public void EscapeEndsTheGame()
        {
            // The expected 4 means Script also ran in frame 3, the update in which Game1 acts on
            // the Escape pressed after its own update of frame 2.
            Assert.Equal(4, Play(100, (game, frame) =>
            {
                if (frame == 2)
                    Keyboard.Press(Keys.Escape);
            }));
        }

        [Fact]
        public void ArrowKeysAndMouseFlyTheCameraWithinItsBounds()
        {
            Vector3 start = Vector3.Zero;
            Matrix view = Matrix.Identity;
            // Up is held for frames 5 to 15 and Right for 15 to 25, each checked by the move along
            // the camera's forward or right direction; the cursor nudge at 25 checks that the
            // mouse turns the view, then Up stays held to fly into the bounds.
            Play(200, (game, frame) =>
            {
                Camera camera = CameraOf(game);
                Rectangle bounds = game.Window.ClientBounds;
                if (frame == 5)
                {
                    start = camera.Position;
                    Keyboard.Press(Keys.Up);
                }
                else if (frame == 15)
                {
                    AssertMovedAlong(start, camera.Position, Direction(camera.View, new Vector3(0, 0, -1)));
                    start = camera.Position;
                    Keyboard.Release(Keys.Up);
                    Keyboard.Press(Keys.Right);
                }
                else if (frame == 25)
                {
                    AssertMovedAlong(start, camera.Position, Direction(camera.View, new Vector3(1, 0, 0)));
                    view = camera.View;
                    Keyboard.Release(Keys.Right);
                    // Puts the cursor 40 pixels right of the client area's center, x = 552 in the
                    // 1024-wide window.
                    Mouse.SetPosition(bounds.Width / 2 + 40, bounds.Height / 2);
                }
                else if (frame == 26)
                {
                    // One frame later the view has turned and the cursor X is back at the center.
                    Assert.NotEqual(view, camera.View);
                    Assert.Equal(bounds.Width / 2, Mouse.GetState().X);
                    Keyboard.Press(Keys.Up);
                }
                else if (frame == 199)
                {
                    // Up has flown the camera more than 90 units along the turned view, up and
                    // forward; it moves at most a frame's 16 / 30 units past the bounds that
                    // Game1 keeps.
                    const float FrameMove = 16 / 30f;
                    Assert.InRange(camera.Position.X, 79, 80 + FrameMove);
                    Assert.InRange(camera.Position.Z, -80 - FrameMove, 80 + FrameMove);
                    Assert.InRange(camera.Position.Y, 39, 40 + FrameMove);
                }
            });
        }

        [Fact]
        public void SKeyTogglesSnowOnItsPressAndTheLevelFollows()
        {
            List<float> levels = new List<float>();
            Play(150, (game, frame) =>
            {
                // Frame 0 has no previous frame to inspect.
                if (frame == 0)
                    return;
                List<DrawCall> draws = game.GraphicsDevice.DrawCalls;
                Effect tree = game.Content.Load<Model>("tree").Meshes[0].Effects[0];
                float level = game.Content.Load<Effect>("Series4Effects").Parameters["xSnowLevel"].GetValueSingle();
                // The terrain effect's xSnowLevel and the tree effect's SnowLevel must match in
                // every frame.
                Assert.Equal(level, tree.Parameters["SnowLevel"].GetValueSingle());
                levels.Add(level);
                // Both particle update techniques run each frame, snowing or not.
                Assert.Contains(draws, draw => draw.Technique == "UpdateVelocities");
                Assert.Contains(draws, draw => draw.Technique == "UpdatePositions");
                // S pressed after Game1's update of frame 2 is acted on in frame 3, whose draw is
                // seen here at frame 4; the press at 70 turns snow off in frame 71, so 71 is the
                // last step to see it drawn. Holding S until 60 must not toggle again. The snow is
                // the single PointList call of 65536 points.
                bool snowing = frame >= 4 && frame <= 71;
                Assert.Equal(snowing ? 1 : 0, draws.Count(draw => draw.PrimitiveType == PrimitiveType.PointList && draw.PrimitiveCount == 65536));
                // S is held from frame 2 to 60, and pressed again at frame 70.
                if (frame == 2 || frame == 70)
                    Keyboard.Press(Keys.S);
                if (frame == 60 || frame == 71)
                    Keyboard.Release(Keys.S);
            });
            // levels[i] is the level drawn in frame i, which frame i + 1 looks at.
            const float PerFrame = 0.05f / 60;
            // The level drawn in frame 3 is still 0; levels 29 to 59 span 30 snowing frames,
            // rising by 30 × 0.05 / 60 = 0.025, and levels 74 to 104 fall by the same after the
            // second press; by levels[148] it must be back at exactly 0.
            Assert.Equal(0, levels[3]);
            Assert.Equal(30 * PerFrame, levels[59] - levels[29], 4);
            Assert.Equal(-30 * PerFrame, levels[104] - levels[74], 4);
            Assert.Equal(0, levels[148]);
        }

        [Fact]
        public void WAndPHoldWireframeAndPointFillModes()
        {
            // The keys held at frame N are seen by that frame's Draw, which frame N + 1 looks at.
            Keys[][] held = { new Keys[0], new[] { Keys.W }, new[] { Keys.W, Keys.P }, new[] { Keys.P }, new Keys[0] };
            FillMode[] expected = { FillMode.Solid, FillMode.WireFrame, FillMode.WireFrame, FillMode.Point, FillMode.Solid };
            Play(11, (game, frame) =>
            {
                // Even frames check the two back-buffer scene draws, the MultiTextured terrain and
                // the water, against expected[frame / 2 - 1]; e.g. frame 6 sees W and P held since
                // frame 5 and expects WireFrame, so W wins over P.
                if (frame % 2 == 0 && frame > 0)
                {
                    List<DrawCall> scene = game.GraphicsDevice.DrawCalls.Where(draw => draw.RenderTarget == null && (draw.Technique == "MultiTextured" || draw.Technique == "Water")).ToList();
                    Assert.Equal(2, scene.Count);
                    Assert.All(scene, draw => Assert.Equal(expected[frame / 2 - 1], draw.FillMode));
                }
                // Odd frames clear both keys and press held[frame / 2]: frame 1 none, 3 W, 5 W and
                // P, 7 P, 9 none.
                if (frame % 2 == 1)
                {
                    foreach (Keys key in new[] { Keys.W, Keys.P })
                        Keyboard.Release(key);
                    foreach (Keys key in held[frame / 2])
                        Keyboard.Press(key);
                }
            });
        }

        static void AssertDrawnWithClipPlane(List<DrawCall> draws, Texture2D map, Vector4 worldPlane, Matrix viewProjection)
        {
            // A plane is carried into clip space by the inverse transpose of the view-projection;
            // every draw into the map's render target must carry exactly that plane, floats
            // compared exactly, and one of those draws must be the terrain.
            Vector4 plane = Vector4.Transform(worldPlane, Matrix.Transpose(Matrix.Invert(viewProjection)));
            List<DrawCall> mapDraws = draws.Where(draw => draw.RenderTarget is RenderTarget2D && ((RenderTarget2D)draw.RenderTarget).GetTexture() == map).ToList();
            Assert.Contains(mapDraws, draw => draw.PrimitiveCount == TerrainTriangles);
            foreach (DrawCall draw in mapDraws)
            {
                // Value throws when a draw into the map has no clip plane, failing the test.
                Plane clipPlane = draw.ClipPlane.Value;
                Assert.Equal(new[] { plane.X, plane.Y, plane.Z, plane.W }, new[] { clipPlane.Normal.X, clipPlane.Normal.Y, clipPlane.Normal.Z, clipPlane.D });
            }
        }

        [Fact]
        public void WaterIsDrawnWithTheMapsRenderedThisFrameWithTheirClipPlanes()
        {
            List<VertexDeclaration> firstDeclarations = null;
            Play(6, (game, frame) =>
            {
                // Readings start at frame 3; earlier frames are skipped.
                if (frame < 3)
                    return;
                Camera camera = CameraOf(game);
                List<DrawCall> draws = game.GraphicsDevice.DrawCalls;
                // The scene and the water draw with the same declarations each frame, not new ones.
                List<VertexDeclaration> declarations = draws.Select(draw => draw.VertexDeclaration).Where(declaration => !declaration.IsDisposed).Distinct().ToList();
                firstDeclarations = firstDeclarations ?? declarations;
                Assert.Equal(firstDeclarations, declarations);
                DrawCall water = draws.Single(draw => draw.Technique == "Water");
                // Only draws ahead of the water count, so both maps must be rendered earlier in
                // the same frame.
                List<DrawCall> before = draws.GetRange(0, draws.IndexOf(water));
                // Refraction is clipped by the plane y = 6 facing down, with the camera's View;
                // reflection by y = 4.5 facing up, with its ReflectionView.
                AssertDrawnWithClipPlane(before, water.Effect.Parameters["xRefractionMap"].GetValueTexture2D(), new Vector4(new Vector3(0, -1, 0), 6), camera.View * camera.Projection);
                AssertDrawnWithClipPlane(before, water.Effect.Parameters["xReflectionMap"].GetValueTexture2D(), new Vector4(new Vector3(0, 1, 0), -4.5f), camera.ReflectionView * camera.Projection);
            });
        }

        /// <summary>
        /// The bones handed to a model's effect in each frame, with the key pressed at frame 50.
        /// </summary>
        static List<Matrix[]> PosesOf(string modelName, Keys key)
        {
            List<Matrix[]> poses = new List<Matrix[]>();
            Play(100, (game, frame) =>
            {
                // Reading i is taken in frame i + 1, so a 100-frame run gives 99 readings; only
                // the first two bones are fetched.
                if (frame > 0)
                    poses.Add(game.Content.Load<Model>(modelName).Meshes[0].Effects[0].Parameters["Bones"].GetValueMatrixArray(2));
                // The key is pressed after Game1's update of frame 50 and is first acted on in
                // frame 51.
                if (frame == 50)
                    Keyboard.Press(key);
            });
            return poses;
        }

        [Fact]
        public void TreePlaysItsClipAndStandsStillWhileSpaceIsHeld()
        {
            List<Matrix[]> poses = PosesOf("tree", Keys.Space);
            // Keyframes 0.5 s apart, played at double speed, change the pose every 15 frames.
            Assert.InRange(Changes(poses.GetRange(0, 48)), 3, 4);
            Assert.Equal(0, Changes(poses.GetRange(51, 48)));
        }

        [Fact]
        public void BushIsPosedAtLoadAndMovesOnlyWhileItSnows()
        {
            List<Matrix[]> poses = PosesOf("tree_f", Keys.S);
            // Before the S press the pose stays as loaded; readings 50 to 98 must hold exactly one
            // change.
            Assert.Equal(0, Changes(poses.GetRange(0, 50)));
            Assert.Equal(1, Changes(poses.GetRange(50, 49)));
        }

        [Fact]
        public void AnimationLoopsPastTheClipsEndAndPosesChildrenOnTheirParents()
        {
            Matrix sway = Matrix.CreateRotationZ(0.1f);
            Matrix offset = Matrix.CreateTranslation(0, 10, 0);
            // The clip lasts 2 s with a single keyframe, bone 0 swayed at 1 s; in bind pose bone 1
            // sits 10 units up from bone 0, and the parent indices are -1 for the root and 0 for
            // bone 1.
            AnimationClip clip = new AnimationClip(TimeSpan.FromSeconds(2), new[] { new Keyframe(0, TimeSpan.FromSeconds(1), sway) });
            SkinningData skinningData = new SkinningData(
                new Dictionary<string, AnimationClip> { { "Take 001", clip } },
                new[] { Matrix.Identity, offset }, new[] { Matrix.Identity, Matrix.Invert(offset) }, new[] { -1, 0 });
            AnimationPlayer player = new AnimationPlayer(skinningData);
            player.StartClip(clip);

            // At 1.5 s the keyframe has passed: bone 0 is swayed, and bone 1's world is its offset
            // times its parent's sway in row-vector order, premultiplied by its inverse bind pose.
            player.Update(TimeSpan.FromSeconds(1.5), true, Matrix.Identity);
            Assert.Equal(new[] { sway, Matrix.Invert(offset) * (offset * sway) }, player.GetSkinTransforms());
            // One more second makes 2.5 s, which wraps to 0.5 s, before the keyframe, so bone 0 is
            // back at identity and bone 1's skin transform is its inverse bind times its bind
            // offset.
            player.Update(TimeSpan.FromSeconds(1), true, Matrix.Identity);
            Assert.Equal(new[] { Matrix.Identity, Matrix.Invert(offset) * offset }, player.GetSkinTransforms());
        }

        [Fact]
        public void TreesCastShadowsAndTheLandOnlyReceivesThem()
        {
            Play(4, (game, frame) =>
            {
                if (frame == 0)
                    return;
                List<DrawCall> draws = game.GraphicsDevice.DrawCalls;
                // Exactly two draws go to the 1024-square target, the tree's then the bush's
                // vertex buffers, so the terrain is never drawn into the shadow map.
                List<DrawCall> shadowMap = draws.Where(draw => IsDrawnTo(draw, 1024, 1024)).ToList();
                Assert.Equal(
                    new object[] { game.Content.Load<Model>("tree").Meshes[0].VertexBuffer, game.Content.Load<Model>("tree_f").Meshes[0].VertexBuffer },
                    shadowMap.Select(draw => draw.Drawn));
                // After the last shadow-map draw the terrain is drawn to the back buffer.
                Assert.Contains(draws.Skip(draws.IndexOf(shadowMap.Last())), draw => draw.RenderTarget == null && draw.PrimitiveCount == TerrainTriangles);
            });
        }

        [Fact]
        public void CameraKeepsClearOfTheTerrainUnderIt()
        {
            Play(65, (game, frame) =>
            {
                // Right strafes the camera to Z = 32, over a hill whose mirrored row is low.
                if (frame == 1)
                    Keyboard.Press(Keys.Right);
                if (frame == 61)
                    Keyboard.Release(Keys.Right);
                if (frame != 64)
                    return;
                Vector3 camera = CameraOf(game).Position;
                // 60 frames of strafing bring the camera to about Z = 32.
                Assert.InRange(camera.Z, 30, 34);
                DrawCall land = game.GraphicsDevice.DrawCalls.First(draw => draw.PrimitiveCount == TerrainTriangles);
                Game1.VertexMultitextured[] vertices = new Game1.VertexMultitextured[256 * 256];
                ((VertexBuffer)land.Drawn).GetData(vertices);
                // Row vectors apply the translation first, then -90° about X maps (x, y, z) to (x,
                // z, -y); a grid vertex (130, 96, 12) lands at (2, 10, 32), so the file's third
                // coordinate becomes height and its rows are mirrored into Z.
                Matrix world = Matrix.CreateTranslation(-128, -128, -2) * Matrix.CreateRotationX(-MathHelper.PiOver2);
                // Takes the highest terrain within 1 unit of the camera in X and in Z.
                float terrain = vertices.Select(vertex => Vector3.Transform(vertex.Position, world))
                    .Where(position => Math.Abs(position.X - camera.X) <= 1 && Math.Abs(position.Z - camera.Z) <= 1)
                    .Max(position => position.Y);
                // The camera must be at least 10 above that terrain, except that 40 suffices where
                // terrain + 10 would be higher.
                Assert.True(camera.Y >= Math.Min(terrain + 10, 40), camera.Y + " over terrain at " + terrain);
            });
        }
    }
}
