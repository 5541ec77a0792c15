// Stand-in for OgreDotNet (renderer): Node, SceneNode and Bone with real transforms relative to the parent, as Ogre keeps them.
using System;
using System.Collections.Generic;

namespace OgreDotNet
{
    public class Node
    {
        public enum TransformSpace
        {
            TS_LOCAL,
            TS_PARENT,
            TS_WORLD
        }

        internal string name;
        internal Node parent;
        internal List<Node> children = new List<Node>();
        private Math3D.Vector3 position = Math3D.Vector3.Zero;
        private Math3D.Quaternion orientation = Math3D.Quaternion.Identity;
        private Math3D.Vector3 scale = new Math3D.Vector3(1, 1, 1);

        internal Node(string name)
        {
            this.name = name;
        }

        public Math3D.Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }

        public Math3D.Quaternion Orientation
        {
            get { return orientation; }
            set { orientation = value; }
        }

        public void SetPosition(Math3D.Vector3 position)
        {
            this.position = position;
        }

        public void SetPosition(float x, float y, float z)
        {
            position = new Math3D.Vector3(x, y, z);
        }

        public void SetOrientation(Math3D.Quaternion orientation)
        {
            this.orientation = orientation;
        }

        // Multiplies the current scale.
        public void Scale(float x, float y, float z)
        {
            scale = new Math3D.Vector3(scale.x * x, scale.y * y, scale.z * z);
        }

        // Replaces the current scale.
        public void SetScale(float x, float y, float z)
        {
            scale = new Math3D.Vector3(x, y, z);
        }

        public void Translate(Math3D.Vector3 d, TransformSpace relativeTo)
        {
            switch (relativeTo)
            {
                case TransformSpace.TS_LOCAL:
                    position = position + orientation * d;
                    break;
                case TransformSpace.TS_WORLD:
                    if (parent != null)
                        position = position + (parent.DerivedOrientation.Inverse() * d).DivideEach(parent.DerivedScale);
                    else
                        position = position + d;
                    break;
                default:
                    position = position + d;
                    break;
            }
        }

        public void Translate(float x, float y, float z, TransformSpace relativeTo)
        {
            Translate(new Math3D.Vector3(x, y, z), relativeTo);
        }

        public void Rotate(Math3D.Vector3 axis, Radian angle, TransformSpace relativeTo)
        {
            Rotate(Math3D.Quaternion.FromAngleAxis(angle.Value, axis), relativeTo);
        }

        // The callers (NonPlayerDragon) give degrees: a roll of up to 70 a frame, eased by 70 a second.
        // The stand-in therefore takes the float as degrees, turning about the local Z axis.
        public void Roll(float degrees)
        {
            Rotate(Math3D.Vector3.UnitZ, new Radian(new Degree(degrees)), TransformSpace.TS_LOCAL);
        }

        internal void Rotate(Math3D.Quaternion q, TransformSpace relativeTo)
        {
            Math3D.Quaternion qnorm = q.Normalised();
            switch (relativeTo)
            {
                case TransformSpace.TS_PARENT:
                    orientation = qnorm * orientation;
                    break;
                case TransformSpace.TS_WORLD:
                    Math3D.Quaternion derived = DerivedOrientation;
                    orientation = orientation * derived.Inverse() * qnorm * derived;
                    break;
                default:
                    orientation = orientation * qnorm;
                    break;
            }
        }

        public void RemoveChild(Node child)
        {
            if (child != null && child.parent == this)
            {
                children.Remove(child);
                child.parent = null;
            }
        }

        /// <summary>
        /// Moves a child that already has a parent over to this node. Ogre's Node::addChild throws
        /// in that case instead.
        /// </summary>
        internal void AddChild(Node child)
        {
            if (child.parent != null)
                child.parent.RemoveChild(child);
            children.Add(child);
            child.parent = this;
        }

        /// <summary>
        /// This value, like DerivedScale and DerivedPosition below, is rebuilt from the whole
        /// parent chain on every read, with nothing cached and with the parent's orientation and
        /// scale always inherited. Ogre caches derived values and lets a node stop inheriting its
        /// parent's orientation or scale.
        /// </summary>
        internal Math3D.Quaternion DerivedOrientation
        {
            get
            {
                if (parent == null)
                    return orientation;
                return parent.DerivedOrientation * orientation;
            }
        }

        internal Math3D.Vector3 DerivedScale
        {
            get
            {
                if (parent == null)
                    return scale;
                return parent.DerivedScale.MultiplyEach(scale);
            }
        }

        internal Math3D.Vector3 DerivedPosition
        {
            get
            {
                if (parent == null)
                    return position;
                return parent.DerivedOrientation * parent.DerivedScale.MultiplyEach(position) + parent.DerivedPosition;
            }
        }

        /// <summary>
        /// Always goes back to zero position, identity orientation and unit scale. Ogre's
        /// resetToInitialState restores whatever setInitialState last saved, which matches these
        /// values only if it was never called.
        /// </summary>
        internal void ResetToInitialState()
        {
            position = Math3D.Vector3.Zero;
            orientation = Math3D.Quaternion.Identity;
            scale = new Math3D.Vector3(1, 1, 1);
        }
    }

    public class SceneNode : Node
    {
        internal SceneManager creator;
        internal List<MovableObject> objects = new List<MovableObject>();
        private bool yawFixed = false;
        private Math3D.Vector3 yawFixedAxis = Math3D.Vector3.UnitY;
        internal SceneNode autoTrackTarget;
        private Math3D.Vector3 autoTrackDirection = Math3D.Vector3.NegativeUnitZ;

        // A node of its own, outside the scene manager's graph (the GUI hands it to Overlay.add3D).
        public SceneNode(SceneManager creator)
            : base(creator.NextNodeName())
        {
            this.creator = creator;
        }

        internal SceneNode(SceneManager creator, string name)
            : base(name)
        {
            this.creator = creator;
        }

        public SceneNode GetParentSceneNode()
        {
            return (SceneNode)parent;
        }

        public SceneNode CreateChildSceneNode()
        {
            return CreateChildSceneNode(null);
        }

        public SceneNode CreateChildSceneNode(string name)
        {
            SceneNode child = creator.CreateSceneNode(name);
            AddChild(child);
            return child;
        }

        public SceneNode CreateChildSceneNode(Math3D.Vector3 translate)
        {
            SceneNode child = CreateChildSceneNode();
            child.SetPosition(translate);
            return child;
        }

        public void AttachObject(MovableObject movable)
        {
            if (movable.parentNode != null)
                throw new InvalidOperationException("Object '" + movable.name + "' is already attached to a SceneNode.");
            objects.Add(movable);
            movable.parentNode = this;
        }

        public void DetachAllObjects()
        {
            foreach (MovableObject movable in objects)
                movable.parentNode = null;
            objects.Clear();
        }

        // Destroys the node: it leaves its parent, its children and objects are set loose and its name is free again.
        public void Dispose()
        {
            creator.DestroySceneNode(this);
        }

        public void SetFixedYawAxis(bool useFixed)
        {
            SetFixedYawAxis(useFixed, Math3D.Vector3.UnitY);
        }

        public void SetFixedYawAxis(bool useFixed, Math3D.Vector3 fixedAxis)
        {
            yawFixed = useFixed;
            yawFixedAxis = fixedAxis;
        }

        public void SetAutoTracking(bool enabled)
        {
            SetAutoTracking(enabled, null, Math3D.Vector3.NegativeUnitZ);
        }

        public void SetAutoTracking(bool enabled, SceneNode target, Math3D.Vector3 localDirection)
        {
            if (enabled && target != null)
            {
                autoTrackTarget = target;
                autoTrackDirection = localDirection;
            }
            else
                autoTrackTarget = null;
            creator.NotifyAutoTracking(this, autoTrackTarget != null);
        }

        // Turns the node so that its local -Z axis faces the target.
        public void LookAt(Math3D.Vector3 target, TransformSpace relativeTo)
        {
            Math3D.Vector3 origin;
            switch (relativeTo)
            {
                case TransformSpace.TS_WORLD:
                    origin = DerivedPosition;
                    break;
                case TransformSpace.TS_PARENT:
                    origin = Position;
                    break;
                default:
                    origin = Math3D.Vector3.Zero;
                    break;
            }
            SetDirection(target - origin, relativeTo, Math3D.Vector3.NegativeUnitZ);
        }

        internal void AutoTrack()
        {
            if (autoTrackTarget != null)
                SetDirection(autoTrackTarget.DerivedPosition - DerivedPosition, TransformSpace.TS_WORLD, autoTrackDirection);
        }

        // As Ogre's SceneNode::setDirection: the local direction vector is turned to face along vec; with a fixed
        // yaw axis that axis stays up (no roll), otherwise the node takes the shortest arc from where it faces now.
        private void SetDirection(Math3D.Vector3 vec, TransformSpace relativeTo, Math3D.Vector3 localDirection)
        {
            if (vec.Length() == 0)
                return;

            Math3D.Vector3 targetDir = vec.Normalised();
            switch (relativeTo)
            {
                case TransformSpace.TS_PARENT:
                    if (parent != null)
                        targetDir = parent.DerivedOrientation * targetDir;
                    break;
                case TransformSpace.TS_LOCAL:
                    targetDir = DerivedOrientation * targetDir;
                    break;
            }

            // The direction the node's +Z axis must take so that localDirection faces targetDir.
            Math3D.Vector3 zAdjustVec;
            if (localDirection.x == 0 && localDirection.y == 0 && localDirection.z < 0)
                zAdjustVec = targetDir.Negated();
            else
                zAdjustVec = Math3D.Quaternion.RotationTo(localDirection, Math3D.Vector3.UnitZ) * targetDir;

            Math3D.Quaternion targetOrientation = Math3D.Quaternion.Facing(zAdjustVec.Normalised(), DerivedOrientation, yawFixed, yawFixedAxis);

            if (parent != null)
                Orientation = parent.DerivedOrientation.Inverse() * targetOrientation;
            else
                Orientation = targetOrientation;
        }
    }

    // Bones of the placeholder skeletons stand alone, so their "world" values are their own, in skeleton space.
    public class Bone : Node
    {
        internal Bone(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Fixed at identity in this stub, whereas an Ogre bone reports the orientation saved as
        /// its initial state.
        /// </summary>
        public Math3D.Quaternion InitialOrientation
        {
            get { return Math3D.Quaternion.Identity; }
        }

        // Nothing but the game moves the placeholder bones, so every bone is as good as manually controlled.
        public void SetManuallyControlled(bool manuallyControlled)
        {
        }

        public Math3D.Vector3 GetWorldPosition()
        {
            return DerivedPosition;
        }

        public Math3D.Vector3 WorldPosition
        {
            get { return DerivedPosition; }
        }

        public Math3D.Quaternion GetWorldOrientation()
        {
            return DerivedOrientation;
        }

        public Math3D.Quaternion WorldOrientation
        {
            get { return DerivedOrientation; }
        }
    }
}
