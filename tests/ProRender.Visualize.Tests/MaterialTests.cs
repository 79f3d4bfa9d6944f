/*
 * Checks how host materials become renderer MaterialData, both on a box shape in a TestHost scene
 * and by calling RprVizMaterial directly. Scene tests declare a material, call
 * GeometryTests.DeclareBoxInstanceInScene and read shape i1box, whose Material follows later
 * declarations and modifications. ConvertMaterial builds an RprVizMaterial with a fresh image set
 * and event aggregator, with no host, and returns its Data. Input colours are expected raised to
 * the power 2.2, so 0.5 becomes 0.2176 and 0.25 becomes 0.0474, and those literals recur in the
 * assertions. The last test checks that clamped texture lookups record an image wrap entry.
 */
using System;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Graphics.Direct3DWrapper;
using Bunkspeed.Common.Graphics.Material;
using Bunkspeed.Common.Graphics.Material.GenericMdlMaterial;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Visualize.Api;
using Xunit;
using Color = LANLETRA.ProRender.Framework.Maths.Color;

namespace ProRender.Visualize.Tests
{
    public class MaterialTests
    {
        /// <summary>
        /// Raises a linear value to 2.2, the same curve behind the 0.2176 and 0.0474 literals:
        /// 0.5^2.2 ≈ 0.2176 and 0.25^2.2 ≈ 0.0474.
        /// </summary>
        private static float Gamma(float value) => (float)Math.Pow(value, 2.2);

        /// <summary>
        /// Compares to four decimal places, so 0.999999 passes as 1 where rounding leaves a
        /// component just under it.
        /// </summary>
        private static void AssertColor(float r, float g, float b, Color actual)
        {
            Assert.Equal(r, actual.R, 4);
            Assert.Equal(g, actual.G, 4);
            Assert.Equal(b, actual.B, 4);
        }

        /// <summary>
        /// Converts outside any scene, under the fixed name m, and returns only the converted data.
        /// </summary>
        private static MaterialData ConvertMaterial(object userMaterial)
        {
            return new RprVizMaterial("m", new Material { UserMaterial = userMaterial }, new RprVizImages(), new EventAggregator()).Data;
        }

        private static Material Metal()
        {
            // Colour (1, 0.5, 0.25), IOR 2.5 and roughness 0.1, shared by the scene tests.
            return new Material { UserMaterial = new MetalMaterial { ReflectionColor = new Color3F(1, 0.5f, 0.25f), IndexOfRefraction = 2.5f, Roughness = 0.1f } };
        }

        [Fact]
        public void InstanceMaterialReachesItsShapeAndFollowsCutoutOpacityAndModifyMaterial()
        {
            using (var host = new TestHost())
            {
                host.Transaction.DeclareMaterial("red", Metal());
                GeometryTests.DeclareBoxInstanceInScene(host, "red");
                var shape = host.Renderer.Systems.Model.GetShape("i1box");

                var metal = shape.Material;
                // A metal has no diffuse part; its colour goes to reflection at full weight.
                Assert.Equal(Color.Black, metal.DiffuseColor);
                Assert.Equal(1, metal.ReflectionWeight);
                // 1 stays 1, 0.5 becomes 0.2176 and 0.25 becomes 0.0474 after the 2.2 power.
                AssertColor(1, 0.2176f, 0.0474f, metal.ReflectionColor);
                Assert.Equal(2.5f, metal.ReflectionIor);
                // The metal's Roughness 0.1 is expected to equal GetRoughness(0.2f), so this pins
                // the scaling before GetRoughness.
                Assert.Equal(RprVizMaterial.GetRoughness(0.2f), metal.ReflectionRoughness);
                Assert.Equal(0, metal.Transparency);

                // cutout_opacity 0.25 becomes transparency 0.75, that is 1 − 0.25, on the same
                // shape material.
                host.Transaction.ModifyAttributes("red", TestHost.With(new AttributeSet(), "cutout_opacity", 0.25f));
                Assert.Equal(0.75f, shape.Material.Transparency);
                Assert.True(shape.Visible);

                // Replacing the material with a matte one keeps the cutout attribute: transparency
                // stays 0.75.
                host.Transaction.ModifyMaterial("red", new Material { UserMaterial = new MatteMaterial { DiffuseColor = new Color3F(0, 0, 1) } });
                // Blue 1 stays 1 under the 2.2 power, and alpha is 1.
                Assert.Equal(new Color(0, 0, 1, 1), shape.Material.DiffuseColor);
                Assert.Equal(0.75f, shape.Material.Transparency);
            }
        }

        [Fact]
        public void UndeclaredDefaultMaterialNameGivesTheDefaultGrey()
        {
            using (var host = new TestHost())
            {
                // DefaultMaterial1 is never declared, yet the shape gets a grey material and stays
                // visible.
                GeometryTests.DeclareBoxInstanceInScene(host, "DefaultMaterial1");
                var shape = host.Renderer.Systems.Model.GetShape("i1box");

                // The expected grey components are passed through the same 2.2 power as declared
                // colours.
                AssertColor(Gamma(0.7098f), Gamma(0.7254f), Gamma(0.7804f), shape.Material.DiffuseColor);
                Assert.Equal(0.8f, shape.Material.ReflectionWeight);
                Assert.Equal(0.2f, shape.Material.ReflectionRoughness);
                Assert.True(shape.Visible);
            }
        }

        [Fact]
        public void DiffuseTextureGivesTheImageWithItsTilingAndShift()
        {
            using (var host = new TestHost())
            {
                // 2 x 2 pixels at 4 bytes each.
                var pixels = new byte[2 * 2 * 4];
                host.Transaction.DeclareImage("img", new Image { Resolution = new Int2(2, 2), LDRColorData = pixels });
                var operations = new TextureOperations { TileS = 2, TileT = 3, ShiftS = 0.5f };
                host.Transaction.DeclareMaterial("textured", new Material
                {
                    UserMaterial = new MatteMaterial { DiffuseColor = Color3F.White },
                    Textures = { [TextureChannel.Diffuse] = new TextureData { Texture = "img", Operations = operations } },
                });
                GeometryTests.DeclareBoxInstanceInScene(host, "textured");

                var image = host.Renderer.Systems.Model.GetShape("i1box").Material.DiffuseColorImage;
                // Same checks identity: the renderer image holds the very array handed to
                // DeclareImage.
                Assert.Same(pixels, image.ImageLdr);
                Assert.Equal(2u, image.Width);
                Assert.Equal(2u, image.Height);
                // TileS 2 and TileT 3 give UV scale (2, 3, 1); the matrix repeats the S tiling in
                // its X basis and carries ShiftS 0.5 as translation.
                Assert.Equal(new Vector3(2, 3, 1), image.UvScale);
                Assert.Equal(new Vector3(2, 0, 0), image.UvMatrix.XBasis);
                Assert.Equal(new Vector3(0.5f, 0, 0), image.UvMatrix.GetTranslation());
            }
        }

        [Fact]
        public void MaterialDeclaredAfterItsInstanceReachesTheShapeAndShowsIt()
        {
            using (var host = new TestHost())
            {
                // The instance refers to a material not yet declared: the shape exists with no
                // material and is hidden.
                GeometryTests.DeclareBoxInstanceInScene(host, "late");
                var shape = host.Renderer.Systems.Model.GetShape("i1box");
                Assert.Null(shape.Material);
                Assert.False(shape.Visible);

                // Declaring the material afterwards fills in the waiting shape and shows it, with
                // no further call.
                host.Transaction.DeclareMaterial("late", Metal());

                Assert.Equal("late", shape.Material.Name);
                Assert.True(shape.Visible);
            }
        }

        [Fact]
        public void GlassIsSolidWhenTwoSidedAndThinOtherwise()
        {
            // One glass object is converted twice, changing only TwoSidedRendering between the
            // calls.
            var glass = new GlassMaterial { IndexOfRefraction = 1.5f, Roughness = 0.1f, GlassColor = new Color3F(0.5f, 1, 0.25f), ColorDensity = 2 };

            glass.TwoSidedRendering = true;
            var solid = ConvertMaterial(glass);
            glass.TwoSidedRendering = false;
            var thin = ConvertMaterial(glass);

            Assert.Equal(1.5f, solid.RefractionIor);
            // Two-sided glass is solid (thin flag 0), and its colour (0.5, 1, 0.25) arrives as
            // (0.2176, ~1, 0.0474).
            Assert.Equal(0, solid.RefractionIsThinSurface);
            AssertColor(0.2176f, 0.999999f, 0.0474f, solid.RefractionColor);
            // Solid glass absorbs with its own refraction colour over ColorDensity, so the
            // distance here is 2.
            Assert.Equal(solid.RefractionColor, solid.RefractionAbsoprtionColor);
            Assert.Equal(2, solid.RefractionAbsoprtionDistance);
            // One-sided glass is a thin surface with refraction IOR 1, while reflection keeps 1.5
            // as the loop below checks.
            Assert.Equal(1, thin.RefractionIor);
            Assert.Equal(1, thin.RefractionIsThinSurface);
            Assert.Equal(1, thin.RefractionColor.G);
            // What both variants share: reflection IOR, refraction roughness, a white reflection
            // and full refraction weight.
            foreach (var data in new[] { solid, thin })
            {
                Assert.Equal(1.5f, data.ReflectionIor);
                Assert.Equal(0.1f, data.RefractionRoughness);
                Assert.Equal(Color.White, data.ReflectionColor);
                Assert.Equal(1, data.RefractionWeight);
            }
        }

        [Fact]
        public void PlasticWithTransmissionRefractsWhiteWhenTwoSidedAndItsColourWhenThin()
        {
            // Diffuse grey 0.5, white specular, transmission (0.5, 0.25, 1), IOR 1.4, roughness
            // 0.3, colour density 3.
            var plastic = new PlasticMaterial
            {
                DiffuseColor = new Color3F(0.5f, 0.5f, 0.5f), SpecularColor = Color3F.White, Transmission = new Color3F(0.5f, 0.25f, 1),
                IndexOfRefraction = 1.4f, Roughness = 0.3f, ColorDensity = 3,
            };

            plastic.TwoSidedRendering = true;
            var solid = ConvertMaterial(plastic);
            plastic.TwoSidedRendering = false;
            var thin = ConvertMaterial(plastic);

            // Two-sided plastic refracts white at weight 0.5 × 0.98 and moves the transmission
            // colour into absorption over distance 3.
            Assert.Equal(0, solid.RefractionIsThinSurface);
            Assert.Equal(Color.White, solid.RefractionColor);
            Assert.Equal(0.5f * 0.98f, solid.RefractionWeight);
            AssertColor(0.2176f, 0.0474f, 0.999999f, solid.RefractionAbsoprtionColor);
            Assert.Equal(3, solid.RefractionAbsoprtionDistance);
            Assert.Equal(1.4f, solid.RefractionIor);
            // One-sided plastic is thin: it refracts the transmission colour itself at weight 0.98
            // with IOR 1.
            Assert.Equal(1, thin.RefractionIsThinSurface);
            AssertColor(0.2176f, 0.0474f, 1, thin.RefractionColor);
            Assert.Equal(0.98f, thin.RefractionWeight);
            Assert.Equal(1, thin.RefractionIor);
            // Reflection weight is 0.98, and the diffuse weight equals the 0.5 diffuse grey after
            // the 2.2 power.
            Assert.Equal(0.98f, solid.ReflectionWeight);
            Assert.Equal(Gamma(0.5f), solid.DiffuseWeight, 4);
        }

        [Fact]
        public void PbrMetallicReflectsItsDiffuseColourAndPbrSpecularItsSpecularColourAndTransparentPbrIsSolidWhenTwoSided()
        {
            // Metallic workflow with PbrTwoSidedRendering set; the specular one below leaves it
            // unset.
            var metallic = ConvertMaterial(new PbrMaterial
            {
                DiffuseColor = new Color4F(0.5f, 0.5f, 0.5f, 1), Workflow = PbrMaterial.WorkflowEnum.Metallic, PbrRoughness = 0.4f, PbrMetallic = 0.7f, PbrIor = 1.5f,
                PbrTransparency = 0.5f, TransparencyColor = new Color3F(0.5f, 0.25f, 1), PbrColorDensity = 2, PbrTwoSidedRendering = true,
            });
            var specular = ConvertMaterial(new PbrMaterial
            {
                DiffuseColor = new Color4F(0.5f, 0.5f, 0.5f, 1), Workflow = PbrMaterial.WorkflowEnum.Specular, PbrSpecularColor = new Color3F(0.25f, 0.5f, 1), PbrGlossiness = 0.75f, PbrIor = 1.5f,
                PbrTransparency = 0.5f,
            });

            // The diffuse grey 0.5 becomes 0.2176 and also serves as the reflection colour, since
            // ReflectionColorIsDiffuse is set.
            AssertColor(0.2176f, 0.2176f, 0.2176f, metallic.DiffuseColor);
            Assert.Equal(Color.White, metallic.ReflectionColor);
            Assert.Equal(0.4f, metallic.ReflectionRoughness);
            Assert.True(metallic.ReflectionIsMetallic);
            Assert.True(metallic.ReflectionColorIsDiffuse);
            Assert.Equal(0.7f, metallic.ReflectionMetalness);
            // TransparencyColor becomes the absorption colour, and PbrColorDensity 2 the distance,
            // for the two-sided metallic material.
            AssertColor(0.2176f, 0.0474f, 1, metallic.RefractionAbsoprtionColor);
            Assert.Equal(2, metallic.RefractionAbsoprtionDistance);
            Assert.Equal(0, metallic.RefractionIsThinSurface);
            // Without PbrTwoSidedRendering, the specular material is a thin surface.
            Assert.Equal(1, specular.RefractionIsThinSurface);
            // The specular workflow reflects PbrSpecularColor (0.25, 0.5, 1) after the 2.2 power
            // and is not metallic.
            AssertColor(0.0474f, 0.2176f, 1, specular.ReflectionColor);
            Assert.False(specular.ReflectionIsMetallic);
            // Glossiness 0.75 becomes roughness 0.25, that is 1 − 0.75, for both reflection and
            // refraction.
            Assert.Equal(0.25f, specular.ReflectionRoughness);
            Assert.Equal(0.25f, specular.RefractionRoughness);
            foreach (var data in new[] { metallic, specular })
            {
                Assert.Equal(1, data.ReflectionWeight);
                Assert.Equal(1.5f, data.ReflectionIor);
            }
        }

        [Fact]
        public void MdlAnisotropyParametersMakeTheMaterialReflectiveButNotTransmissive()
        {
            // An MDL material whose parameters are only named values; no other input is set.
            var mdl = new Bunkspeed.Common.Interfaces.Raytrace.Data.GenericMdlMaterial();
            mdl.MaterialParameterItemList.Add(new MaterialParameterItem { ParameterName = "anisotropy", ParameterValue = 0.5f });
            mdl.MaterialParameterItemList.Add(new MaterialParameterItem { ParameterName = "anisotropy_rotation", ParameterValue = (float)Math.PI });

            var data = ConvertMaterial(mdl);

            // Anisotropy 0.5 carries over unchanged, rotation π arrives as −0.5, and these
            // parameters alone switch reflection on at weight 1.
            Assert.Equal(new[] { 1f, 0.5f, -0.5f }, new[] { data.ReflectionWeight, data.ReflectionAnisotropy, data.ReflectionAnisotropyRotation });
            Assert.Equal(0, data.RefractionWeight);
        }

        [Fact]
        public void TextureLookupWithoutWrappingPublishesImageWrapChangedForItsImage()
        {
            // Two images and two textures, so each lookup shader reaches a separate image.
            using (var host = new TestHost())
            {
                host.Transaction.DeclareImage("img", new Image { Resolution = new Int2(2, 2), LDRColorData = new byte[16] });
                host.Transaction.DeclareImage("img2", new Image { Resolution = new Int2(2, 2), LDRColorData = new byte[16] });
                host.Transaction.DeclareTexture("tex", new Texture { Image = "img" });
                host.Transaction.DeclareTexture("tex2", new Texture { Image = "img2" });

                // With returns the function it was given, so the nested calls set texture, wrap_u
                // and wrap_v on one object.
                var clamped = TestHost.With(TestHost.With(TestHost.With(new Function(), "texture", "tex"), "wrap_u", false), "wrap_v", false);
                // The shader name starts with texturelookup, and its wrap flags are what reach
                // ImageWraps.
                host.Transaction.DeclareShader("texturelookup_1", clamped);
                var wrapped = TestHost.With(TestHost.With(TestHost.With(new Function(), "texture", "tex2"), "wrap_u", true), "wrap_v", true);
                host.Transaction.DeclareShader("texturelookup_2", wrapped);

                var wrap = host.Renderer.ImageWraps["img"];
                Assert.False(wrap.WrapU);
                Assert.False(wrap.WrapV);
                // Only the clamped lookup records an entry; the wrapping one leaves img2 out of
                // ImageWraps.
                Assert.False(host.Renderer.ImageWraps.ContainsKey("img2"));
            }
        }
    }
}
