/*
 * Drives a test host through transactions that declare meshes, instances, materials, shaders and
 * decals, then checks the renderer's decal list and shape projectors. A decal reaches the list
 * when an instance of it is named in the "decals" attribute of a mesh instance and its material
 * supplies an image. It drops out when disabled or deleted, or when the attribute goes. Its size,
 * frame, projection kind, mirroring, opacity and order come from its bounds, instance transform,
 * projection and coordinate shaders, material and priority. The helpers at the end build the
 * shared starting scene.
 */
using System.Linq;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Graphics.Direct3DWrapper;
using Bunkspeed.Common.Interfaces.Raytrace;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Visualize.Api;
using Xunit;
using MatteMaterial = Bunkspeed.Common.Graphics.Material.MatteMaterial;

namespace ProRender.Visualize.Tests
{
    public class DecalTests
    {
        // The projector shader mirrors X and Y.
        private static readonly Matrix44 MirrorXY = new Matrix44 { M11 = -1, M22 = -1, M33 = 1, M44 = 1 };

        [Fact]
        public void DecalListedOnAMeshInstanceIsProjectedOntoItsShapeUntilDisabledOrDeleted()
        {
            using (var host = new TestHost())
            {
                var t = host.Transaction;
                DeclareDecalOnBox(t, 1);
                // A quarter turn about Y (X goes to -Z, Z to X), X scaled by 3, Z by 2, moved to (1, 2, 3); rows are the images of the axes.
                t.SetInstanceTransform("d1i", new InstanceTransform { Transform = new Matrix34 { M13 = -3, M22 = 1, M31 = 2, M41 = 1, M42 = 2, M43 = 3 } });

                // The renderer's decal list already reflects each transaction call by the time the
                // call returns.
                var decal = host.Renderer.Decals.Decals.Single();
                // The coordinate shader's Orthogonal projection type maps to Project.
                Assert.Equal(DecalProjectionType.Project, decal.ProjectionType);
                // The target is the shape named by instance id followed by mesh id.
                Assert.Equal(new[] { "i1box" }, decal.Targets);
                Assert.Equal("img", decal.ColorImage.Id);
                // Width 6 and height 4 grow with the X and Z scales of 3 and 2. Depth equals the
                // bound's Y of 0.25, since Y is unscaled.
                Assert.Equal(new[] { 6f, 4f, 0.25f }, new[] { decal.Width, decal.Height, decal.Depth });
                Assert.Equal(new[] { 1f, 2f, 3f }, new[] { decal.PositionX, decal.PositionY, decal.PositionZ });
                // The tangent is the image of X, (0, 0, -3), normalised. The normal is the image
                // of Y, (0, 1, 0), negated.
                Assert.Equal(new[] { 0f, 0f, -1f }, new[] { decal.TangentX, decal.TangentY, decal.TangentZ });
                Assert.Equal(new[] { 0f, -1f, 0f }, new[] { decal.NormalX, decal.NormalY, decal.NormalZ });

                // Naming the decal's instance in "disabled_decals" on the target removes the
                // decal, and an empty list brings it back.
                t.ModifyAttributes("i1", EnvironmentTests.Set(new AttributeSet(), "disabled_decals", new[] { "d1i" }));
                Assert.Empty(host.Renderer.Decals.Decals);

                t.ModifyAttributes("i1", EnvironmentTests.Set(new AttributeSet(), "disabled_decals", new string[0]));
                Assert.Single(host.Renderer.Decals.Decals);
                // Deleting the decal itself also removes it from the list.
                t.Delete("d1");
                Assert.Empty(host.Renderer.Decals.Decals);
            }
        }

        [Fact]
        public void CoordinateShaderProjectionTypeChoosesTheDecalProjection()
        {
            using (var host = new TestHost())
            {
                var t = host.Transaction;
                DeclareDecalOnBox(t, 1);
                // Only the coordinate shader's projection_type picks the kind. "uv" has none and
                // falls to Planar.
                t.DeclareShader("sphere", EnvironmentTests.Set(new Function(), "projection_type", (int)ProjectionType.Sphere));
                t.DeclareShader("cylinder", EnvironmentTests.Set(new Function(), "projection_type", (int)ProjectionType.CylindricalZ));
                t.DeclareShader("uv", new Function());

                t.ModifyDecal("d1", Decal(1, "sphere"));
                Assert.Equal(DecalProjectionType.Spherical, host.Renderer.Decals.Decals.Single().ProjectionType);

                t.ModifyDecal("d1", Decal(1, "cylinder"));
                Assert.Equal(DecalProjectionType.Cylindrical, host.Renderer.Decals.Decals.Single().ProjectionType);

                t.ModifyDecal("d1", Decal(1, "uv"));
                var planar = host.Renderer.Decals.Decals.Single();
                Assert.Equal(DecalProjectionType.Planar, planar.ProjectionType);
                // A planar decal takes the projection shader's transform, here the X/Y mirror, as
                // its UV transform.
                Assert.Equal(Matrix.FromViz(MirrorXY), planar.UvTransform);
            }
        }

        [Fact]
        public void DecalsFollowTheirShadersAndMaterialsAndAreOrderedByPriority()
        {
            using (var host = new TestHost())
            {
                var t = host.Transaction;
                DeclareDecalOnBox(t, 2);
                // The mirror in "proj" shows up as MirrorX.
                Assert.True(host.Renderer.Decals.Decals.Single().MirrorX);

                // A projection transform beside the transform leaves the shader's transform as it is.
                t.ModifyShader("proj", EnvironmentTests.Set(new Function(), "transform", MirrorXY, "projection_transform", Matrix44.Identity));
                // Only "transform" is read for mirroring, so the identity projection_transform
                // changes nothing.
                Assert.True(host.Renderer.Decals.Decals.Single().MirrorX);

                // With only an identity transform, the mirror is gone.
                t.ModifyShader("proj", EnvironmentTests.Set(new Function(), "transform", Matrix44.Identity));
                Assert.False(host.Renderer.Decals.Decals.Single().MirrorX);

                // cutout_opacity on the decal material's attributes becomes the decal's opacity.
                t.ModifyAttributes("decalmat", EnvironmentTests.Set(new AttributeSet(), "cutout_opacity", 0.25f));
                Assert.Equal(0.25f, host.Renderer.Decals.Decals.Single().Opacity);

                // A decal without a material, or whose material has no image, stays out, unless the material hooks another material.
                t.DeclareMaterial("plain", new Material { UserMaterial = new MatteMaterial() });
                t.DeclareDecal("d2", EnvironmentTests.Set(Decal(1, "coord"), "material", "plain"));
                t.DeclareInstance("d2i", new Instance { Attached = "d2" });
                t.DeclareDecal("d3", new Decal { projectionReference = "proj", coordinateProjectionReference = "coord" });
                t.DeclareInstance("d3i", new Instance { Attached = "d3" });
                // d2's material has no image, d3 has no material, and "unknown" names nothing, so
                // all three are dropped.
                t.ModifyAttributes("i1", EnvironmentTests.Set(new AttributeSet(), "decals", new[] { "d1i", "d2i", "d3i", "unknown" }));
                Assert.Equal(new[] { "d1" }, host.Renderer.Decals.Decals.Select(d => d.Id));

                // Hooking "decalmat" into "plain" admits d2, which reports no colour image of its
                // own but carries the hooked material.
                t.ModifyMaterial("plain", EnvironmentTests.Set(new Material { UserMaterial = new MatteMaterial() }, "hooked_material", "decalmat"));
                var decals = host.Renderer.Decals.Decals;
                // Decals are ordered by ascending priority: d2 (1) before d1 (2).
                Assert.Equal(new[] { "d2", "d1" }, decals.Select(d => d.Id));
                Assert.Null(decals[0].ColorImage);
                Assert.Equal("decalmat", decals[0].Material.Name);

                // Removing the "decals" attribute drops every decal on that instance.
                t.DeleteAttribute("i1", "decals");
                Assert.Empty(host.Renderer.Decals.Decals);
            }
        }

        [Fact]
        public void ProjectorHandsItsInstanceShapeTheProjectionOfTheJoinedCoordinateShader()
        {
            using (var host = new TestHost())
            {
                var t = host.Transaction;
                // Uniform scale 2 with a shift of 1 along X.
                var transform = new Matrix44 { M11 = 2, M22 = 2, M33 = 2, M41 = 1, M44 = 1 };
                t.DeclareTriangleMesh("box", new TriangleMesh());
                t.DeclareInstance("i1", new Instance { Attached = "box" });
                t.DeclareShader("proj", EnvironmentTests.Set(new Function(), "transform", transform));
                t.DeclareShader("coord", EnvironmentTests.Set(new Function(), "projection_type", (int)ProjectionType.Spherical));

                // Before "coord" is connected to "proj", declaring the projector leaves the shape
                // without one.
                t.DeclareProjector("p", "i1", "proj");
                Assert.Null(host.Renderer.Systems.Model.GetShape("i1box").Projector);

                // Connecting the shaders and declaring the projector again gives the shape a
                // projector. Its type comes from "coord" and its transform from "proj".
                t.CreateShaderConnection("coord", "proj", "coordinate", "result");
                t.DeclareProjector("p", "i1", "proj");

                var projector = host.Renderer.Systems.Model.GetShape("i1box").Projector.Value;
                Assert.Equal((uint)ProjectionType.Spherical, projector.ProjectionType);
                Assert.Equal(Matrix.FromViz(transform), projector.Transform);
            }
        }

        /// <summary>
        /// Builds a decal of the given priority with bounds (0.5, 0.25, 0.5), the projection shader
        /// "proj" and the named coordinate shader, and sets "decalmat" as its material attribute.
        /// </summary>
        private static Decal Decal(int priority, string coordinateShader)
        {
            var decal = new Decal { priority = priority, boundsMax = new Float3(0.5f, 0.25f, 0.5f), projectionReference = "proj", coordinateProjectionReference = coordinateShader };
            return EnvironmentTests.Set(decal, "material", "decalmat");
        }

        // A decal "d1" with an image on its material, projected orthogonally, instanced as "d1i" and listed in the decals of the instance "i1" of a mesh "box".
        private static void DeclareDecalOnBox(RprVizTransactionApi t, int priority)
        {
            // 2 × 2 pixels at 4 bytes each.
            t.DeclareImage("img", new Image { Resolution = new Int2(2, 2), LDRColorData = new byte[2 * 2 * 4] });
            var material = new Material { UserMaterial = new MatteMaterial { DiffuseColor = new Color3F(1, 1, 1) } };
            // This diffuse texture is what the decal reports as its ColorImage.
            material.Textures[TextureChannel.Diffuse] = new TextureData { Texture = "img", Operations = new TextureOperations() };
            t.DeclareMaterial("decalmat", material);
            t.DeclareShader("proj", EnvironmentTests.Set(new Function(), "transform", MirrorXY));
            t.DeclareShader("coord", EnvironmentTests.Set(new Function(), "projection_type", (int)ProjectionType.Orthogonal));
            t.DeclareDecal("d1", Decal(priority, "coord"));
            t.DeclareInstance("d1i", new Instance { Attached = "d1" });
            t.DeclareTriangleMesh("box", new TriangleMesh());
            // The "decals" attribute on "i1" is what puts "d1i" onto the box.
            t.DeclareInstance("i1", EnvironmentTests.Set(new Instance { Attached = "box" }, "decals", new[] { "d1i" }));
        }
    }
}
