using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Diagnostics;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Visualize.Extensions;
using Bunkspeed.Common.Base.Diagnostics;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using System;
using System.Collections.Generic;
using Logger = Bunkspeed.Common.Logging.Logger;
using System.Text;

namespace LANLETRA.ProRender.Visualize.Api
{
    /// <summary>
    ///
    /// </summary>
    public class RprVizShader : RprVizItem
    {
        /// <summary>
        /// Gets the attributes.
        /// </summary>
        /// <value>
        /// The attributes.
        /// </value>
        public AttributeSet Attributes { get; private set; }

        private const string TextureLookup = "texturelookup";
        private const string Texture = "texture";

        /// <summary>
        /// The linked shaders
        /// </summary>
        public readonly IDictionary<string, RprVizShader> LinkedShaders = new Dictionary<string, RprVizShader>();

        private const string Transform = "transform";
        private const string ProjectionTransform = "projection_transform";

        /// <summary>
        /// Gets the textures.
        /// </summary>
        /// <value>
        /// The textures.
        /// </value>
        private RprVizTextures Textures { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RprVizShader"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="attributes">The attributes.</param>
        /// <param name="textures">The textures.</param>
        /// <param name="events">The events.</param>
        public RprVizShader(string name, AttributeSet attributes, RprVizTextures textures, IEventAggregator events)
            : base(name, events)
        {
            Textures = textures;
            // Textures must be assigned first, because Update reads it through UpdateTexture.
            Update(attributes);
        }

        /// <summary>
        /// Updates the specified attributes.
        /// </summary>
        /// <param name="attributes">The attributes.</param>
        public void Update(AttributeSet attributes)
        {
            Attributes = attributes;

            // A "transform" entry takes precedence over "projection_transform"; only one of the
            // two ever sets the transform.
            UpdateTexture();
            UpdateTransform();
            UpdateProjectionTransform();
        }

        /// <summary>
        /// Called when [transform changed].
        /// </summary>
        protected override void TransformChanged()
        {
            base.TransformChanged();
            Events.Publish(new RprVizShaderTransformChanged(this));
        }

        /// <summary>
        /// Updates the texture.
        /// </summary>
        private void UpdateTexture()
        {
            // This is a prefix match, so any name beginning with "texturelookup" pushes its
            // attributes onto the texture named by its "texture" entry.
            if (Name.StartsWith(TextureLookup))
            {
                var texName = Attributes.GetString(Texture);
                var tex = Textures.Get(texName);
                // If the named texture is not registered, the attributes are skipped without
                // error. A later Update can still apply them.
                if (tex == null)
                {
                    return;
                }

                tex.SetAttributes(Attributes);
            }
        }

        /// <summary>
        /// Updates the transform.
        /// </summary>
        private void UpdateTransform()
        {

            if (!Attributes.HasEntry(Transform))
                return;

            var transform = Matrix.FromViz(Attributes.GetMatrix44(Transform));

            SetTransform(transform);
        }

        /// <summary>
        /// Updates the projection transform.
        /// </summary>
        private void UpdateProjectionTransform()
        {
            // "projection_transform" is applied only when no "transform" entry exists.
            if (!Attributes.HasEntry(ProjectionTransform) || Attributes.HasEntry(Transform))
                return;

            var transform = Matrix.FromViz(Attributes.GetMatrix44(ProjectionTransform));

            SetTransform(transform);
        }

        /// <summary>
        /// Connects the shader.
        /// </summary>
        /// <param name="subShader">The sub shader.</param>
        /// <param name="parameterLinked">The parameter on the top (this) shader that is linked.</param>
        /// <param name="resultParameter">The result parameter on the subShader.</param>
        public void ConnectShader(RprVizShader subShader, string parameterLinked, string resultParameter)
        {
            // Each parameter holds one sub-shader, so connecting the same parameter again replaces
            // the earlier link.
            LinkedShaders[parameterLinked] = subShader;
        }

        /// <summary>
        /// Gets the type of the projection.
        /// </summary>
        /// <returns></returns>
        public uint? GetProjectionType()
        {
            // Returns null when the entry is absent, so callers can tell "unset" apart from zero.
            return Attributes.HasEntry("projection_type") ? (uint?) Attributes.GetInt("projection_type") : null;
        }

        /// <summary>
        /// Gets the projection transform.
        /// </summary>
        /// <returns></returns>
        public Matrix GetProjectionTransform()
        {
            // Unlike UpdateProjectionTransform, this returns the projection matrix even when a
            // "transform" entry is also present.
            if (!Attributes.HasEntry(ProjectionTransform))
                return null;

            return Matrix.FromViz(Attributes.GetMatrix44(ProjectionTransform));
        }
    }
}
