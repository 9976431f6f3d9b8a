/*
 * Runs a free-flying camera as a game component: each frame it turns arrow keys and mouse motion
 * into movement and pitch/yaw, then rebuilds the view, projection and mirrored reflection view
 * matrices. Update calls ProcessInput before UpdateCameraMatrices, so the matrices always reflect
 * this frame's input. The mouse is recentred after every read, and Initialize must run first to
 * seed the previous mouse state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;


namespace Godswood
{
    public class Camera : GameComponent
    {
        #region Instance members
        private MouseState previousMouseState;
        public Vector3 cameraPosition = new Vector3(0, 10, 0);
        /// <summary>
        /// X holds pitch and Y holds yaw in radians, starting at -18 degrees pitch and 90 degrees
        /// yaw.
        /// </summary>
        private Vector3 cameraAngles = new Vector3(-MathHelper.PiOver2 / 5, MathHelper.PiOver2, 0);
        private float cameraRotation = 0;
        private float cameraArc = -30;
        private float cameraDistance = 100;
        private Matrix view;
        private Matrix projection;
        private Matrix reflectionViewMatrix;
        public Vector3 position;

        #endregion

        #region Public interface
        public float CameraArc { get { return cameraArc; } set { cameraArc = value; } }
        public float CameraRotation { get { return cameraRotation; } set { cameraRotation = value; } }
        public float CameraDistance { get { return cameraDistance; } set { cameraDistance = value; } }
        public Matrix ReflectionView { get { return reflectionViewMatrix; } }
        public Vector3 Position { get { return position; } }

        #endregion

        KeyboardState currentKeyboardState = new KeyboardState();
        GamePadState currentGamePadState = new GamePadState();

        public Matrix View
        {
            get { return view; }
        }

        public Matrix Projection
        {
            get { return projection; }
        }

        public Camera(Game game)
            : base(game)
        {
        }

        public override void Initialize()
        {
            previousMouseState = Mouse.GetState();
            base.Initialize();

        }    

        public override void Update(GameTime gameTime)
        {
            // Scales input by frame time, so about 16 ms at 60 fps gives roughly 0.53 units of
            // movement per frame.
            ProcessInput(gameTime.ElapsedGameTime.Milliseconds / 30.0f);
            UpdateCameraMatrices();
            base.Update(gameTime);
        }

        private void ProcessInput(float amountOfMovement)
        {
            Vector3 moveVector = new Vector3(0);
            KeyboardState keyState = Keyboard.GetState();
            // Builds the move in camera-local axes first; it is rotated into world space below.
            if (keyState.IsKeyDown(Keys.Right)) moveVector.X -= amountOfMovement;
            if (keyState.IsKeyDown(Keys.Left)) moveVector.X += amountOfMovement;
            if (keyState.IsKeyDown(Keys.Down)) moveVector.Z -= amountOfMovement;
            if (keyState.IsKeyDown(Keys.Up)) moveVector.Z += amountOfMovement;

            // This local matrix hides the cameraRotation field; pitch is applied before yaw, so
            // moving forward follows the view direction, including up and down.
            Matrix cameraRotation = Matrix.CreateRotationX(cameraAngles.X) *
                Matrix.CreateRotationY(cameraAngles.Y);
            cameraPosition += Vector3.Transform(moveVector, cameraRotation);

            MouseState currentMouseState = Mouse.GetState();
            if (currentMouseState.X != previousMouseState.X)
                cameraAngles.Y -= amountOfMovement/80 * (currentMouseState.X - previousMouseState.X);
            if (currentMouseState.Y != previousMouseState.Y)
                cameraAngles.X += amountOfMovement/80 * (currentMouseState.Y - previousMouseState.Y);

            // Recentring keeps the cursor from reaching the window edge; previousMouseState is
            // re-read after this so the next delta is measured from the centre.
            Mouse.SetPosition(Game.Window.ClientBounds.Width / 2,Game.Window.ClientBounds.Height/2);
            previousMouseState = Mouse.GetState();
        }

        private void UpdateCameraMatrices()
        {
            Matrix cameraRotation = Matrix.CreateRotationX(cameraAngles.X) *
                Matrix.CreateRotationY(cameraAngles.Y);

            // Local forward is +Z and local up is +Y, and both are rotated by pitch and yaw.
            Vector3 cameraOriginalTarget = new Vector3(0, 0, 1);
            Vector3 cameraOreintation = new Vector3(0, 1, 0);

            Vector3 cameraRotatedTarget = Vector3.Transform(
                cameraOriginalTarget, cameraRotation);
            Vector3 cameraFinalTarget = cameraPosition + cameraRotatedTarget;

            Vector3 cameraRotatedOreintation = Vector3.Transform(
                cameraOreintation, cameraRotation);
            // Copied so the read-only Position property returns this frame's camera position.
            position = cameraPosition;

            view = Matrix.CreateLookAt(cameraPosition, cameraFinalTarget, cameraRotatedOreintation);



            // The aspect ratio is recomputed every frame, so window resizes are followed.
            projection =
                Matrix.CreatePerspectiveFieldOfView(
                    MathHelper.ToRadians(45.0f), Game.Window.ClientBounds.Width / (float)Game.Window.ClientBounds.Height,
                    1, 1000);

            // reflection
            float height = -cameraPosition.Y + 10f;
            // Mirrors the height about the plane y = 5, so a camera at y = 10 reflects to y = 0.
            Vector3 reflectioncameraPosition = new Vector3(cameraPosition.X, height, cameraPosition.Z);

            float targetHeight = -cameraFinalTarget.Y + 10f;
            Vector3 reflectionTargetPos = new Vector3(cameraFinalTarget.X, targetHeight, cameraFinalTarget.Z);

            Vector3 camDirection = reflectionTargetPos - reflectioncameraPosition;
            Vector3 leftVector = Vector3.Transform(new Vector3(1, 0, 0), cameraRotation);
            // Crossing the rotated right axis with the mirrored view direction gives an up vector
            // perpendicular to that direction.
            Vector3 otherup = Vector3.Cross(leftVector, camDirection);

            reflectionViewMatrix = Matrix.CreateLookAt(reflectioncameraPosition, reflectionTargetPos, otherup);

        }
    }
}
