/*
 * Copies one named material parameter onto a MaterialData. Name sets decide which fields a
 * parameter feeds, and typed getters unbox its value. Apply checks every set with independent if
 * statements, so one name can update several fields. Colours are gamma-decoded with 2.2, and
 * reflectivity and rotation are converted to IOR and turns. Every call ends with AdjustIor, so an
 * IOR left at 1.0 becomes 1.5 whenever reflection is on.
 */
using System.Collections.Generic;
using System.Linq;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Graphics.Material.GenericMdlMaterial;
using LANLETRA.ProRender.Framework.Data;
using System;

namespace LANLETRA.ProRender.Visualize.Extensions
{
    public static class MaterialParameterItemExtensions
    {
        /// <summary>
        /// Each set lists the source parameter names that feed one MaterialData field; lookups are
        /// exact and case-sensitive.
        /// </summary>
        private static HashSet<string> DiffuseColor = new HashSet<string>
        {
            "base_color",
            "stain_color"
        };

        private static HashSet<string> ReflectionRoughness = new HashSet<string>
        {
            "roughness",
            "reflection_roughness",
            "metal_roughness",
            "wood_reflection_roughness",
            "screen_roughness",
        };

        private static HashSet<string> ReflectionAnisotropy = new HashSet<string>
        {
            "anisotropy",
        };

        private static HashSet<string> ReflectionAnisotropyRotation = new HashSet<string>
        {
            "anisotropy_rotation",
        };

        private static HashSet<string> RefractionRoughness = new HashSet<string>
        {
            "roughness",
        };

        private static HashSet<string> RefractionAbsorptionColor = new HashSet<string>
        {
            "glass_color",
            "transmission_color",
            "volume_color",
        };

        private static HashSet<string> RefractionAbsorptionDistance = new HashSet<string>
        {
            "clarity",
        };

        private static HashSet<string> Ior = new HashSet<string>
        {
            "ior",
        };

        private static HashSet<string> Reflectivity = new HashSet<string>
        {
            "reflectivity",
        };

        private static HashSet<string> CoatingColor = new HashSet<string>
        {
            "coat_color",
        };

        private static HashSet<string> CoatingWeight = new HashSet<string>
        {
            "varnish_amount",
        };

        private static HashSet<string> CoatingRoughness = new HashSet<string>
        {
            "varnish_roughness",
        };

        private static HashSet<string> EmissionIntensity = new HashSet<string>
        {
            "intensity",
            "flux",
        };

        private static HashSet<string> EmissionTemperature = new HashSet<string>
        {
            "color_temperature"
        };

        private static HashSet<string> EmissionIsDoubleSided = new HashSet<string>
        {
            "two_sided_area"
        };

        /// <summary>
        /// Parameters are applied one at a time, so the final MaterialData depends on the order of
        /// the calls. A later ior or reflectivity overwrites an earlier one, for example.
        /// </summary>
        public static void Apply(this MaterialParameterItem param, MaterialData data)
        {
            // Diffuse
            if (DiffuseColor.Contains(param.ParameterName))
            {
                // A diffuse colour is written only if no diffuse image is set; with an image
                // already present it is ignored.
                if (data.DiffuseColorImage == null)
                {
                    data.DiffuseColor = Framework.Maths.Color
                        .FromViz(param.GetColor3F())
                        .InvertGamma(2.2f);
                }
            }

            // Reflection
            if (Ior.Contains(param.ParameterName))
            {
                data.ReflectionIor = param.GetFloat();
                data.RefractionIor = param.GetFloat();
            }

            if (Reflectivity.Contains(param.ParameterName))
            {
                // Reflectivity sets both IORs to the same converted value, exactly as an ior
                // parameter does.
                var ior = ReflectivityToIor(param.GetFloat());
                data.ReflectionIor = ior;
                data.RefractionIor = ior;
            }

            if (ReflectionRoughness.Contains(param.ParameterName))
            {
                data.ReflectionWeight = 1.0f;
                data.ReflectionRoughness = param.GetFloat();
            }

            if (ReflectionAnisotropy.Contains(param.ParameterName))
            {
                data.ReflectionWeight = 1.0f;
                data.ReflectionAnisotropy = param.GetFloat();
            }

            if (ReflectionAnisotropyRotation.Contains(param.ParameterName))
            {
                data.ReflectionWeight = 1.0f;
                // Radians become a negated fraction of a full turn, so pi/2 gives -0.25.
                data.ReflectionAnisotropyRotation = -param.GetFloat() / (float)(2.0 * Math.PI);
            }

            // Refraction
            if (RefractionAbsorptionColor.Contains(param.ParameterName))
            {
                // An absorption colour or distance also switches on both refraction and reflection
                // weights.
                EnableRefraction(data);
                data.RefractionAbsoprtionColor = Framework.Maths.Color
                    .FromViz(param.GetColor3F())
                    .InvertGamma(2.2f);
            }

            if (RefractionAbsorptionDistance.Contains(param.ParameterName))
            {
                EnableRefraction(data);
                data.RefractionAbsoprtionDistance = param.GetFloat();
            }

            // Coating
            if (CoatingColor.Contains(param.ParameterName))
            { 
                data.CoatingColor = Framework.Maths.Color
                    .FromViz(param.GetColor3F())
                    .InvertGamma(2.2f);
            }

            if (CoatingWeight.Contains(param.ParameterName))
            {
                data.CoatingWeight = param.GetFloat();
            }

            if (CoatingRoughness.Contains(param.ParameterName))
            {
                data.CoatingRoughness = param.GetFloat();
            }

            // Emission
            if (EmissionIntensity.Contains(param.ParameterName))
            {
                data.EmissionWeight = 1.0f;
                data.EmissionIntensity = param.GetFloat();
            }

            if (EmissionIsDoubleSided.Contains(param.ParameterName))
            {
                data.EmissionIsDoubleSided = param.GetBool();
            }

            if (EmissionTemperature.Contains(param.ParameterName))
            {
                // The colour comes from a Kelvin temperature, and the emission colour is marked as
                // not coming from the diffuse colour.
                data.EmissionColor = Framework.Maths.Color.FromKelvin(param.GetFloat());
                data.EmissionColorIsDiffuse = false;
            }

            AdjustIor(data);
        }


        /// <summary>
        /// Converts normal-incidence reflectance to an index of refraction. For r = 0.04, sqrt(r)
        /// is 0.2, so (0.04 + 0.4 + 1) / 0.96 = 1.5.
        /// </summary>
        private static float ReflectivityToIor(float r)
        {
            return (r + 2.0f * (float)Math.Sqrt(r) + 1.0f) / (1.0f - r);
        }

        private static void EnableRefraction(MaterialData data)
        {
            data.RefractionWeight = 1.0f;
            data.ReflectionWeight = 1.0f;
        }

        private static void AdjustIor(MaterialData data)
        {
            // The exact float comparison with 1.0 only catches IORs that were never changed or
            // were set to exactly 1. With reflection weight 1 and both IORs at 1.0, both become
            // 1.5.
            if ((data.ReflectionIor == 1.0f && data.RefractionIor == 1.0f) && data.ReflectionWeight > 0.0f)
            {
                data.ReflectionIor = 1.5f;
                data.RefractionIor = 1.5f;
            }
        }

        /// <summary>
        /// Each getter below unboxes ParameterValue, so the stored type must match exactly. GetBool
        /// instead converts through Convert.ToBoolean.
        /// </summary>
        public static int GetInt(this MaterialParameterItem param)
        {
            return (int)param.ParameterValue;
        }

        public static uint GetUInt(this MaterialParameterItem param)
        {
            return (uint)param.ParameterValue;
        }

        public static float GetFloat(this MaterialParameterItem param)
        {
            return (float)param.ParameterValue;
        }

        public static Float3 GetFloat3(this MaterialParameterItem param)
        {
            return (Float3)param.ParameterValue;
        }

        public static bool GetBool(this MaterialParameterItem param)
        {
            return Convert.ToBoolean(param.ParameterValue);
        }

        public static Color3F GetColor3F(this MaterialParameterItem param)
        {
            return (Color3F)param.ParameterValue;
        }

        public static Color4F GetColor4F(this MaterialParameterItem param)
        {
            return (Color4F)param.ParameterValue;
        }

        public static Matrix44 GetMatrix44(this MaterialParameterItem param)
        {
            return (Matrix44)param.ParameterValue;
        }
    }
}
