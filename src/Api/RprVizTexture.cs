using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Visualize.Extensions;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using System;

namespace LANLETRA.ProRender.Visualize.Api
{
    /// <summary>
    /// 
    /// </summary>
    public class RprVizTexture
    {
        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the name of the image.
        /// </summary>
        /// <value>
        /// The name of the image.
        /// </value>
        public string ImageName { get; private set; }
        
        /// <summary>
        /// Gets the events.
        /// </summary>
        /// <value>
        /// The events.
        /// </value>
        private IEventAggregator Events { get; set; }

        private const String TextureWrapU = "wrap_u";
        private const String TextureWrapV = "wrap_v";
        /// <summary>
        /// Both axes start wrapped, so a texture whose attributes never set wrapping keeps wrapping
        /// and publishes no event.
        /// </summary>
        public Boolean WrapU { get; private set; } = true;
        public Boolean WrapV { get; private set; } = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="RprVizTexture"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="imageName">Name of the image.</param>
        /// <param name="events">The events.</param>
        public RprVizTexture(string name, string imageName, IEventAggregator events)
        {
            Name = name;
            ImageName = imageName;
            Events = events;
        }

        public void SetAttributes(AttributeSet attributes)
        {
            // Wrapping is read only when both keys are present; a set holding just one leaves both
            // axes unchanged.
            if (attributes.HasEntry(TextureWrapU) && attributes.HasEntry(TextureWrapV))
            {
                bool wrapU = attributes.GetBool(TextureWrapU);
                bool wrapV = attributes.GetBool(TextureWrapV);
                SetWrap(wrapU, wrapV);
            }
        }

        public void SetWrap(bool wrapU, bool wrapV)
        {
            // Identical repeated calls publish nothing, so subscribers see only real changes.
            if (WrapU == wrapU && WrapV == wrapV)
                return;

            WrapU = wrapU;
            WrapV = wrapV;
            // The event carries the image name, not the texture name, and goes out after both
            // fields are updated.
            Events.Publish(new ImageWrapChanged(ImageName, wrapU, wrapV));
        }
    }
}
