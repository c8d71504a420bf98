/*
 * Reads a material's rendering appearance asset and looks up named properties on Revit visual
 * assets. Lookups return null when nothing matches or when the property has another type. The
 * reference and connected-asset lookups also pass a null input through as null, so
 * GetRenderingAsset, GetAssetPropertyReference and GetAsset can be chained.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using System;
using System.Linq;

namespace TordaTro.Exporter.Utils
{
    internal static class AssetHelper
    {
        public static Asset GetRenderingAsset(Material material, Document document)
        {
            Asset renderingAsset = null;

            // Null when the material has no appearance asset or its id resolves to something other
            // than an AppearanceAssetElement.
            if (material.AppearanceAssetId != ElementId.InvalidElementId)
            {
                if (document.GetElement(material.AppearanceAssetId) is AppearanceAssetElement appearanceElement)
                {
                    renderingAsset = appearanceElement.GetRenderingAsset();
                }
            }

            return renderingAsset;
        }

        public static AssetPropertyString GetAssetPropertyString(Asset asset, string propertyName)
        {
            return asset.FindByName(propertyName) as AssetPropertyString;
        }

        public static AssetPropertyInteger GetAssetPropertyInteger(Asset asset, string propertyName)
        {
            return asset.FindByName(propertyName) as AssetPropertyInteger;
        }

        public static AssetPropertyReference GetAssetPropertyReference(Asset asset, string propertyName)
        {
            AssetPropertyReference assetProperty = null;
            if (asset != null)
            {
                assetProperty = asset.FindByName(propertyName) as AssetPropertyReference;
            }

            return assetProperty;
        }

        public static Asset GetAsset(AssetPropertyReference assetProperty, string propertyName)
        {
            Asset result = null;
            if (assetProperty != null)
            {
                // Takes the first connected property whose name matches exactly and returns it
                // only if it is an Asset.
                result = assetProperty.GetAllConnectedProperties().FirstOrDefault(p => string.Equals(propertyName, p.Name)) as Asset;
            }
            return result;
        }

        public static AssetProperty GetAssetProperty(Asset asset, string propertyName)
        {
            AssetProperty assetProperty = null;

            // Scans by index and stops at the first property whose name matches case-sensitively.
            for (int i = 0; i < asset.Size; i++)
            {
                if (asset[i].Name.Equals(propertyName))
                {
                    assetProperty = asset[i];
                    break;
                }
            }
            return assetProperty;
        }
    }
}
