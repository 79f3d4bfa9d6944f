// Stand-in for the Visualize host's MDL import interfaces and info classes (Bunkspeed.Common.Interfaces.Iray).
using System;
using System.Collections.Generic;

namespace Bunkspeed.Common.Interfaces.Iray
{
    /// <summary>Implemented by the plug-in's RprVizMdlImporter.</summary>
    public interface IMdlImporter : IDisposable
    {
        IMdlModuleInfo ImportMdlModuleInfo(string moduleName, bool isAxf);
        IMdlModuleInfo ImportAxfFile(string materialName);
        IMdlMaterialDefinitionInfo GetMdlMaterialDefinition(string materialDefinitionName);
        IMdlModuleInfo ImportMdlModuleInfoFromMi(string pathToMi, List<string> materialDefinitionsToImport);
    }

    public interface IMdlModuleInfo
    {
        string ModuleName { get; }
        List<IMdlMaterialDefinitionInfo> MaterialDefinitionList { get; }
    }

    public interface IMdlMaterialDefinitionInfo
    {
        string MaterialDefinitionName { get; }
        string DisplayName { get; }
    }

    public class MdlModuleInfo : IMdlModuleInfo
    {
        public string ModuleName { get; set; }
        public List<IMdlMaterialDefinitionInfo> MaterialDefinitionList { get; set; } = new List<IMdlMaterialDefinitionInfo>();
    }

    public class MdlMaterialDefinitionInfo : IMdlMaterialDefinitionInfo
    {
        public string MaterialDefinitionName { get; set; }
        public string DisplayName { get; set; }
    }
}
