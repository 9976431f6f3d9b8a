// Replacement for the SkinnedModel library, written from its callers: a skeleton with animation
// clips, read from a model file, and a player that poses the skeleton from one clip.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace SkinnedModel
{
    /// <summary>
    /// One bone's transform, relative to its parent, from a time in a clip on.
    /// </summary>
    public class Keyframe
    {
        public Keyframe(int bone, TimeSpan time, Matrix transform)
        {
            Bone = bone;
            Time = time;
            Transform = transform;
        }

        public int Bone { get; private set; }
        public TimeSpan Time { get; private set; }
        public Matrix Transform { get; private set; }
    }

    public class AnimationClip
    {
        /// <summary>
        /// The keyframes are kept in order of time.
        /// </summary>
        public AnimationClip(TimeSpan duration, IEnumerable<Keyframe> keyframes)
        {
            Duration = duration;
            Keyframes = keyframes.OrderBy(keyframe => keyframe.Time).ToList();
        }

        public TimeSpan Duration { get; private set; }
        public IList<Keyframe> Keyframes { get; private set; }
    }

    public class SkinningData
    {
        /// <summary>
        /// Bones are listed parents first; the root's parent is -1.
        /// </summary>
        public SkinningData(IDictionary<string, AnimationClip> animationClips, Matrix[] bindPose, Matrix[] inverseBindPose, int[] parents)
        {
            AnimationClips = animationClips;
            BindPose = bindPose;
            InverseBindPose = inverseBindPose;
            Parents = parents;
        }

        public IDictionary<string, AnimationClip> AnimationClips { get; private set; }
        public Matrix[] BindPose { get; private set; }
        public Matrix[] InverseBindPose { get; private set; }
        public int[] Parents { get; private set; }
    }

    public class AnimationPlayer
    {
        readonly SkinningData skinningData;
        readonly Matrix[] boneTransforms;
        readonly Matrix[] worldTransforms;
        readonly Matrix[] skinTransforms;
        AnimationClip currentClip;
        TimeSpan currentTime;
        int nextKeyframe;

        public AnimationPlayer(SkinningData skinningData)
        {
            this.skinningData = skinningData;
            int boneCount = skinningData.BindPose.Length;
            boneTransforms = new Matrix[boneCount];
            worldTransforms = new Matrix[boneCount];
            skinTransforms = new Matrix[boneCount];
        }

        /// <summary>
        /// Starts the clip from time 0, with the bones in their bind pose.
        /// </summary>
        public void StartClip(AnimationClip clip)
        {
            currentClip = clip;
            currentTime = TimeSpan.Zero;
            nextKeyframe = 0;
            skinningData.BindPose.CopyTo(boneTransforms, 0);
        }

        /// <summary>
        /// Advances the clip by time, or moves it to time, looping past its end, and poses the
        /// skeleton with rootTransform on its root.
        /// </summary>
        public void Update(TimeSpan time, bool relativeToCurrentTime, Matrix rootTransform)
        {
            if (relativeToCurrentTime)
                time += currentTime;
            time = TimeSpan.FromTicks(time.Ticks % currentClip.Duration.Ticks);
            if (time < currentTime)
                StartClip(currentClip);
            currentTime = time;

            IList<Keyframe> keyframes = currentClip.Keyframes;
            for (; nextKeyframe < keyframes.Count && keyframes[nextKeyframe].Time <= time; nextKeyframe++)
                boneTransforms[keyframes[nextKeyframe].Bone] = keyframes[nextKeyframe].Transform;

            for (int bone = 0; bone < boneTransforms.Length; bone++)
            {
                int parent = skinningData.Parents[bone];
                worldTransforms[bone] = boneTransforms[bone] * (parent < 0 ? rootTransform : worldTransforms[parent]);
                skinTransforms[bone] = skinningData.InverseBindPose[bone] * worldTransforms[bone];
            }
        }

        public Matrix[] GetSkinTransforms()
        {
            return skinTransforms;
        }
    }

    /// <summary>
    /// Builds a model's SkinningData from the lines after its tag:
    ///   bone PARENT X Y Z         a bone at that offset from its parent, in bind pose
    ///   clip SECONDS NAME         a clip of that duration
    ///   key BONE SECONDS ANGLE    in the last clip, the bone turned by ANGLE radians about Z
    /// </summary>
    public class SkinningDataReader : ContentTypeReader
    {
        protected override object Read(ContentReader input, object existingInstance)
        {
            List<Matrix> bindPose = new List<Matrix>();
            List<Matrix> worldBindPose = new List<Matrix>();
            List<int> parents = new List<int>();
            Dictionary<string, TimeSpan> durations = new Dictionary<string, TimeSpan>();
            Dictionary<string, List<Keyframe>> keyframes = new Dictionary<string, List<Keyframe>>();
            string clip = null;
            string[] words;
            while ((words = input.ReadWords()) != null)
            {
                if (words[0] == "bone")
                {
                    int parent = int.Parse(words[1]);
                    Matrix bone = Matrix.CreateTranslation(Parse(words[2]), Parse(words[3]), Parse(words[4]));
                    bindPose.Add(bone);
                    worldBindPose.Add(parent < 0 ? bone : bone * worldBindPose[parent]);
                    parents.Add(parent);
                }
                else if (words[0] == "clip")
                {
                    clip = string.Join(" ", words.Skip(2));
                    durations[clip] = TimeSpan.FromSeconds(Parse(words[1]));
                    keyframes[clip] = new List<Keyframe>();
                }
                else if (words[0] == "key")
                {
                    int bone = int.Parse(words[1]);
                    keyframes[clip].Add(new Keyframe(bone, TimeSpan.FromSeconds(Parse(words[2])), Matrix.CreateRotationZ(Parse(words[3])) * bindPose[bone]));
                }
            }
            Dictionary<string, AnimationClip> clips = durations.ToDictionary(duration => duration.Key, duration => new AnimationClip(duration.Value, keyframes[duration.Key]));
            return new SkinningData(clips, bindPose.ToArray(), worldBindPose.Select(Matrix.Invert).ToArray(), parents.ToArray());
        }

        static float Parse(string value)
        {
            return float.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
