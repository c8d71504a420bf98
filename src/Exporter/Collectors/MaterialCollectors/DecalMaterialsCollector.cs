/*
 * Registers decal textures as exporter materials and later maps decal elements back to them.
 * ProcessDecalMaterial reads a material node's appearance override and follows its decal and
 * nested surface-material chain. For each decal with a texture file, it loads the image, adds a
 * texture and a material through the exporter, and records the material index under a key made
 * from the document path and the asset's material id. Materials are shared per texture path.
 * Element lookups only work after processing, and GetDecalMaterialIndex also caches each hit under
 * the element's name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using RepoFileExporter;
using TordaTro.Exporter.Utils;

namespace TordaTro.Exporter.Collectors.MaterialCollectors
{
    internal class DecalMaterialsCollector
    {
        private readonly AbstractDataExporter repoExporter;
        private readonly Document document;
        /// <summary>
        /// Keys are built by GetElementId(ElementId) from the "materialId" integer stored in a
        /// decal's appearance asset; entries are added only by AddDecalMaterial.
        /// </summary>
        private readonly Dictionary<string, int> decalElementIdToMaterialIndexMap;
        /// <summary>
        /// Filled lazily by GetDecalMaterialIndex, so later elements with the same name resolve
        /// even when their own id key is absent from the id map.
        /// </summary>
        private readonly Dictionary<string, int> decalNameToMaterialIndexMap;
        /// <summary>
        /// Texture path to material index, so each image file yields one exporter texture and one
        /// material however many decals use it.
        /// </summary>
        private readonly Dictionary<string, int> processedTexturesToMaterialIndexMap;
        private readonly ImageConverter imageConverter;

        public DecalMaterialsCollector(AbstractDataExporter repoExporter, Document document)
        {
            this.repoExporter = repoExporter;
            this.document = document;
            decalElementIdToMaterialIndexMap = new Dictionary<string, int>();
            decalNameToMaterialIndexMap = new Dictionary<string, int>();
            processedTexturesToMaterialIndexMap = new Dictionary<string, int>();
            imageConverter = new ImageConverter();
        }

        /// <summary>
        /// Both key kinds are checked, so an element matches either by its own id key or by a name
        /// already cached from an earlier id hit.
        /// </summary>
        public bool IsDecalElement(Element element)
        {
            return decalElementIdToMaterialIndexMap.ContainsKey(GetElementId(element.Id)) ||
                decalNameToMaterialIndexMap.ContainsKey(GetDecalName(element));
        }

        /// <summary>
        /// Call IsDecalElement first, because this throws when neither key is known. On an id hit
        /// the name key is added, so the next element with that name resolves without an id match.
        /// </summary>
        public int GetDecalMaterialIndex(Element element)
        {
            var elementId = GetElementId(element.Id);
            var decalName = GetDecalName(element);
            if (decalNameToMaterialIndexMap.ContainsKey(decalName))
            {
                return decalNameToMaterialIndexMap[decalName];
            }
            if (decalElementIdToMaterialIndexMap.ContainsKey(elementId))
            {
                decalNameToMaterialIndexMap.Add(decalName, decalElementIdToMaterialIndexMap[elementId]);
                return decalElementIdToMaterialIndexMap[elementId];
            }

            throw new Exception("Decal material is not collected");
        }

        /// <summary>
        /// Nodes without an overridden appearance are ignored, so only overrides can register
        /// decals.
        /// </summary>
        public void ProcessDecalMaterial(MaterialNode materialNode)
        {
            if (materialNode.HasOverriddenAppearance)
            {
                var appearanceOverrideAsset = materialNode.GetAppearanceOverride();
                if (appearanceOverrideAsset != null)
                {
                    ProcessMaterialNode(appearanceOverrideAsset);
                }
            }
        }
        
        /// <summary>
        /// Recurses through "surface_material" so stacked decals each register. Recursion stops
        /// when no decal asset is found or the asset has no "materialId".
        /// </summary>
        private void ProcessMaterialNode(Asset appearanceOverrideAsset)
        {
            var decalAsset = GetDecalAsset(appearanceOverrideAsset);
            if (decalAsset != null)
            {
                var id = GetElementId(appearanceOverrideAsset);
                if (id != ElementId.InvalidElementId)
                {
                    // The ElementId is turned into the string key form that IsDecalElement and
                    // GetDecalMaterialIndex also build.
                    AddDecalMaterial(decalAsset, GetElementId(id));
                    ProcessMaterialNode(GetSurfaceMaterialAsset(appearanceOverrideAsset));
                }
            }
        }

        /// <summary>
        /// Looks up the asset connected to the "decal-1" reference with the "DecalAppearance" name;
        /// callers treat null as no decal.
        /// </summary>
        private Asset GetDecalAsset(Asset asset)
        {
            return AssetHelper.GetAsset(AssetHelper.GetAssetPropertyReference(asset, "decal-1"),"DecalAppearance");
        }

        /// <summary>
        /// The first decal registered for an id wins, and later ones are skipped. With no texture
        /// path nothing is recorded, so that element is never treated as a decal.
        /// </summary>
        private void AddDecalMaterial(Asset decalAsset, string elementId)
        {
            if (!decalElementIdToMaterialIndexMap.ContainsKey(elementId))
            {
                var texturePath = GetTexturePath(decalAsset);
                if (!string.IsNullOrEmpty(texturePath))
                {
                    if (!processedTexturesToMaterialIndexMap.ContainsKey(texturePath))
                    {
                        // The using declaration disposes the image once its bytes and size have
                        // been passed on.
                        using var texture = Image.FromFile(texturePath);
                        var textureIndex = repoExporter.AddTexture(texturePath, (byte[])imageConverter.ConvertTo(texture, typeof(byte[])), texture.Width, texture.Height);
                        // The texture goes in as the texture index argument. The final -1 fills
                        // the position where MaterialsCollector passes a line weight.
                        var materialIndex = repoExporter.AddMaterial(new List<float> { 128, 128, 128, 1 }, null,null,null, 0, 0, textureIndex, -1);
                        processedTexturesToMaterialIndexMap.Add(texturePath, materialIndex);
                    }
                    decalElementIdToMaterialIndexMap.Add(elementId, processedTexturesToMaterialIndexMap[texturePath]);
                }
            }
        }

        /// <summary>
        /// Returns InvalidElementId when the asset has no integer "materialId" property, which
        /// stops ProcessMaterialNode.
        /// </summary>
        private ElementId GetElementId(Asset asset)
        {
            var assetPropertyInteger = AssetHelper.GetAssetPropertyInteger(asset, "materialId");
            if (assetPropertyInteger == null)
            {
                return ElementId.InvalidElementId;
            }
            return new ElementId(assetPropertyInteger.Value);
        }
        
        private Asset GetSurfaceMaterialAsset(Asset asset)
        {
            var assetPropertyReference = AssetHelper.GetAssetPropertyReference(asset, "surface_material");
            // Takes only the first connected property; the result is null when the reference is
            // missing or that property is not an Asset.
            return assetPropertyReference?.GetConnectedProperty(0) as Asset;
        }

        private string GetTexturePath(Asset decalAsset)
        {
            string texturePath = null;
            var assetPropertyTextureAsset = AssetHelper.GetAssetProperty(decalAsset, "decApp_diffuse");
            if (assetPropertyTextureAsset != null)
            {
                var textureAsset = GetTextureAsset(assetPropertyTextureAsset);
                if (textureAsset != null)
                {
                    var propertyBitmap = AssetHelper.GetAssetProperty(textureAsset, "unifiedbitmap_Bitmap");
                    if (propertyBitmap != null)
                    {
                        // Keeps only the text before the first '|'; for "a.png|b" the path is
                        // "a.png".
                        texturePath = ((AssetPropertyString)propertyBitmap).Value.Split('|')[0];
                    }
                }
            }

            return texturePath;
        }
        
        private Asset GetTextureAsset(AssetProperty diffuseAssetProperty)
        {
            Asset textureAsset = null; 
            var assetPropertyTextureAssets = diffuseAssetProperty.GetAllConnectedProperties();
            // Only the first connected property is considered, and only when it is an Asset.
            if (assetPropertyTextureAssets != null && assetPropertyTextureAssets.Count != 0 && assetPropertyTextureAssets[0].Type == AssetPropertyType.Asset)
            {
                textureAsset = (Asset)assetPropertyTextureAssets[0];
            }

            return textureAsset;
        }
        
        private string GetElementId(ElementId elementId)
        {
            // No separator is used, so path "C:\m.rvt" with id 12 gives "C:\m.rvt12".
            return $"{document.PathName}{elementId.IntegerValue}";
        }
        
        private string GetDecalName(Element element)
        {
            // Same path with element "Wall" gives "C:\m.rvt:Wall", a colon-separated key distinct
            // from the id keys.
            return $"{document.PathName}:{element.Name}";
        }
    }
}
