using System;
using System.IO;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Utilities;
using LANLETRA.ProRender.Visualize.Api;

// Tests share process-wide state (the PRORENDER_GPUS variable, the renderer threads): run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ProRender.Visualize.Tests
{
    /// <summary>
    /// The plug-in joined as RprVizApi joins it: a started api, a context built from the settings file and the
    /// host's configuration, and a transaction on that context; the renderer stand-in shows what reached it.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>
        /// A null configuration is treated as an empty one.
        /// </summary>
        public TestHost(Configuration configuration = null)
        {
            Api = new RprVizApi();
            Api.Initialize();
            // The settings file is read from ProRender/config.json beside the executing assembly,
            // so it must be copied to the test output.
            var config = JsonConfig.CreateFromFile(Path.Combine(IoUtilities.GetExecutingDirectory(), "ProRender", "config.json"));
            Context = new RprVizContext("main", config, configuration ?? new Configuration(), new RprVizImages());
            Transaction = new RprVizTransactionApi(Context, Api);
        }

        public RprVizApi Api { get; }
        public RprVizContext Context { get; }
        public RprVizTransactionApi Transaction { get; }
        public RprRenderer Renderer => Context.Renderer;

        public void Dispose()
        {
            // The context goes before the api it was created after.
            Context.Dispose();
            Api.Dispose();
        }

        /// <summary>Sets one attribute, as the host fills an attribute set, and hands the set back.</summary>
        public static T With<T>(T set, string name, object value) where T : AttributeSet
        {
            // Returns the same set so calls can be nested.
            set.Attributes[name] = new AttributeEntry { Value = value };
            return set;
        }
    }
}
