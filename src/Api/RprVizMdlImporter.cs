/*
 * Answers the module importer interface by building module and material definition info objects
 * straight from the given names, without reading any file. AXF requests produce a module holding
 * exactly one material definition. Other requests produce a module that carries only its name.
 */
using System.Collections.Generic;
using LANLETRA.ProRender.Framework.Data;
using Bunkspeed.Common.Interfaces.Iray;
using Bunkspeed.Common.Base.Exceptions;

namespace LANLETRA.ProRender.Visualize.Api
{
    public class RprVizMdlImporter : IMdlImporter
    {
        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
            
        }

        public IMdlModuleInfo ImportMdlModuleInfo(string moduleName, bool isAxf)
        {
            // With isAxf set, the module name is treated as a material name. For example,
            // "Leather" yields module "Leather" with one definition "Leather" whose display name
            // is also "Leather".
            if (isAxf)
                return ImportAxfFile(moduleName);

            return new MdlModuleInfo()
            {
                ModuleName = moduleName,
            };
        }

        public IMdlModuleInfo ImportAxfFile(string materialName)
        {
            var matDefinitionInfo = new MdlMaterialDefinitionInfo();
            matDefinitionInfo.MaterialDefinitionName = materialName;
            matDefinitionInfo.DisplayName = materialName;
            var definitions = new List<IMdlMaterialDefinitionInfo>();
            definitions.Add(matDefinitionInfo);
            var mdlInfo = new MdlModuleInfo()
            {
                ModuleName = materialName,
                MaterialDefinitionList = new List<IMdlMaterialDefinitionInfo>(definitions)
            };
            return mdlInfo;
        }

        public IMdlMaterialDefinitionInfo GetMdlMaterialDefinition(string materialDefinitionName)
        {
            return new MdlMaterialDefinitionInfo()
            {
                MaterialDefinitionName = materialDefinitionName
            };
        }

        public IMdlModuleInfo ImportMdlModuleInfoFromMi(string pathToMi, List<string> materialDefinitionsToImport)
        {
            // The list of definitions to import is not consulted. The path becomes the module
            // name, and no definitions are attached.
            var moduleInfo = new MdlModuleInfo();
            moduleInfo.ModuleName = pathToMi;
            return moduleInfo;
        }

    }
}
