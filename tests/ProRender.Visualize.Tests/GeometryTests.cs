/*
 * Checks how triangle meshes, their instances and groups become renderer shapes. The mesh becomes
 * a hidden base shape, and each instance becomes a visible shape, named by instance id plus mesh
 * id, that shares the base mesh. Group membership, instance transforms and attributes decide
 * placement and visibility. Box builds the cube, and DeclareBoxInstanceInScene declares the mesh,
 * instance, root group and scene that most tests here start from.
 */
using System;
using System.Linq;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Graphics.Material;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using LANLETRA.ProRender.Framework.Maths;
using Xunit;

namespace ProRender.Visualize.Tests
{
    public class GeometryTests
    {
        /// <summary>A unit cube: 8 corners with outward normals of length sqrt(3), UVs, two triangles per side.</summary>
        internal static TriangleMesh Box(float u = 0)
        {
            var mesh = new TriangleMesh();
            for (var i = 0; i < 8; i++)
            {
                // The three low bits of i give x, y and z, so i = 6 is (0, 1, 1).
                var corner = new Float3(i & 1, (i >> 1) & 1, (i >> 2) & 1);
                mesh.Vertices.Add(corner);
                // Each component maps 0 to -1 and 1 to 1, so the normal points away from the
                // cube's centre.
                mesh.Normals.Add(new Float3(2 * corner.x - 1, 2 * corner.y - 1, 2 * corner.z - 1));
                // u shifts every U coordinate, and y serves as V.
                mesh.UVs.Add(new Float2(corner.x + u, corner.y));
            }
            // Each row lists one side as four corner indices.
            foreach (var q in new[] { new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 } })
            {
                // Quad q0..q3 is split along the diagonal q0–q2, giving 12 triangles for the six
                // sides.
                mesh.Faces.Add(new Int3(q[0], q[1], q[2]));
                mesh.Faces.Add(new Int3(q[0], q[2], q[3]));
            }
            return mesh;
        }

        /// <summary>Declares the mesh "box", its instance "i1" with that material, the group "root" holding it and the scene on that root.</summary>
        internal static void DeclareBoxInstanceInScene(TestHost host, string materialName)
        {
            host.Transaction.DeclareTriangleMesh("box", Box());
            // The instance's material is an attribute naming a declared material.
            host.Transaction.DeclareInstance("i1", TestHost.With(new Instance { Attached = "box" }, "material", materialName));
            host.Transaction.DeclareGroup("root", new Group { Attached = { "i1" } });
            host.Transaction.DeclareScene("scene", new Scene { RootGroup = "root" });
        }

        private static void DeclareRed(TestHost host)
        {
            host.Transaction.DeclareMaterial("red", new Material { UserMaterial = new MatteMaterial { DiffuseColor = new Color3F(1, 0, 0) } });
        }

        [Fact]
        public void MeshInstanceInTheSceneBecomesAShapeThatMovesHidesAndIsDeletedBeforeItsMesh()
        {
            using (var host = new TestHost())
            {
                DeclareRed(host);
                DeclareBoxInstanceInScene(host, "red");
                var model = host.Renderer.Systems.Model;

                var box = model.GetShape("box");
                var shape = model.GetShape("i1box");
                // The base shape only holds the mesh and stays hidden.
                Assert.False(box.Visible);
                // 8 vertices × 3 floats, and 12 triangles × 3 indices.
                Assert.Equal(8 * 3, box.Mesh.Positions.Length);
                Assert.Equal(12 * 3, box.Mesh.Indices.Length);
                // The instance shape points back to "box" and shares the very same mesh object.
                Assert.Equal("box", shape.BaseName);
                Assert.Same(box.Mesh, shape.Mesh);
                Assert.True(shape.Visible);
                Assert.Equal("red", shape.Material.Name);
                // The matte diffuse colour reaches the shape with alpha 1.
                Assert.Equal(new Color(1, 0, 0, 1), shape.Material.DiffuseColor);

                var translation = Matrix34.Identity;
                translation.M41 = 1;
                translation.M42 = 2;
                translation.M43 = 3;
                host.Transaction.SetInstanceTransform("i1", new InstanceTransform { Transform = translation });
                // The translation is taken from the matrix's fourth row.
                Assert.Equal(new Vector3(1, 2, 3), shape.Transform.GetTranslation());

                host.Transaction.ModifyAttributes("i1", TestHost.With(new AttributeSet(), "visible", false));
                Assert.False(shape.Visible);

                // While "i1" still uses the mesh, deleting it keeps the base shape. Once the
                // instance is gone, the same call removes it.
                host.Transaction.DeleteTriangleMesh("box");
                Assert.NotNull(model.GetShape("box"));
                host.Transaction.Delete("i1");
                Assert.Null(model.GetShape("i1box"));
                host.Transaction.DeleteTriangleMesh("box");
                Assert.Null(model.GetShape("box"));
            }
        }

        [Fact]
        public void BaseMeshCarriesUnitNormalsAndModifyMeshUvsReachesItsInstances()
        {
            using (var host = new TestHost())
            {
                DeclareRed(host);
                DeclareBoxInstanceInScene(host, "red");
                var model = host.Renderer.Systems.Model;
                var normals = model.GetShape("box").Mesh.Normals;
                // Input normals have length √3, and the base mesh holds them normalised to 1.
                Assert.All(Enumerable.Range(0, 8), i =>
                    Assert.Equal(1, Math.Sqrt(normals[3 * i] * normals[3 * i] + normals[3 * i + 1] * normals[3 * i + 1] + normals[3 * i + 2] * normals[3 * i + 2]), 5));

                host.Transaction.ModifyMeshUVs("box", Box(0.5f));

                // Corner 0 has x 0, so its new U is just the offset 0.5.
                Assert.Equal(0.5f, model.GetShape("box").Mesh.Uvs[0]);
                // The instance keeps sharing the updated mesh, and the base stays hidden.
                Assert.Same(model.GetShape("box").Mesh, model.GetShape("i1box").Mesh);
                Assert.False(model.GetShape("box").Visible);
            }
        }

        [Fact]
        public void GroupMembershipAndTheDisableAttributeDecideWhetherAnInstanceShows()
        {
            using (var host = new TestHost())
            {
                DeclareRed(host);
                DeclareBoxInstanceInScene(host, "red");
                var shape = host.Renderer.Systems.Model.GetShape("i1box");

                // Leaving the root group hides the shape from primary rays too, and reinserting it
                // shows it again.
                host.Transaction.GroupInstanceDelete("root", "i1");
                Assert.False(shape.Visible);
                Assert.False(shape.VisibleInPrimaryRays);

                host.Transaction.GroupInstanceInsert("root", "i1");
                Assert.True(shape.Visible);
                Assert.True(shape.VisibleInPrimaryRays);

                // The disable attribute also hides it from both primary and secondary rays.
                host.Transaction.ModifyAttributes("i1", TestHost.With(new AttributeSet(), "disable", true));
                Assert.False(shape.Visible);
                Assert.False(shape.VisibleInPrimaryRays);
                Assert.False(shape.VisibleInSecondaryRays);
            }
        }

        [Fact]
        public void GroupInstanceTransformReachesInstancesTheGroupIsGivenLaterAndARedeclaredGroupReplacesTheFirst()
        {
            using (var host = new TestHost())
            {
                var t = host.Transaction;
                DeclareRed(host);
                t.DeclareTriangleMesh("box", Box());
                t.DeclareInstance("i1", TestHost.With(new Instance { Attached = "box" }, "material", "red"));
                t.DeclareInstance("i2", TestHost.With(new Instance { Attached = "box" }, "material", "red"));
                t.DeclareGroup("inner", new Group { Attached = { "i1" } });
                // The group "inner" is placed through the instance "gi", so i1 is reached only by
                // way of gi.
                t.DeclareInstance("gi", new Instance { Attached = "inner" });
                t.DeclareGroup("root", new Group { Attached = { "gi" } });
                t.DeclareScene("scene", new Scene { RootGroup = "root" });
                var translation = Matrix34.Identity;
                translation.M41 = 1;
                translation.M42 = 2;
                translation.M43 = 3;
                // The transform set on gi reaches i1's shape through the nested group.
                t.SetInstanceTransform("gi", new InstanceTransform { Transform = translation });
                var model = host.Renderer.Systems.Model;
                Assert.Equal(new Vector3(1, 2, 3), model.GetShape("i1box").Transform.GetTranslation());

                // i2, added to the group after the transform was set, picks it up as well.
                t.ModifyGroup("inner", new Group { Attached = { "i1", "i2" } });
                Assert.Equal(new Vector3(1, 2, 3), model.GetShape("i2box").Transform.GetTranslation());

                // After redeclaring "root" and removing "gi" from it, i1's shape is hidden, so the
                // new group has replaced the first rather than joining it.
                t.DeclareGroup("root", new Group { Attached = { "gi" } });
                t.GroupInstanceDelete("root", "gi");
                Assert.False(model.GetShape("i1box").Visible);
            }
        }
    }
}
