/*
 * Loads a client update catalog from XML and lets callers query the components it lists. The
 * static LoadCatalogFile picks which file to read from the catalog type: PDK and custom PDK types
 * read the default path, the ISV type reads the ISV path and marks every component as an ISV
 * update, and any other type gets an empty manifest. Load errors are traced and rethrown. An
 * instance holds a Manifest assigned from outside, and its two lookups search that manifest.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Torritix.Obviria.Update.XmlModels;
using System.Diagnostics;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer
{
    public class CatalogInfo
    {
        #region constructor
        /// <summary>
        /// Being internal, the constructor can only be called inside this assembly, and Manifest
        /// stays null until someone assigns it.
        /// </summary>
        internal CatalogInfo()
        {

        }
        #endregion

        #region properties
        /// <summary>
        /// manifest里面的内容
        /// </summary>
        public DupCatalogManifest Manifest { get; set; }

        #endregion

        /// <summary>
        /// Each call reads at most one file. Of the two paths, only the one that matches
        /// catalogType is used.
        /// </summary>
        public static DupCatalogManifest LoadCatalogFile(string catalogPath, string isvCatalogPath,
            ClientCatalogType catalogType)
        {
            DupCatalogManifest availableUpdates = null;

            try
            {
                //read default catalog
                availableUpdates = null;
                var hasPldkCat = false;
                if (catalogType == ClientCatalogType.Pdk || catalogType == ClientCatalogType.CustomPdk)
                {
                    availableUpdates = XmlSerialized.LoadFromFile<DupCatalogManifest>(catalogPath);
                    // Only the PDK manifest gets its FilePath recorded; the ISV manifest is
                    // returned without one.
                    availableUpdates?.FilePath = catalogPath;
                    // A null result or a null or empty SoftwareComponents list counts as no catalog,
                    // so the caller gets a new empty manifest with no FilePath set.
                    hasPldkCat = availableUpdates?.SoftwareComponents?.Count > 0;
                }

                //read ISV catalog
                DupCatalogManifest availableUpdatesISV = null;
                var hasIsvCat = false;
                if (catalogType == ClientCatalogType.Isv)
                {
                    availableUpdatesISV = XmlSerialized.LoadFromFile<DupCatalogManifest>(isvCatalogPath);
                    // Same rule as the PDK case: a manifest with no components is treated as
                    // missing.
                    hasIsvCat = availableUpdatesISV?.SoftwareComponents?.Count > 0;
                }
                switch (catalogType)
                {
                    case ClientCatalogType.Pdk:
                    case ClientCatalogType.CustomPdk:
                        if (hasPldkCat)
                        {
                            availableUpdates = availableUpdates;
                        }
                        else
                        {
                            Trace.WriteLine("No valid data found. Returning an empty manifest.");
                            availableUpdates = new DupCatalogManifest();
                        }
                        break;

                    case ClientCatalogType.Isv:
                        if (hasIsvCat)
                        {
                            //为了区分ISv catalog的文件从SoftwareComponent中读取，定义一个IsvUpdate属性
                            availableUpdatesISV.SoftwareComponents.ForEach((component => component.IsvUpdate = true));
                            // The flags were set in place, so the returned manifest is the same
                            // ISV object, now with every component marked.
                            availableUpdates = availableUpdatesISV;
                        }
                        else
                        {
                            Trace.WriteLine("No valid data found. Returning an empty manifest.");
                            availableUpdates = new DupCatalogManifest();
                        }
                        break;

                    // Unlisted catalog types never touch the disk and fall through to an empty
                    // manifest.
                    default:
                        Trace.WriteLine("No valid data found. Returning an empty manifest.");
                        availableUpdates = new DupCatalogManifest();
                        break;
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
                // The bare throw keeps the original stack trace after the exception has been
                // traced.
                throw;
            }

            return availableUpdates;
        }

        #region functions

        /// <summary>
        /// 获取候选获取部署包
        /// </summary>
        public List<SoftwareComponent> GetComponents()
        {
            var list = new List<SoftwareComponent>();
            // With no manifest assigned, the result is an empty list rather than null.
            if (Manifest == null)
                return list;

            // Only top-level components are returned, not prerequisites. A ManifestPath such as
            // "pkgs/../x" is dropped, and list order follows the manifest.
            Manifest.SoftwareComponents.ForEach(component =>
            {
                //如果路径里面有向上遍历的路径，则视为无效包，不添加到列表中
                if (!component.ManifestPath.Contains(@".."))
                    list.Add(component);
            });
            return list;
        }

        /// <summary>
        /// 根据包的ID获取部署包实例
        /// </summary>
        /// <param name="id">包的ID</param>
        /// <returns>部署包</returns>
        public SoftwareComponent GetComponentByIdentifier(string id)
        {
            // Main components are added before prerequisites, so on a duplicate Identifier the
            // main one wins. The match is exact and case-sensitive, and null means no match.
            // Unlike GetComponents, this lookup skips the null-manifest check and the ".." filter.
            var components = new List<SoftwareComponent>();
            components.AddRange(Manifest.SoftwareComponents);
            components.AddRange(Manifest.Prerequisites.SoftwareComponents);
            return components.FirstOrDefault(component => component.Identifier == id);
        }
        #endregion
    }
}
