// Stand-in for OgreDotNet (renderer): animations with node tracks and key frames, and animation states.
using System;
using System.Collections.Generic;

namespace OgreDotNet
{
    public class Animation
    {
        public enum InterpolationMode
        {
            IM_SPLINE = 1
        }

        private float length;
        private List<NodeAnimationTrack> tracks = new List<NodeAnimationTrack>();

        internal Animation(float length)
        {
            this.length = length;
        }

        internal float Length
        {
            get { return length; }
        }

        // The stand-in moves between key frames in straight lines whatever the mode.
        public void SetInterpolationMode(InterpolationMode interpolationMode)
        {
        }

        /// <summary>
        /// The handle is ignored, so two tracks may share one. Ogre keys node tracks by their
        /// handle and throws when a handle is used twice.
        /// </summary>
        public NodeAnimationTrack CreateNodeTrack(ushort handle, Node node)
        {
            NodeAnimationTrack track = new NodeAnimationTrack(node);
            tracks.Add(track);
            return track;
        }

        internal void Apply(float timePosition, float weight)
        {
            foreach (NodeAnimationTrack track in tracks)
                track.Apply(timePosition, weight);
        }
    }

    public class NodeAnimationTrack
    {
        private Node node;
        private List<TransformKeyFrame> keyFrames = new List<TransformKeyFrame>();

        internal NodeAnimationTrack(Node node)
        {
            this.node = node;
        }

        // Key frames are kept in time order.
        public TransformKeyFrame createNodeKeyFrame(float time)
        {
            TransformKeyFrame keyFrame = new TransformKeyFrame(time);
            int index = 0;
            while (index < keyFrames.Count && keyFrames[index].time <= time)
                index++;
            keyFrames.Insert(index, keyFrame);
            return keyFrame;
        }

        // As Ogre applies scene animations: the node starts from its initial state (no translation, no rotation)
        // and takes the key frames' translation and rotation at the time position, scaled by the weight.
        internal void Apply(float timePosition, float weight)
        {
            if (keyFrames.Count == 0)
                return;
            TransformKeyFrame before = keyFrames[0];
            TransformKeyFrame after = keyFrames[0];
            foreach (TransformKeyFrame keyFrame in keyFrames)
            {
                after = keyFrame;
                if (keyFrame.time > timePosition)
                    break;
                before = keyFrame;
            }
            float t = 0;
            if (after.time > before.time)
                t = (timePosition - before.time) / (after.time - before.time);
            if (t < 0)
                t = 0;
            else if (t > 1)
                t = 1;

            Math3D.Vector3 translate = before.translate + (after.translate - before.translate) * t;
            Math3D.Quaternion rotation = Math3D.Quaternion.Nlerp(t, before.rotation, after.rotation);

            // Each track resets its node before applying, so when several enabled animation states
            // move the same node, only the state applied last shows. Ogre resets all affected
            // nodes once, then adds the weighted tracks of every enabled state.
            node.ResetToInitialState();
            node.Translate(translate * weight, Node.TransformSpace.TS_PARENT);
            node.Rotate(Math3D.Quaternion.Nlerp(weight, Math3D.Quaternion.Identity, rotation), Node.TransformSpace.TS_LOCAL);
        }
    }

    public class TransformKeyFrame
    {
        internal float time;
        internal Math3D.Vector3 translate = Math3D.Vector3.Zero;
        internal Math3D.Quaternion rotation = Math3D.Quaternion.Identity;

        internal TransformKeyFrame(float time)
        {
            this.time = time;
        }

        public void SetTranslate(Math3D.Vector3 translate)
        {
            this.translate = translate;
        }

        public void SetRotation(Math3D.Quaternion rotation)
        {
            this.rotation = rotation;
        }
    }

    public class AnimationState
    {
        private string animationName;
        private float length;
        private float timePosition;
        private float weight = 1f;
        private bool enabled;
        private bool loop = true;

        internal AnimationState(string animationName, float length)
        {
            this.animationName = animationName;
            this.length = length;
        }

        internal string AnimationName
        {
            get { return animationName; }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public void SetEnabled(bool enabled)
        {
            this.enabled = enabled;
        }

        public bool Loop
        {
            get { return loop; }
            set { loop = value; }
        }

        public void SetLoop(bool loop)
        {
            this.loop = loop;
        }

        public float Weight
        {
            get { return weight; }
            set { weight = value; }
        }

        public float TimePosition
        {
            get { return timePosition; }
        }

        public float Length
        {
            get { return length; }
        }

        // Wraps round the length when looping, otherwise stops at 0 and at the length.
        public void SetTimePosition(float time)
        {
            timePosition = time;
            if (loop)
            {
                timePosition = timePosition % length;
                if (timePosition < 0)
                    timePosition += length;
            }
            else if (timePosition < 0)
                timePosition = 0;
            else if (timePosition > length)
                timePosition = length;
        }

        public void AddTime(float offset)
        {
            SetTimePosition(timePosition + offset);
        }
    }
}
