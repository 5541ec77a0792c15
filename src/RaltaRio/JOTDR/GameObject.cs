/*
 * A game entity that pairs an Ogre scene node, or an entry in a static geometry batch, with an ODE
 * geom and an optional ODE body. The constructor stores only the shared scene manager, physics
 * world, space and level; SetupObject must run next to build the node, register the geom and set
 * the pose. MoveFrame and AlignSceneNode copy the physics pose back onto the node. AddCollision
 * pairs up per-step collision records between two objects to decide cancellation, and
 * ClearCollisions resets them. CleanUp undoes the node and geom registration once.
 */
using System.Collections.Generic;
using OgreDotNet;
using Microsoft.DirectX;

namespace RaltaRio.JOTDR
{
    class GameObject
    {
        protected SceneManager sceneManager;
        protected ODE.World physicsWorld;
        protected ODE.Space physicsSpace;
        protected SceneNode ogreSceneNode;
        protected ODE.Geoms.Geom physicsShape;
        protected ODE.Body physicsBody;
        protected Level level;
        protected ObjectSide objectSide;
        /// <summary>
        /// A local-space translation applied to the scene node after orientation, so the visual
        /// mesh can sit apart from the physics origin and rotate with it.
        /// </summary>
        protected Microsoft.DirectX.Vector3 offset;
        protected Microsoft.DirectX.Vector3 scale;
        protected string objectID;
        public ObjectSide ObjectSide { get { return objectSide; } }
        public string ObjectID { get { return objectID; } }
        public ODE.Body PhysicsBody { get { return physicsBody; } }
        public string entityName;
        protected bool isTarget = true;
        public bool IsTarget { get { return isTarget; } set { isTarget = value; } }
        private bool cleanedUp = false;

        /// <summary>
        /// Collisions recorded by AddCollision. The list grows until ClearCollisions empties it.
        /// </summary>
        protected LinkedList<ObjectCollision> handledCollisions = new LinkedList<ObjectCollision>();

        public GameObject( SceneManager sceneManager, ODE.World physicsWorld, ODE.Space physicsSpace,
            Level level)
        {
            this.sceneManager = sceneManager;
            this.physicsWorld = physicsWorld;
            this.physicsSpace = physicsSpace;
            this.level = level;
        }

        /// <summary>
        /// Converts a yaw in degrees into a Y-rotation matrix using the negated angle, so 90
        /// becomes RotationY of minus pi/2, then defers to the matrix overload.
        /// </summary>
        public void SetupObject( ODE.Geoms.Geom physicsShape, ODE.Body physicsBody, string entityName, ObjectSide objectSide,
            MovableObject ogreMovableObject, Microsoft.DirectX.Vector3 position, float rotation,
            Microsoft.DirectX.Vector3 offset,
            Microsoft.DirectX.Vector3 scale, StaticGeometry staticGeometry, string objectID, SceneNode rootSceneNode)
        {
            SetupObject(physicsShape, physicsBody, entityName, objectSide, ogreMovableObject, position,
                Microsoft.DirectX.Matrix.RotationY(new Degree(rotation * -1).ValueRadians()), offset, scale,
                staticGeometry, objectID, rootSceneNode);
        }

        public void SetupObject( ODE.Geoms.Geom physicsShape, ODE.Body physicsBody, string entityName, ObjectSide objectSide, 
            MovableObject ogreMovableObject, Microsoft.DirectX.Vector3 position, Microsoft.DirectX.Matrix orientation,
            Microsoft.DirectX.Vector3 offset,
            Microsoft.DirectX.Vector3 scale, StaticGeometry staticGeometry, string objectID, SceneNode rootSceneNode)
        {
            this.entityName = entityName;

            // The dynamic path creates a child node under rootSceneNode, or under the scene root
            // when that is null. When a name is given, the node is called entityName plus "Node".
            if (staticGeometry == null)
            {
                if (entityName == null)
                {
                    if (rootSceneNode != null)
                        ogreSceneNode = rootSceneNode.CreateChildSceneNode();
                    else
                        ogreSceneNode = sceneManager.GetRootSceneNode().CreateChildSceneNode();
                }
                else
                {
                    if (rootSceneNode != null)
                        ogreSceneNode = rootSceneNode.CreateChildSceneNode(entityName + "Node");
                    else
                        ogreSceneNode = sceneManager.GetRootSceneNode().CreateChildSceneNode(entityName + "Node");
                }
                ogreSceneNode.AttachObject(ogreMovableObject);
                // offset and scale are stored only on this path. On the static path they keep
                // their default zero vectors and ogreSceneNode stays null.
                this.offset = offset;
                this.scale = scale;
                ogreSceneNode.SetPosition(new Math3D.Vector3(position.X, position.Y, position.Z));
                ogreSceneNode.Scale(scale.X, scale.Y, scale.Z);
            }
            else
            {
                // A batched entity has no node to translate locally, so the offset is rotated by
                // the orientation and added to the position before the entity is added.
                Quaternion staticGeomQuat = Quaternion.RotationMatrix(orientation);
                Microsoft.DirectX.Vector3 offsetTransformed = Microsoft.DirectX.Vector3.TransformCoordinate(offset, orientation);
                staticGeometry.addEntity((Entity)ogreMovableObject, new Math3D.Vector3(position.X + offsetTransformed.X, position.Y + offsetTransformed.Y,
                    position.Z + offsetTransformed.Z), new Math3D.Quaternion(staticGeomQuat.W, staticGeomQuat.X, staticGeomQuat.Y, staticGeomQuat.Z),
                    new Math3D.Vector3(scale.X, scale.Y, scale.Z));
                // The entity is destroyed as a separate scene object once it has been handed to
                // the static geometry batch.
                sceneManager.DestroyEntity((Entity)ogreMovableObject);
            }

            this.physicsShape = physicsShape;
            this.physicsBody = physicsBody;
            this.objectSide = objectSide;
            this.objectID = objectID;

            // The geom is registered with both the physics space and the application. CleanUp
            // removes it from both.
            physicsSpace.Add(physicsShape);
            level.mainApplication.AddGeom(physicsShape);

            // With a body, the geom is bound to it and the pose is set on the body, and the node
            // orientation is read back from the body. Without a body, the rotation goes on the
            // geom itself.
            if (physicsBody != null)
            {
                physicsShape.RigidBody = physicsBody;
                physicsBody.Position = position;
                physicsBody.Rotation = orientation;
                Quaternion bodyOrientation = Quaternion.RotationMatrix(physicsBody.Rotation);
                ogreSceneNode.Orientation = new Math3D.Quaternion(bodyOrientation.W, bodyOrientation.X,
                    bodyOrientation.Y, bodyOrientation.Z);
            }
            else
            {
                physicsShape.Rotation = orientation;
                if (staticGeometry == null)
                {
                    Quaternion shapeQuat = Quaternion.RotationMatrix(orientation);
                    ogreSceneNode.Orientation = new Math3D.Quaternion(shapeQuat.W, shapeQuat.X, shapeQuat.Y, shapeQuat.Z);
                }
            }

            // Back-reference so code holding only the geom can reach this object.
            physicsShape.UserData = this;

            // Translating in local space after orientation is set makes the offset rotate with the
            // object.
            if (staticGeometry == null)
                ogreSceneNode.Translate(new Math3D.Vector3(offset.X, offset.Y, offset.Z),
                    Node.TransformSpace.TS_LOCAL);
        }

        /// <summary>
        /// Runs only when a node exists, and then needs a physics body. Position is overwritten
        /// each frame, which discards the previous offset, so the offset is applied again at the
        /// end.
        /// </summary>
        public virtual void MoveFrame(float timeSinceLastFrame, LinkedList<InputEvent> inputEvents)
        {
            if (ogreSceneNode != null)
            {
                ogreSceneNode.Position = new Math3D.Vector3(physicsBody.Position.X, physicsBody.Position.Y,
                    physicsBody.Position.Z);
                Quaternion bodyOrientation = Quaternion.RotationMatrix(physicsBody.Rotation);
                ogreSceneNode.Orientation = new Math3D.Quaternion(bodyOrientation.W, bodyOrientation.X,
                    bodyOrientation.Y, bodyOrientation.Z);
                ogreSceneNode.Translate(new Math3D.Vector3(offset.X, offset.Y, offset.Z),
                    Node.TransformSpace.TS_LOCAL);
            }
        }

        /// <summary>
        /// Snaps the node to the body pose, or to the geom pose when there is no body. Unlike
        /// MoveFrame, it does not apply the offset.
        /// </summary>
        public virtual void AlignSceneNode()
        {
            if (ogreSceneNode != null)
            {
                if (physicsBody != null)
                {
                    ogreSceneNode.Position = new Math3D.Vector3(physicsBody.Position.X, physicsBody.Position.Y,
                        physicsBody.Position.Z);
                    Quaternion quat = Quaternion.RotationMatrix(physicsBody.Rotation);
                    ogreSceneNode.Orientation = new Math3D.Quaternion(quat.W, quat.X, quat.Y, quat.Z);
                }
                else
                {
                    ogreSceneNode.Position = new Math3D.Vector3(physicsShape.Position.X, physicsShape.Position.Y,
                        physicsShape.Position.Z);
                    Quaternion quat = Quaternion.RotationMatrix(physicsShape.Rotation);
                    ogreSceneNode.Orientation = new Math3D.Quaternion(quat.W, quat.X, quat.Y, quat.Z);
                }
            }
        }

        public void ClearCollisions()
        {
            handledCollisions.Clear();
        }

        /// <summary>
        /// Appends a record from this side, then looks for the first record on the other object
        /// that points back here. A decision is made only once both sides have recorded the pair,
        /// and a cancel from either side wins. For example, A calls AddCollision(B, false), which
        /// finds nothing; then B calls AddCollision(A, true), finds A's record, and cancels the
        /// contact.
        /// </summary>
        public void AddCollision(GameObject otherGameObject, bool cancelCollision,
            ODE.ContactEventArgs eventArgs)
        {
            ObjectCollision col = new ObjectCollision();
            col.otherGameObject = otherGameObject;
            col.cancelCollision = cancelCollision;
            handledCollisions.AddLast(col);

            // Check if the other object has this collision listed
            ObjectCollision otherCollision = null;
            foreach (ObjectCollision otherCol in otherGameObject.handledCollisions)
            {
                if (otherCol.otherGameObject == this)
                {
                    otherCollision = otherCol;
                    break;
                }
            }

            if (otherCollision != null)
            {
                if (cancelCollision || otherCollision.cancelCollision)
                    eventArgs.Cancel = true;
            }
        }

        /// <summary>
        /// Runs at most once. The node is detached, unlinked from its parent and disposed. Then the
        /// geom is removed from the application and the space, the reverse of the order in which it
        /// was added.
        /// </summary>
        public void CleanUp()
        {
            if (cleanedUp)
                return;
            cleanedUp = true;
            if (ogreSceneNode != null)
            {
                ogreSceneNode.DetachAllObjects();
                ogreSceneNode.GetParentSceneNode().RemoveChild(ogreSceneNode);
                ogreSceneNode.Dispose();
                ogreSceneNode = null;
            }
            level.mainApplication.RemoveGeom(physicsShape);
            physicsSpace.Remove(physicsShape);
        }
    }
}
