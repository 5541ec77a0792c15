/*
 * Builds an immovable block from a named mesh, with an ODE box but no body. Before placing the
 * block, each submesh material not yet in level.clonedCastleMaterials is replaced once. The
 * replacement clones the "_Shader" or "_NoShader" variant, chosen by the user's shader setting,
 * under the original material name, and the name is then recorded. If any material was cloned and
 * no static geometry is given, the entity is recreated after the clones exist. The collision box
 * spans the mesh bounds and is centred on the bounds' centre rotated by the block's yaw.
 * Collisions are recorded without blowup, and both per-frame methods do nothing.
 */
using System;
using System.Collections.Generic;

namespace RaltaRio.JOTDR
{
    class CastleBlock : GameObject
    {
        OgreDotNet.Entity ogreEntity;
        /// <summary>
        /// Shared by all blocks to give entities and objects unique names. It wraps back to 1 after
        /// 10000, so names repeat after that many blocks.
        /// </summary>
        static int blockID = 1;

        public CastleBlock(OgreDotNet.SceneManager sceneManager,
            ODE.World physicsWorld, ODE.Space physicsSpace,
            Level level, Microsoft.DirectX.Vector3 position,
            Microsoft.DirectX.Vector3 scale, bool movable, float rotation,
            string blockName, OgreDotNet.StaticGeometry staticGeometry,
            OgreDotNet.SceneNode rootSceneNode)
            : base(sceneManager,physicsWorld,physicsSpace,level)
        {
            ogreEntity = sceneManager.CreateEntity("castleblock" + blockID,
                blockName + ".mesh");

            OgreDotNet.SubMeshIteratorWrap subMeshIterator = ogreEntity.Mesh.Get().GetSubMeshIterator();
            bool cloned = false;
            while(subMeshIterator.hasMoreElements())
            {
                OgreDotNet.SubMesh subMesh = subMeshIterator.getNext();
                string materialName = subMesh.MaterialName;
                // The level's list keeps each material name from being cloned more than once, even
                // across blocks built from different meshes.
                if (level.clonedCastleMaterials.Contains(materialName) == false)
                {
                    string shaderMaterialName;
                    // The user's shader setting decides which prepared variant becomes the
                    // material used under the original name.
                    if (level.mainApplication.userSettings.shaders)
                    {
                        shaderMaterialName = materialName + "_Shader";
                    }
                    else
                    {
                        shaderMaterialName = materialName + "_NoShader";
                    }

                    OgreDotNet.MaterialPtr shaderMaterialPtr = new OgreDotNet.MaterialPtr(
                        OgreDotNet.MaterialManager.Instance.getByName(shaderMaterialName));
                    // The variant is cloned under the submesh's own material name, so anything
                    // referring to that name picks up the variant.
                    shaderMaterialPtr.Get().Clone(materialName);
                    level.clonedCastleMaterials.AddLast(materialName);
                    cloned = true;
                }
            }
            // Only the non-static path recreates the entity, and under the same name. With static
            // geometry the first entity is kept as is.
            if (staticGeometry == null)
            {
                if (cloned)
                {
                    sceneManager.DestroyEntity(ogreEntity);
                    ogreEntity = sceneManager.CreateEntity("castleblock" + blockID,
                        blockName + ".mesh");
                }
            }
            OgreDotNet.AxisAlignedBox aaBox = ogreEntity.GetBoundingBox();
            Math3D.Vector3 aaBoxMax = aaBox.Maximum;
            Math3D.Vector3 aaBoxMin = aaBox.Minimum;

            // Each axis takes the midpoint of the bounds. For example, min x −2 and max x 4 give
            // (6 / 2) − 2 = 1.
            Math3D.Vector3 aaBoxCenter = new Math3D.Vector3(
                ((aaBoxMax.x - aaBoxMin.x) / 2f) + aaBoxMin.x,
                ((aaBoxMax.y - aaBoxMin.y) / 2f) + aaBoxMin.y,
                ((aaBoxMax.z - aaBoxMin.z) / 2f) + aaBoxMin.z);

            // The yaw is negated and converted from degrees to radians. The local bounds centre is
            // then rotated into world orientation.
            Microsoft.DirectX.Vector3 rotatedOffset = Microsoft.DirectX.Vector3.TransformCoordinate(
                new Microsoft.DirectX.Vector3(aaBoxCenter.x,aaBoxCenter.y,aaBoxCenter.z),
                Microsoft.DirectX.Matrix.RotationY(
                new OgreDotNet.Degree(rotation * -1f).ValueRadians()));

            // Shifts the requested position by the rotated centre, so the collision box sits over
            // the mesh rather than over its origin.
            position.X += rotatedOffset.X;
            position.Y += rotatedOffset.Y;
            position.Z += rotatedOffset.Z;

            // Box sides are the full extents. Bounds from −2 to 4 give a side of 6.
            ODE.Geoms.Geom physicsShape =
                new ODE.Geoms.Box(
                aaBoxMax.x - aaBoxMin.x,
                aaBoxMax.y - aaBoxMin.y,
                aaBoxMax.z - aaBoxMin.z);

            physicsShape.Collide += new ODE.Geoms.GeomContactEventHandler(physicsShape_Collide);
            // With no body, the geom's position is set directly to the shifted position.
            physicsShape.Position = position;

            // Passes a null body, so the block has no dynamics. The negated bounds centre goes in
            // alongside the shifted position.
            SetupObject(physicsShape, null, "castleblock" + blockID,
                ObjectSide.Neutral, ogreEntity,
                position, rotation,
                new Microsoft.DirectX.Vector3(aaBoxCenter.x * -1f,
                aaBoxCenter.y * -1f, aaBoxCenter.z * -1f),
                scale, staticGeometry, null, rootSceneNode);
            
            // Incremented only after SetupObject, so the constructor uses one id for every name it
            // builds.
            blockID++;
            if (blockID > 10000)
            {
                blockID = 1;
            }
        }

        void physicsShape_Collide(ODE.ContactEventArgs eventArgs)
        {
            // Every contact is recorded with blowup false, whatever the other object is.
            AddCollision((GameObject)eventArgs.CollidingGeom.UserData, false, eventArgs);
        }

        /// <summary>
        /// Left empty without calling the base, so a block does no per-frame work.
        /// </summary>
        public override void MoveFrame(float timeSinceLastFrame, 
            System.Collections.Generic.LinkedList<InputEvent> inputEvents)
        {
        }

        /// <summary>
        /// Empty, so the scene node is never realigned after setup.
        /// </summary>
        public override void AlignSceneNode()
        {
        }
    }
}
