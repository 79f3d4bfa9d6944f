// Stand-in for the ProRender engine's render devices (LANLETRA.ProRender.Engine.Core): this machine has no GPU, so the
// GPUs are the ones named in the environment variable PRORENDER_GPUS ("name:memoryMB" entries separated by ';'; an entry
// ending in ":hybrid" names a GPU that supports hybrid rendering).
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANLETRA.ProRender.Engine.Core
{
    public enum RenderDevice : uint
    {
        CPU = 0x10
    }

    public class RprRenderDevice
    {
        internal RprRenderDevice(uint flag, string publicName, long videoMemory, bool hybridSupport)
        {
            Flag = flag;
            PublicName = publicName;
            VideoMemory = videoMemory;
            HybridSupport = hybridSupport;
        }

        public uint Flag { get; }
        public string PublicName { get; }

        // In MB.
        public long VideoMemory { get; }

        public bool HybridSupport { get; }
    }

    public static class RprDevices
    {
        private const string GpusVariable = "PRORENDER_GPUS";
        private const string HybridField = ":hybrid";

        // The GPUs, read from the environment each time.
        public static IList<RprRenderDevice> RenderDevices => ReadGpus();

        public static long MaxVideoMemory => ReadGpus().Select(d => d.VideoMemory).DefaultIfEmpty(0).Max();

        public static bool HasAnyCompatibleRenderDevice => ReadGpus().Count > 0;

        public static bool HasWhiteListedRenderDevice => ReadGpus().Count > 0;

        public static bool HasHybridSupportRenderDevice => ReadGpus().Any(d => d.HybridSupport);

        // The GPUs: every caller asks for the GPUs only (the CPU is RenderDevice.CPU).
        public static IList<RprRenderDevice> GetRenderDevices(bool gpuOnly)
        {
            return ReadGpus();
        }

        // The GPU of that index.
        public static RprRenderDevice GetRenderDevice(int index)
        {
            return ReadGpus()[index];
        }

        // GPU i gets bit i, skipping the CPU's bit 4.
        private static List<RprRenderDevice> ReadGpus()
        {
            var gpus = new List<RprRenderDevice>();
            var value = Environment.GetEnvironmentVariable(GpusVariable);
            if (string.IsNullOrEmpty(value))
            {
                return gpus;
            }
            foreach (var gpu in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string entry = gpu.Trim();
                bool hybrid = entry.EndsWith(HybridField, StringComparison.OrdinalIgnoreCase);
                if (hybrid)
                {
                    entry = entry.Substring(0, entry.Length - HybridField.Length);
                }
                int colon = entry.LastIndexOf(':');
                string name = colon < 0 ? entry : entry.Substring(0, colon);
                long memory = colon < 0 ? 0 : long.Parse(entry.Substring(colon + 1).Trim());
                int index = gpus.Count;
                uint flag = 1u << (index < 4 ? index : index + 1);
                gpus.Add(new RprRenderDevice(flag, name.Trim(), memory, hybrid));
            }
            return gpus;
        }
    }
}
