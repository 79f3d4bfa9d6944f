/*
 * Builds and maintains a renderer-side MaterialData from a scene Material. The constructor, Update
 * and SetAttributes all go through UpdateMaterial, which calls CreateMaterial to make a fresh
 * MaterialData. CreateMaterial first converts the texture channels into ImageData, then fills
 * values according to the concrete type of Material.UserMaterial, and finally applies the cutout
 * transparency. After a rebuild that has both a Material and Data, every registered RprVizItem is
 * refreshed and a RprVizMaterialChanged event is published through the event aggregator. Without a
 * source Material, data is built only for names carrying the default prefix.
 */
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Framework.Utilities;
using LANLETRA.ProRender.Visualize.Extensions;
using Bunkspeed.Common.Base.Maths;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Graphics.Direct3DWrapper;
using Bunkspeed.Common.Graphics.Material;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using System;
using System.Collections.Generic;
using System.IO;
using Image = Bunkspeed.Common.Interfaces.Raytrace.Data.Image;
using Material = Bunkspeed.Common.Interfaces.Raytrace.Data.Material;

namespace LANLETRA.ProRender.Visualize.Api
{
    public class RprVizMaterial
    {
        /// <summary>
        /// Attribute key read by SetAttributes. Its float value becomes CutoutOpacity, which
        /// ApplyTransparency then turns into Data.Transparency.
        /// </summary>
        private const string CutoutOpacityAttribute = "cutout_opacity";
        /// <summary>
        /// Attribute key looked up on the source Material after every rebuild. Its string goes to
        /// HookedMaterial, which becomes null when the key is absent.
        /// </summary>
        private const string HookedMaterialAttribute = "hooked_material";

        /// <summary>
        /// When Material is null, MaterialData is still built, through CreateDefaultMaterial, but
        /// only if Name starts with this text. Any other name with a null Material leaves Data as
        /// it was.
        /// </summary>
        private const string DefaultMaterialPrefix = "DefaultMaterial";

        private const string MaterialsPath = @"ProRender\materials";

        public string Name { get; set; }
        /// <summary>
        /// A new object is assigned on each rebuild rather than edited in place, so fields set for
        /// one material type never carry over to another. When CreateMaterial returns early, Data
        /// keeps its previous value, which is null at construction.
        /// </summary>
        public MaterialData Data { get; private set; }

        /// <summary>
        /// Starts at 1.0 and is changed only through the cutout_opacity attribute.
        /// ApplyTransparency maps it to Data.Transparency in a direction chosen by
        /// TransparencyIsInverted.
        /// </summary>
        public float CutoutOpacity { get; private set; }
        public string HookedMaterial { get; private set; }

        // Viz Properties
        private Material Material { get; set; }
        private RprVizImages Images { get; set; }
        private IEventAggregator Events { get; set; }

        /// <summary>
        /// Items using this material. Each one's UpdateMaterial is called after a successful
        /// rebuild. Being a HashSet, it holds an item at most once.
        /// </summary>
        HashSet<RprVizItem> _items = new HashSet<RprVizItem>();

        public RprVizMaterial(string name, Material material, RprVizImages images, IEventAggregator events)
        {
            Name = name;
            Images = images;
            Events = events;

            // Set before Update so that the first rebuild's ApplyTransparency sees full opacity.
            // With no opacity texture, Transparency then comes out as 1 - 1 = 0.
            CutoutOpacity = 1.0f;

            Update(material);
        }

        /// <summary>
        /// No source material is given here, so Data is built only when the name has the default
        /// prefix. Otherwise Data stays null until Update supplies a Material.
        /// </summary>
        public RprVizMaterial(string name, RprVizImages images, IEventAggregator events)
            : this(name, null, images, events)
        {
        }

        /// <summary>
        /// Replaces the source material and rebuilds everything. Passing null keeps the last Data
        /// unless the name has the default prefix; either way, with a null Material no item is
        /// refreshed and no event fires.
        /// </summary>
        public void Update(Material material)
        {
            Material = material;

            UpdateMaterial();
        }

        /// <summary>
        /// Registered items are told to update after each rebuild that produced data. Registering
        /// the same item twice has no further effect.
        /// </summary>
        public void RegisterItem(RprVizItem item)
        {
            if (!_items.Contains(item))
            {
                _items.Add(item);
            }
        }

        /// <summary>
        /// After removal the item no longer receives UpdateMaterial calls. Removing an item that
        /// was never registered does nothing.
        /// </summary>
        public void UnregisterItem(RprVizItem item)
        {
            if (_items.Contains(item))
            {
                _items.Remove(item);
            }
        }

        /// <summary>
        /// Only the cutout_opacity entry is read, and nothing happens when it is missing. When it
        /// is present the whole MaterialData is rebuilt, not just Transparency, because
        /// ApplyTransparency runs only at the end of CreateMaterial.
        /// </summary>
        public void SetAttributes(AttributeSet attributes)
        {
            if (attributes.HasEntry(CutoutOpacityAttribute))
            {
                CutoutOpacity = attributes.GetFloat(CutoutOpacityAttribute);

                UpdateMaterial();
            }
        }

        /// <summary>
        /// Fifth-order polynomial remap. Worked values: r = 0 gives 0; r = 0.5 gives 0.5 * (3.767 -
        /// 2.849) ≈ 0.459; r = 1 gives 3.767 - 3.01 = 0.757. Most callers pass Roughness * 2, so an
        /// input roughness of 0.5 maps to about 0.757.
        /// </summary>
        public static float GetRoughness(float r)
        {
            // More advanced conversion
            return r * (3.767f + (float)(-19.65 * r + 58.14 * System.Math.Pow(r, 2) + -89.76 * System.Math.Pow(r, 3) + 68.9 * System.Math.Pow(r, 4) + -20.64f * System.Math.Pow(r, 5)));
        }

        void UpdateMaterial()
        {
            // Runs first so that Data reflects the current Material before items are notified. The
            // hooked-material lookup below reads Material directly, not Data.
            CreateMaterial();
            if (Material != null && Material.HasEntry(HookedMaterialAttribute))
            {
                HookedMaterial = Material.GetString(HookedMaterialAttribute);
            }
            else
            {
                HookedMaterial = null;
            }

            // Data can only be null here when Material is null. Because Material is null for a
            // default material as well, this return means default materials never refresh items or
            // publish Changed.
            if (Material == null || Data == null)
            {
                return;
            }

            // Items are refreshed before the event is published, so the item updates always
            // precede the RprVizMaterialChanged notification.
            foreach (var item in _items)
            {
                item.UpdateMaterial();
            }

            Changed();
        }

        private void CreateMaterial()
        {
            // A missing Material with an ordinary name skips the rebuild entirely, leaving Data
            // untouched.
            if (Material == null && !Name.StartsWith(DefaultMaterialPrefix))
                return;

            // Id and Name both start as the material name. Id may gain a template suffix further
            // down.
            Data = new MaterialData
            {
                Id = Name,
                Name = Name,
            };

            // The default path returns early, so it skips the template suffix and the final
            // ApplyTransparency. CreateDefaultMaterial calls ApplyTransparency itself.
            if (Material == null)
            {
                CreateDefaultMaterial();
                return;
            }
            else
            {
                // Textures are applied first because several builders below inspect the image
                // fields set here, such as DiffuseColorImage.EnableModulation or
                // ReflectionAnisotropyRotationImage.
                ApplyTextures();

                object userMaterial = Material.UserMaterial;
                // These three type tests are independent ifs, not part of the chain below. Each
                // one that matches runs in turn, and the else-if chain afterwards can still run
                // one more builder on the same Data.
                if (userMaterial is AnisotropicMaterial)
                {
                    CreateAnisotropicMaterial(userMaterial as AnisotropicMaterial);
                }
                if (userMaterial is EmissiveMaterial)
                {
                    CreateColorMaterial(userMaterial as ColorMaterial);
                }
                if (userMaterial is ColorMaterial)
                {
                    CreateColorMaterial(userMaterial as ColorMaterial);
                }

                // The else-if chain runs at most one builder: the first type test that matches. A
                // type that derives from another listed type must be tested before its base, or
                // the base builder would take it. A user material matching nothing keeps only the
                // texture data.
                if (userMaterial is GlassMaterial)
                {
                    CreateGlassMaterial(userMaterial as GlassMaterial);
                }
                else if (userMaterial is PlasticMaterial)
                {
                    CreatePlasticMaterial(userMaterial as PlasticMaterial);
                }
                else if (userMaterial is MetalMaterial)
                {
                    CreateMetalMaterial(userMaterial as MetalMaterial);
                }
                else if (userMaterial is MetallicPaintMaterial)
                {
                    CreateMetallicPaintMaterial(userMaterial as MetallicPaintMaterial);
                }
                else if (userMaterial is MatteMaterial)
                {
                    CreateMatteMaterial(userMaterial as MatteMaterial);
                }
                else if (userMaterial is ToonMaterial)
                {
                    CreateToonMaterial(userMaterial as ToonMaterial);
                }
                else if (userMaterial is GenericMaterial)
                {
                    CreateGenericMaterial(userMaterial as GenericMaterial);
                }
                else if (userMaterial is PaintMaterial)
                {
                    CreatePaintMaterial(userMaterial as PaintMaterial);
                }
                else if (userMaterial is BackscatterMaterial)
                {
                    CreateBackscatterMaterial(userMaterial as BackscatterMaterial);
                }
                else if (userMaterial is SubsurfaceMaterial)
                {
                    CreateSubsurfaceMaterial(userMaterial as SubsurfaceMaterial);
                }
                else if (userMaterial is PbrMaterial)
                {
                    CreatePbrMaterial(userMaterial as PbrMaterial);
                }
                else if (userMaterial is ThinFilmMaterial)
                {
                    CreateThinFilmMaterial(userMaterial as ThinFilmMaterial);
                }
                else if (userMaterial is GenericAxfMaterial)
                {
                    CreateAxfMaterial(userMaterial as GenericAxfMaterial);
                }
                else if (userMaterial is GenericMdlMaterial)
                {
                    CreateMdlMaterial(userMaterial as GenericMdlMaterial);
                }
            }

            // Example: Name "Chrome" with XmlTemplatePath "...\brushed.xml" gives Id
            // "Chrome_brushed". Id and Name then differ.
            if (!string.IsNullOrEmpty(Data.XmlTemplatePath))
            {
                Data.Id += "_" + Path.GetFileNameWithoutExtension(Data.XmlTemplatePath);
            }

            // Runs after every type builder, so the Transparency it writes is final. It overwrites
            // any earlier value, including the 1.0 set for an opacity texture.
            ApplyTransparency();
        }

        /// <summary>
        /// Converts each known texture channel present in Material.Textures into ImageData on the
        /// new Data. A channel whose image is missing or disabled ends up null.
        /// </summary>
        private void ApplyTextures()
        {
            TextureData texture;

            // An opacity texture switches transparency to inverted mode. ApplyTransparency then
            // uses CutoutOpacity directly rather than 1 - CutoutOpacity.
            if (Material.Textures.TryGetValue(TextureChannel.Opacity, out texture))
            {
                Data.TransparencyImage = GetImageData(texture);
                // An opacity image flagged as default white, or one that GetImageData rejected, is
                // dropped. TransparencyIsInverted then stays at its initial value.
                if (Data.TransparencyImage != null && !Data.TransparencyImage.IsDefaultWhite)
                {
                    Data.Transparency = 1.0f;
                    Data.TransparencyIsInverted = true;
                }
                else
                {
                    Data.TransparencyImage = null;
                }
            }

            if (Material.Textures.TryGetValue(TextureChannel.Diffuse, out texture))
            {
                Data.DiffuseColorImage = GetImageData(texture);
            }
            if (Material.Textures.TryGetValue(TextureChannel.Bump, out texture))
            {
                Data.BumpImage = GetImageData(texture);
                // A texture that is not a height map is treated as a normal map. The two flags
                // below decide the multiplier divisor.
                Data.BumpIsNormal = !texture.IsHeightMap;
                Data.BumpIsDisplacement = texture.IsDisplacement;
                if (Data.BumpImage != null)
                {
                    var uvScale = new Vector2(Data.BumpImage.UvScale.X, Data.BumpImage.UvScale.Y);
                    // Displacement and normal maps divide the multiplier by 2. A height map
                    // divides it by 10 times the larger UV tile factor: with tiling (2, 3), a
                    // multiplier of 1.0 becomes 1/30.
                    Data.BumpImage.Multiplier /= Data.BumpIsDisplacement ? 2.0f : Data.BumpIsNormal ? 2.0f : 10.0f * Math.Max(uvScale.X, uvScale.Y);
                }
            }
            if (Material.Textures.TryGetValue(TextureChannel.Reflectivity, out texture))
            {
                Data.ReflectionColorImage = GetImageData(texture);
            }
            if (Material.Textures.TryGetValue(TextureChannel.AnisotropyRotation, out texture))
            {
                Data.ReflectionAnisotropyRotationImage = GetImageData(texture);
            }
            if (Material.Textures.TryGetValue(TextureChannel.Metalness, out texture))
            {
                Data.ReflectionMetalnessImage = GetImageData(texture);
            }
            if (Material.Textures.TryGetValue(TextureChannel.Roughness, out texture))
            {
                Data.ReflectionRoughnessImage = GetImageData(texture);
            }
        }

        private void ApplyTransparency()
        {
            // Not inverted: CutoutOpacity 1 gives 0 and 0.25 gives 0.75. Inverted, as with an
            // opacity texture: CutoutOpacity 1 gives 1 and 0.25 gives 0.25.
            Data.Transparency = Data.TransparencyIsInverted ? CutoutOpacity : 1.0f - CutoutOpacity;
        }

        /// <summary>
        /// Builds ImageData from the texture's image and its TextureOperations. The tiling, shift,
        /// rotation and amplification settings become the UV and multiplier fields.
        /// </summary>
        private ImageData GetImageData(TextureData texture)
        {
            var textureOps = texture.Operations as TextureOperations;

            Image image = Images.GetImage(texture.Texture);
            // Returns null when the image cannot be found or texturing is turned off. Callers must
            // therefore check for null before touching the result.
            if (image == null || !textureOps.EnableTexturing)
            {
                return null;
            }

            // Invert is always set true and the rotation is negated. Multiplier is the
            // amplification only when amplify is enabled, otherwise 1. IsDefaultWhite is set by
            // the image having a "white_texture" attribute key.
            return new ImageData
            {
                Id = texture.Texture,
                ImageLdr = image.LDRColorData,
                ImageHdr = image.HDRColorData,
                ImageRgbe = image.RGBEColorData,
                Width = (uint)image.Resolution.X,
                Height = (uint)image.Resolution.Y,
                Invert = true,
                Multiplier = textureOps.EnableAmplifyOperation ? textureOps.Amplification : 1.0f,
                EnableModulation = textureOps.EnableTextureModulation,
                UvScale = new Vector3(textureOps.TileS, textureOps.TileT, 1.0f),
                UvOffset = new Vector2(textureOps.ShiftS, textureOps.ShiftT),
                UvRotation = -textureOps.Rotation,
                UvMatrix = Matrix.FromViz(textureOps.GetUvMatrix().ToMatrix44()),
                IsDefaultWhite = image.Attributes.ContainsKey("white_texture"),
            };
        }

        // Material Helpers
        private float GetColorWeight(Color color)
        {
            // Returns the brightest channel, treating anything below 1e-6 as 0. Callers use a
            // result above 0 to decide whether a transmission or emission colour is present at
            // all.
            var max = color.Max();
            return max < 1e-6f ? 0.0f : max;
        }

        private Color GetWeightedColor(Color color)
        {
            var max = color.Max();
            // Normalises by the brightest channel, so (2, 1, 0) becomes (1, 0.5, 0). Near-black
            // returns Black, which avoids dividing by zero.
            return max < 1e-6f ? Color.Black : color * (1.0f / max);
        }

        private float GetReflectance(float ior)
        {
            return (float)Math.Pow((1.0f - ior) / (1.0f + ior), 2);
        }

        /// <summary>
        /// Sets a colour property and its weight property by name through reflection. The colour is
        /// stored unscaled and the weight is the brightest channel: (0.5, 0.2, 0.1) gives that
        /// colour with weight 0.5. The names must match properties on the target exactly, or
        /// GetProperty returns null and SetValue throws.
        /// </summary>
        private void AssignWithWeight(object target, string colorName, string weightName, Color3F color)
        {
            if (color.Max() < 1e-6f)
            {
                target.GetType().GetProperty(colorName).SetValue(target, Color.Black);
                target.GetType().GetProperty(weightName).SetValue(target, 0.0f);
                return;
            }

            target.GetType().GetProperty(colorName).SetValue(target, Color.FromViz(color));
            target.GetType().GetProperty(weightName).SetValue(target, color.Max());
        }

        Color3F ClampColorSat(Color3F color)
        {
            // Keeps every channel strictly between 0 and 1 (from 1e-6 to 0.999999). The result is
            // used as an absorption colour for two-sided transmission.
            return new Color3F(MathHelpers.Clamp(color.R, 1e-6f, 0.999999f),
                               MathHelpers.Clamp(color.G, 1e-6f, 0.999999f),
                               MathHelpers.Clamp(color.B, 1e-6f, 0.999999f));
        }

        string GetXmlMaterialPath(string fileName)
        {
            return IoUtilities.GetLocalPath(Path.Combine(MaterialsPath, fileName));
        }

        // Xml Template Helpers
        private void CreateDefaultMaterial()
        {
            // The fallback look: fixed diffuse colour with full diffuse weight, plus a 0.8-weight
            // reflection at roughness 0.2. No texture step runs on this path.
            Data.DiffuseWeight = 1.0f;
            Data.DiffuseColor = new Color(0.7098f, 0.7254f, 0.7804f, 1.0f).InvertGamma();

            Data.ReflectionWeight = 0.8f;
            Data.ReflectionRoughness = 0.2f;

            ApplyTransparency();
        }

        private void CreateAnisotropicMaterial(AnisotropicMaterial material)
        {
            // Squares the eccentricity and folds values of 1 or below to their reciprocal, so e
            // and 1/e give the same result. Example: 0.5 → 0.25 → 4 → anisotropy (4 - 1) / 4 =
            // 0.75. Eccentricity 1 gives anisotropy 0.
            var eccentricity = material.Eccentricity * material.Eccentricity;
            if (eccentricity <= 1.0f)
            {
                eccentricity = 1.0f / eccentricity;
            }
            var anisotropy = (eccentricity - 1.0f) / eccentricity;

            Data.DiffuseColor = Color.FromViz(material.DiffuseColor).InvertGamma();

            Data.ReflectionWeight = 1.0f;
            Data.ReflectionColor = Color.FromViz(material.ReflectionColor).InvertGamma();
            Data.ReflectionIor = material.IndexOfRefraction;
            // Converts the rotation from radians to whole turns and flips its sign. π/2 becomes
            // -0.25.
            Data.ReflectionAnisotropyRotation = -material.AnisotropyRotation / (2.0f * (float)Math.PI);
            Data.ReflectionAnisotropy = anisotropy;
            Data.ReflectionRoughness = GetRoughness(material.Roughness * 2.0f);

            // With a rotation image present, modulation is turned off and the multiplier is set to
            // -1, applying to the image the same sign flip used for the scalar rotation.
            if (Data.ReflectionAnisotropyRotationImage != null)
            {
                Data.ReflectionAnisotropyRotationImage.EnableModulation = false;
                Data.ReflectionAnisotropyRotationImage.Multiplier = -1.0f;
            }
        }

        /// <summary>
        /// Also reached for EmissiveMaterial through the tests in CreateMaterial. The colour serves
        /// as diffuse colour and, through EmissionColorIsDiffuse, as emission colour.
        /// </summary>
        private void CreateColorMaterial(ColorMaterial material)
        {
            var color = Color.FromViz(material.Color).InvertGamma();

            Data.DiffuseColor = color;
            Data.EmissionColorIsDiffuse = true;

            // Emission is switched on only for intensities above 1. At 1 or below the emission
            // weight and intensity keep their MaterialData defaults.
            if (material.Intensity > 1.0f)
            {
                Data.EmissionWeight = 1.0f;
                Data.EmissionIntensity = material.Intensity;
                Data.EmissionIsDoubleSided = material.EmissiveFacing == EmissiveFacingEnum.Both;
            }
        }

        Color GetRefractionColor(Color color, float ior, bool solid)
        {
            // Solid surfaces lerp toward white by (ior - 1) / 3.25, so ior 1.5 gives about 0.154
            // and ior 4.25 gives 1. Non-solid surfaces use a falloff of 0.
            var falloff = solid ? (ior - 1.0f) / 3.25f : 0.0f;
            return Color.Lerp(color, Color.White, falloff);
        }

        private void SetupRefraction(Color color, float value, float roughness, float colorDensity, float ior, bool solid)
        {
            Data.RefractionColor = GetRefractionColor(color, ior, solid);
            Data.RefractionIor = solid ? ior : 1 + roughness * 2;

            var absorptionColor = solid ? color : Color.White;
            var absorptionDistance = Math.Max(value < 1.0f ? 0.0f : 0.25f, colorDensity);
            absorptionColor /= absorptionDistance;
            absorptionColor = 1.0f - absorptionColor;

            Data.RefractionAbsoprtionDistance = absorptionDistance;
            Data.RefractionAbsoprtionColor = absorptionColor.Clamp(0.0f, 0.99f);

            Data.RefractionRoughness = Math.Min(roughness * 1.25f, 1.0f);
            Data.RefractionIsThinSurface = solid ? 0 : 0.15f;
            Data.RefractionCaustics = solid;
        }

        /// <summary>
        /// Glass always has full reflection and refraction weights and caustics on. Two-sided
        /// rendering is what decides between a solid and a thin surface.
        /// </summary>
        private void CreateGlassMaterial(GlassMaterial material)
        {
            Data.ReflectionIor = material.IndexOfRefraction;
            Data.RefractionIor = material.TwoSidedRendering ? material.IndexOfRefraction : 1.0f;

            Data.ReflectionRoughness = material.Roughness;
            Data.RefractionRoughness = material.Roughness;

            Data.ReflectionColor = Color.White;
            Data.RefractionCaustics = true;
            // Two-sided glass is solid: it refracts with the material IOR and absorbs with the
            // clamped glass colour over ColorDensity. One-sided glass is a thin surface with
            // refraction IOR 1 and no absorption settings.
            if (material.TwoSidedRendering)
            {
                Data.RefractionColor = Color.FromViz(ClampColorSat(material.GlassColor.InvGamma()));
                Data.RefractionAbsoprtionColor = Data.RefractionColor;
                Data.RefractionAbsoprtionDistance = material.ColorDensity;
            }
            else
            {
                Data.RefractionIsThinSurface = 1.0f;
                Data.RefractionColor = Color.FromViz(material.GlassColor.InvGamma());
            }

            Data.RefractionWeight = 1.0f;
            Data.ReflectionWeight = 1.0f;
        }

        /// <summary>
        /// Diffuse, specular and diffuse-transmission colours are each split into colour plus
        /// weight by AssignWithWeight, after InvGamma.
        /// </summary>
        private void CreatePlasticMaterial(PlasticMaterial material)
        {
            AssignWithWeight(Data, "DiffuseColor", "DiffuseWeight", material.DiffuseColor.InvGamma());
            AssignWithWeight(Data, "ReflectionColor", "ReflectionWeight", material.SpecularColor.InvGamma());
            AssignWithWeight(Data, "BackScatterColor", "BackScatterWeight", material.DiffuseTransmission.InvGamma());

            Data.ReflectionIor = material.IndexOfRefraction;
            Data.ReflectionRoughness = material.Roughness;
            Data.RefractionRoughness = material.Roughness;

            Data.DiffuseRoughness = 0.5f;

            Data.RefractionCaustics = true;
            // Refraction is configured only when the transmission colour has a channel above 1e-6.
            // Otherwise the refraction weight keeps its default.
            if (GetColorWeight(Color.FromViz(material.Transmission)) > 0.0f)
            {
                if (material.TwoSidedRendering)
                {
                    Data.RefractionIsThinSurface = 0.0f;

                    Data.RefractionColor = Color.White;
                    // Two-sided plastic refracts white at weight 0.5, which becomes 0.49 after the
                    // 0.98 scaling at the end. The tint comes from the absorption colour instead.
                    Data.RefractionWeight = 0.5f;

                    var falloffColor = ClampColorSat(material.Transmission.InvGamma());
                    Data.RefractionAbsoprtionColor = Color.FromViz(falloffColor);
                    Data.RefractionAbsoprtionDistance = material.ColorDensity;
                    Data.RefractionIor = material.IndexOfRefraction;
                }
                else
                {
                    Data.RefractionIsThinSurface = 1.0f;

                    AssignWithWeight(Data, "RefractionColor", "RefractionWeight", material.Transmission.InvGamma());
                    Data.RefractionIor = 1.0f;
                }
            }

            // When a diffuse image has modulation off, the diffuse colour is reset to white.
            if (Data.DiffuseColorImage != null && !Data.DiffuseColorImage.EnableModulation)
            {
                Data.DiffuseColor = Color.White;
            }

            // Applied last so that both weights end up scaled, whichever branch set them. A weight
            // of 1.0 becomes 0.98.
            Data.ReflectionWeight *= 0.98f;
            Data.RefractionWeight *= 0.98f;
        }

        /// <summary>
        /// Metals have black diffuse and full-weight reflection. Roughness is doubled before the
        /// GetRoughness remap, so 0.25 becomes about 0.459.
        /// </summary>
        private void CreateMetalMaterial(MetalMaterial material)
        {
            Data.DiffuseColor = Color.Black;

            Data.ReflectionWeight = 1.0f;
            Data.ReflectionColor = Color.FromViz(material.ReflectionColor).InvertGamma();
            Data.ReflectionIor = material.IndexOfRefraction;
            Data.ReflectionRoughness = GetRoughness(material.Roughness * 2.0f);
        }

        private void CreateMetallicPaintMaterial(MetallicPaintMaterial material)
        {
            // Flake settings are copied as given. The rest of this method sets base, edge, coating
            // and metal reflection layers.
            Data.IsMetallicPaint = true;
            Data.EnableFlakes = material.EnableFlakes;
            Data.MetallicFlakeSize = material.MetalDistribution;
            Data.MetallicFlakeAngle = material.MetalFlakeAngleDistribution;

            Data.DiffuseColor = Color.FromViz(material.BaseColor).InvertGamma();
            Data.EdgeColor = Color.FromViz(material.BaseEdgeColor).InvertGamma();
            Data.EdgeBias = material.BaseEdgeBias;

            Data.CoatingWeight = material.ClearCoat * 2.0f;
            Data.CoatingTint = Color.FromViz(material.ClearCoatColor).InvertGamma();
            Data.CoatingRoughness = material.ClearcoatRoughness * 2.5f;
            Data.CoatingIor = 2.0f;

            // Metal coverage is tripled when flakes are enabled and multiplied by 1.5 otherwise,
            // so a coverage of 0.5 gives reflection weight 1.5 or 0.75.
            Data.ReflectionWeight = material.EnableFlakes ? material.MetalCoverage * 3.0f : material.MetalCoverage * 1.5f;
            Data.ReflectionColor = Color.FromViz(material.MetalColor).InvertGamma();
            Data.ReflectionIsMetallic = false;
            Data.ReflectionIor = 3.0f;

            var roughness = GetRoughness(material.MetalRoughness * 2.0f);
            Data.ReflectionRoughness = roughness;

            // Rough metal layers also roughen the coat by min(1, roughness / 0.75)^8. Metal
            // roughness 0.5 remaps to 0.757, so factor 1 adds 1.0. Metal roughness 0.25 remaps to
            // 0.459, so factor 0.612 adds about 0.02.
            var roughnessFactor = Math.Min(1.0f, roughness / 0.75f);
            Data.CoatingRoughness += (float)Math.Pow(roughnessFactor, 8.0f);
        }

        private void CreateMatteMaterial(MatteMaterial material)
        {
            Data.DiffuseColor = Color.FromViz(material.DiffuseColor).InvertGamma();
        }

        /// <summary>
        /// Copies diffuse colour and toon ramp settings and sets the toon flag. No reflection or
        /// refraction values are set here.
        /// </summary>
        private void CreateToonMaterial(ToonMaterial material)
        {
            Data.DiffuseColor = Color.FromViz(material.DiffuseColor).InvertGamma();
            Data.ToonShadingStyle = material.ToonShadingStyle;
            Data.Ramp = material.Ramp;
            Data.IsToonMaterial = true;
        }

        /// <summary>
        /// Follows the same diffuse, reflection and transmission steps as CreatePlasticMaterial.
        /// The differences are that refraction colour and weight come from the transmission colour
        /// in both branches, and that emission is added at the end.
        /// </summary>
        private void CreateGenericMaterial(GenericMaterial material)
        {
            AssignWithWeight(Data, "DiffuseColor", "DiffuseWeight", material.DiffuseColor.InvGamma());
            AssignWithWeight(Data, "ReflectionColor", "ReflectionWeight", material.ReflectionColor.InvGamma());
            AssignWithWeight(Data, "BackScatterColor", "BackScatterWeight", material.DiffuseTransmission.InvGamma());

            Data.ReflectionIor = material.IndexOfRefraction;
            Data.ReflectionRoughness = material.Roughness;
            Data.RefractionRoughness = material.Roughness;

            Data.DiffuseRoughness = 0.5f;

            Data.RefractionCaustics = true;
            if (GetColorWeight(Color.FromViz(material.Transmission)) > 0.0f)
            {
                if (material.TwoSidedRendering)
                {
                    Data.RefractionIsThinSurface = 0.0f;

                    var falloffColor = ClampColorSat(material.Transmission.InvGamma());
                    AssignWithWeight(Data, "RefractionColor", "RefractionWeight", falloffColor);
                    // The absorption colour copies the RefractionColor just assigned, which is the
                    // clamped transmission colour, or Black if it was near zero.
                    Data.RefractionAbsoprtionColor = Data.RefractionColor;
                    Data.RefractionAbsoprtionDistance = material.ColorDensity;
                    Data.RefractionIor = material.IndexOfRefraction;
                }
                else
                {
                    Data.RefractionIsThinSurface = 1.0f;

                    AssignWithWeight(Data, "RefractionColor", "RefractionWeight", material.Transmission.InvGamma());
                    Data.RefractionIor = 1.0f;
                }
            }

            if (Data.DiffuseColorImage != null && !Data.DiffuseColorImage.EnableModulation)
            {
                Data.DiffuseColor = Color.White;
            }

            Data.ReflectionWeight *= 0.98f;
            Data.RefractionWeight *= 0.98f;

            // Emission
            var emissiveColor = Color.FromViz(material.EmissiveColor).InvertGamma();

            // Emission is split into brightness and normalised colour: (2, 1, 0) gives weight 2
            // and colour (1, 0.5, 0). A black emissive colour gives weight 0 and colour Black.
            Data.EmissionWeight = GetColorWeight(emissiveColor);
            Data.EmissionColor = GetWeightedColor(emissiveColor);
            Data.EmissionColorIsDiffuse = false;
            Data.EmissionIsDoubleSided = true;
        }

        /// <summary>
        /// Base reflection and the clear coat both use doubled roughness through GetRoughness. The
        /// coat weight is ClearCoat as given.
        /// </summary>
        private void CreatePaintMaterial(PaintMaterial material)
        {
            Data.DiffuseColor = Color.FromViz(material.DiffuseColor).InvertGamma();

            Data.ReflectionWeight = 1.0f;
            Data.ReflectionColor = Color.FromViz(material.ReflectionColor).InvertGamma();
            Data.ReflectionIor = material.IndexOfRefraction;
            Data.ReflectionRoughness = GetRoughness(material.Roughness * 2.0f);

            Data.CoatingWeight = material.ClearCoat;
            Data.CoatingRoughness = GetRoughness(material.ClearcoatRoughness * 2.0f);
        }

        /// <summary>
        /// Anisotropy and rotation are derived exactly as in CreateAnisotropicMaterial, but with a
        /// fixed reflection weight of 0.75.
        /// </summary>
        private void CreateBackscatterMaterial(BackscatterMaterial material)
        {
            var eccentricity = material.Eccentricity * material.Eccentricity;
            if (eccentricity <= 1.0f)
            {
                eccentricity = 1.0f / eccentricity;
            }
            var anisotropy = (eccentricity - 1.0f) / eccentricity;

            Data.DiffuseColor = Color.FromViz(material.DiffuseColor).InvertGamma();

            Data.ReflectionWeight = 0.75f;
            Data.ReflectionColor = Color.FromViz(material.ReflectionColor).InvertGamma();
            Data.ReflectionIor = material.IndexOfRefraction;
            Data.ReflectionAnisotropyRotation = -material.AnisotropyRotation / (2.0f * (float)Math.PI);
            Data.ReflectionAnisotropy = anisotropy;
            // The square root of the roughness is held within [0.75, 1]: 0.25 → 0.5 → 0.75, and
            // 0.81 → 0.9.
            Data.ReflectionRoughness = Maths.Clamp((float)Math.Sqrt(material.Roughness), 0.75f, 1.0f);

            Data.Transparency = Data.TransparencyImage == null ? 0 : 1;
        }

        /// <summary>
        /// Sets up subsurface scattering tinted by the transmission colour, a solid refraction
        /// layer with absorption, reflection, and a scatter-dependent emission term.
        /// </summary>
        private void CreateSubsurfaceMaterial(SubsurfaceMaterial material)
        {
            var color = Color.FromViz(material.Transmission);
            // The HSV value is taken before gamma conversion. Below 1 it allows an absorption
            // distance of 0; at 1 the distance is at least 0.25.
            var colorValue = color.ToHsv().v;
            color = color.InvertGamma();

            var ior = material.IndexOfRefraction;

            // Subsurface
            Data.SssWeight = 1.0f;
            Data.SssIsMultiscatter = true;
            Data.SssScatterDirection = 0.0f;
            Data.SssScatterColor = color;
            Data.SssScatterDistance = material.ScatteringCoefficient;

            Data.RefractionColor = GetRefractionColor(color, ior, true);
            Data.RefractionIor = ior;

            var absorptionColor = color;
            var absorptionDistance = Math.Max(colorValue < 1.0f ? 0.0f : 0.25f, material.ColorDensity);
            // The distance is divided by Maths.Lerp from max(1, scattering) toward 1, with factor
            // min(distance, 1). Scattering coefficients above 1 therefore shorten short absorption
            // distances the most.
            absorptionDistance /= Maths.Lerp(Math.Max(1.0f, material.ScatteringCoefficient), 1.0f, Math.Min(absorptionDistance, 1.0f));

            absorptionColor /= absorptionDistance;
            // Dividing by the distance and subtracting from 1 gives the absorption colour. It is
            // then clamped to [0, 0.99] below.
            absorptionColor = 1.0f - absorptionColor;

            Data.RefractionAbsoprtionDistance = absorptionDistance;
            Data.RefractionAbsoprtionColor = absorptionColor.Clamp(0.0f, 0.99f);

            Data.RefractionRoughness = material.Roughness;
            Data.RefractionIsThinSurface = 0;
            Data.RefractionCaustics = true;

            Data.ReflectionColor = Color.FromViz(material.ReflectionColor).InvertGamma();
            Data.ReflectionIor = ior;
            Data.ReflectionRoughness = material.Roughness;

            // Emission
            Data.EmissionColorIsDiffuse = false;
            // Emission scales the colour by ScatteringCoefficient / 25 and by Maths.Lerp(1, 0,
            // sqrt(2 * roughness)). EmissionWeight is not set here.
            Data.EmissionColor = color * (material.ScatteringCoefficient / 25.0f) * Maths.Lerp(1.0f, 0.0f, (float)Math.Sqrt(material.Roughness * 2.0f));
        }

        private void CreatePbrMaterial(PbrMaterial material)
        {
            // Diffuse
            Data.DiffuseColor = Color.FromViz(material.DiffuseColor.ToColor3F().InvGamma());
            // Full diffuse weight by default. Transparency below lowers it to 1 minus the
            // refraction weight.
            Data.DiffuseWeight = 1.0f;

            Data.DiffuseRoughness = 0.5f;

            if (Data.DiffuseColorImage != null && !Data.DiffuseColorImage.EnableModulation)
            {
                Data.DiffuseColor = Color.White;
            }

            // Reflection
            Data.ReflectionWeight = 1.0f;
            // The metallic workflow keeps reflection white and uses PbrRoughness directly. The
            // specular workflow takes its colour from PbrSpecularColor and uses roughness = 1 -
            // glossiness, so glossiness 0.7 gives 0.3.
            if (material.Workflow == PbrMaterial.WorkflowEnum.Metallic)
            {
                Data.ReflectionColor = Color.White;
                Data.ReflectionRoughness = material.PbrRoughness;
                Data.RefractionRoughness = material.PbrRoughness;

                // Metalness is enabled only when PbrMetallic is above 0, and the reflection colour
                // then follows the diffuse colour.
                if (material.PbrMetallic > 0.0f)
                {
                    Data.ReflectionIsMetallic = true;
                    Data.ReflectionColorIsDiffuse = true;
                    Data.ReflectionMetalness = material.PbrMetallic;
                    // A metalness image with modulation off forces metalness to 1.
                    if (Data.ReflectionMetalnessImage != null && !Data.ReflectionMetalnessImage.EnableModulation)
                    {
                        Data.ReflectionMetalness = 1.0f;
                    }
                }
            }
            else
            {
                Data.ReflectionColor = Color.FromViz(material.PbrSpecularColor.InvGamma());
                Data.ReflectionIsMetallic = false;
                Data.ReflectionRoughness = 1.0f - material.PbrGlossiness;
                Data.RefractionRoughness = 1.0f - material.PbrGlossiness;

                if (Data.ReflectionColorImage != null && !Data.ReflectionColorImage.EnableModulation)
                {
                    Data.ReflectionColor = Color.White;
                }
            }

            // A roughness image with modulation off resets both roughness values to 1, overriding
            // either workflow.
            if (Data.ReflectionRoughnessImage != null && !Data.ReflectionRoughnessImage.EnableModulation)
            {
                Data.ReflectionRoughness = 1.0f;
                Data.RefractionRoughness = 1.0f;
            }

            Data.ReflectionIor = material.PbrIor;

            // Refraction 
            Data.RefractionCaustics = true;
            // Refraction applies only for PbrTransparency above 0. Two-sided rendering gives a
            // solid with absorption; otherwise the surface is thin with IOR 1.001.
            if (material.PbrTransparency > 0.0f)
            {
                Data.RefractionColor = Color.FromViz(material.TransparencyColor.InvGamma());
                if (material.PbrTwoSidedRendering)
                {
                    Data.RefractionIsThinSurface = 0.0f;

                    Data.RefractionAbsoprtionColor = Data.RefractionColor;
                    Data.RefractionAbsoprtionDistance = material.PbrColorDensity;
                    Data.RefractionIor = material.PbrIor;
                }
                else
                {
                    Data.RefractionIsThinSurface = 1.0f;
                    Data.RefractionIor = 1.001f;
                }

                // Diffuse takes the remainder, so transparency 0.5 gives refraction 0.49 and
                // diffuse 0.51, keeping their sum at 1.
                Data.RefractionWeight = material.PbrTransparency * 0.98f;

                Data.DiffuseWeight = 1.0f - Data.RefractionWeight;
            }

            // Coating
            if (material.PbrClearcoatAmount > 0.0f)
            {
                // The clear coat is added only for amounts above 0, and uses the same IOR as the
                // reflection.
                Data.CoatingWeight = material.PbrClearcoatAmount;
                Data.CoatingColor = Color.White;
                Data.CoatingRoughness = material.PbrClearcoatRoughness;
                Data.CoatingIor = material.PbrIor;
            }

            // Emission
            if (GetColorWeight(Color.FromViz(material.EmissiveColor)) > 0.0f)
            {
                Data.EmissionColor = Color.FromViz(material.EmissiveColor).InvertGamma();
                Data.EmissionIntensity = material.PbrIntensity;

                // The intensity is kept whole, while the weight is clamped to [0, 1]: intensity 3
                // gives weight 1 and intensity 3. Emission is set only when the emissive colour
                // has a channel above 1e-6.
                Data.EmissionWeight = Maths.Clamp(material.PbrIntensity, 0.0f, 1.0f);
            }
        }

        private void CreateThinFilmMaterial(ThinFilmMaterial material)
        {
            Data.ReflectionIor = material.IndexOfRefraction;
            Data.RefractionIor = 1.0f;

            Data.ReflectionIor = 1.52f;
            Data.ReflectionRoughness = material.Roughness;
            Data.RefractionRoughness = material.Roughness;

            Data.ReflectionColor = Color.White;
            Data.RefractionCaustics = true;

            // Thin film is always a thin surface with refraction IOR 1, full reflection and
            // refraction weights, and the glass colour as refraction colour.
            Data.RefractionIsThinSurface = 1.0f;
            Data.RefractionColor = Color.FromViz(material.GlassColor.InvGamma());

            Data.RefractionWeight = 1.0f;
            Data.ReflectionWeight = 1.0f;
        }

        /// <summary>
        /// Base values come from the material first. The parameter items are then applied on top,
        /// and reflection roughness is remapped last.
        /// </summary>
        private void CreateMdlMaterial(GenericMdlMaterial material)
        {
            Data.DiffuseWeight = 1.0f;
            Data.DiffuseColor = Color.FromViz(material.DiffuseColor).InvertGamma();
            Data.DiffuseRoughness = material.Roughness;

            // The diffuse image is marked not to invert gamma.
            if (Data.DiffuseColorImage != null)
            {
                Data.DiffuseColorImage.InvertGamma = false;
            }

            Data.ReflectionColor = Color.FromViz(material.ReflectionColor).InvertGamma();
            Data.ReflectionRoughness = material.SpecularRoughness;
            Data.ReflectionIor = material.IndexOfRefraction;

            Data.RefractionIor = material.IndexOfRefraction;
            Data.RefractionRoughness = material.Roughness;

            // Items run after the defaults above, so any value an item writes overrides them.
            foreach (var item in material.MaterialParameterItemList)
            {
                item.Apply(Data);
            }

            // Runs once after all items, so the reflection roughness is remapped whether it came
            // from SpecularRoughness or from an item.
            Data.ReflectionRoughness = GetRoughness(Data.ReflectionRoughness);
        }

        /// <summary>
        /// Points Data at the material file and marks it as the generic AxF type.
        /// </summary>
        private void CreateAxfMaterial(GenericAxfMaterial material)
        {
            Data.FilePath = material.MdlFilePath;
            Data.FileType = MaterialFileType.GenericAxf;

            // Each item is applied first. The exact, case-sensitive parameter names below are then
            // copied into the matching flake, scale, sample-size and bump fields as well.
            foreach (var item in material.MaterialParameterItemList)
            {
                item.Apply(Data);

                // get additional flake-related parameters
                if (item.ParameterName == "enable_flakes")
                {
                    Data.EnableFlakes = item.GetBool();
                }
                else if (item.ParameterName == "scale_u")
                {
                    Data.ScaleU = item.GetFloat();
                }
                else if (item.ParameterName == "scale_v")
                {
                    Data.ScaleV = item.GetFloat();
                }
                else if (item.ParameterName == "use_sample_size")
                {
                    Data.UseSampleSize = item.GetBool();
                }
                else if (item.ParameterName == "sample_size_u")
                {
                    Data.SizeU = item.GetFloat();
                }
                else if (item.ParameterName == "sample_size_v")
                {
                    Data.SizeV = item.GetFloat();
                }
                else if (item.ParameterName == "flake_intensity_scale")
                {
                    Data.FlakesIntensity = item.GetFloat();
                }
                else if (item.ParameterName == "normal_texture_strength")
                {
                    Data.BumpStrength = item.GetFloat();
                }
            }
        }

        // Notify
        private void Changed()
        {
            // Sends this instance with the event, so subscribers receive the object whose Data was
            // just rebuilt.
            Events.Publish(new RprVizMaterialChanged(this));
        }
    }
}
