/*
 * Turns Revit material nodes, curve graphics styles and plain colours into exporter material
 * indices, deduplicating at two levels. ProcessMaterial caches per document path, material id and
 * the element's view-override id, and leaves its result in LastMaterialIndex. The other entry
 * points return the index directly. Every path builds a MaterialWrapper and applies view overrides
 * in GetMaterialIndex. It then reuses the exporter material of any equal wrapper, so identical
 * appearances from different sources share one index. Invalid colours become grey (128, 128, 128)
 * and set AreSomeMaterialsSkipped.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RepoFileExporter;
using TordaTro.Exporter.Collectors.MaterialCollectors.OverriddenMaterials;
using TordaTro.Exporter.InputData;
using TordaTro.Exporter.Wrappers;
using Color = Autodesk.Revit.DB.Color;
using Material = Autodesk.Revit.DB.Material;

namespace TordaTro.Exporter.Collectors.MaterialCollectors
{
    internal class MaterialsCollector
    {
        private readonly AbstractDataExporter dataExporter;
        private readonly TextureUtility textureUtility;
        private readonly OverriddenMaterialsCollector overriddenMaterialsCollector;
        /// <summary>
        /// First-level cache, filled only for nodes with a valid material id; nodes without one are
        /// rebuilt each time.
        /// </summary>
        private readonly Dictionary<MaterialId, int> materialIdToIndexMap;
        /// <summary>
        /// Second-level cache keyed by the wrapper's own equality, taken after overrides are
        /// applied; a wrapper must not change once stored here.
        /// </summary>
        private readonly Dictionary<MaterialWrapper, int> materialHashToIndexMap;
        /// <summary>
        /// Reverse map used by GetTextureTransform and GetMaterialFromIndex; it is filled together
        /// with materialHashToIndexMap so the two stay in step.
        /// </summary>
        private readonly Dictionary<int, MaterialWrapper> materialIndexToWrapperMap;
        private readonly bool processTextures;
        private readonly bool canOverrideMaterial;
        /// <summary>
        /// Built from the element id rather than the override id, so it is compared only by
        /// IsCurrent and never used as a cache key.
        /// </summary>
        private MaterialId currentMaterialId;

        public MaterialsCollector(ExportInputData exportInputData)
        {
            dataExporter = exportInputData.RepoExporter;
            textureUtility = new TextureUtility(dataExporter, exportInputData.RevitVersionNumber);
            overriddenMaterialsCollector = new OverriddenMaterialsCollector(exportInputData.ActiveView, exportInputData.ActiveDocument);
            materialIdToIndexMap = new Dictionary<MaterialId, int>();
            materialHashToIndexMap = new Dictionary<MaterialWrapper, int>();
            materialIndexToWrapperMap = new Dictionary<int, MaterialWrapper>();
            currentMaterialId = new MaterialId();
            processTextures = exportInputData.ExportTextures;
            canOverrideMaterial = exportInputData.CanOverrideMaterial;
        }

        public int LastMaterialIndex { get; private set; }
        public bool AreSomeMaterialsSkipped { get; private set; }

        /// <summary>
        /// Nodes without a material id are never current. Otherwise it matches only when document,
        /// material and element equal those of the last ProcessMaterial call.
        /// </summary>
        public bool IsCurrent(MaterialNode materialNode, Document document, ElementId elementId)
        {
            return materialNode.MaterialId != ElementId.InvalidElementId && 
                   currentMaterialId.Equals(new MaterialId(materialNode, document, elementId));
        }

        /// <summary>
        /// Indices are known only once GetMaterialIndex has registered them; other values throw,
        /// unlike GetMaterialFromIndex, which returns null.
        /// </summary>
        public Transform GetTextureTransform(int materialIndex)
        {
            if (materialIndexToWrapperMap.ContainsKey(materialIndex))
            {
                return materialIndexToWrapperMap[materialIndex].TextureWrapper.TextureTransform;
            }

            throw new Exception("Material is not collected");
        }

        /// <summary>
        /// Line weight and pattern are -1 and no override is passed, so an equal earlier wrapper
        /// returns its existing index.
        /// </summary>
        public int AddCustomMaterial(Color color, int transparency, int shininess, bool isElementCurve)
        {
            return GetMaterialIndex(
                new MaterialWrapper(color, transparency, shininess, -1, -1),
                null,
                isElementCurve
                );
        }
        
        /// <summary>
        /// There are three outcomes. A cached id returns its index, and a node without a material
        /// id goes through the uncached empty-node path. Otherwise the index is computed and
        /// cached. currentMaterialId is updated in every case.
        /// </summary>
        public void ProcessMaterial(MaterialNode materialNode, Document document, Element element)
        {
            var overriddenMaterialWrapper = overriddenMaterialsCollector.GetOverriddenMaterialWrapper(element);

            var materialId = new MaterialId(materialNode, document, overriddenMaterialWrapper);
            if (materialIdToIndexMap.ContainsKey(materialId))
            {
                LastMaterialIndex = materialIdToIndexMap[materialId];
            }
            else if (materialNode.MaterialId == ElementId.InvalidElementId)
            {
                LastMaterialIndex = GetMaterialIndexForEmptyNode(materialNode, overriddenMaterialWrapper);
            }
            else
            {
                LastMaterialIndex = GetIndexFromMaterialNode(materialNode, document, overriddenMaterialWrapper);
                materialIdToIndexMap.Add(materialId, LastMaterialIndex);
            }

            currentMaterialId = new MaterialId(materialNode, document, element.Id);
        }

        /// <summary>
        /// Only arguments left at their defaults are filled from the curve's graphics style. For
        /// example, patternId 5 with color null and lineWeight -1 keeps 5 and takes the style
        /// category's weight and line colour. isElementCurve is always true, so projection line
        /// overrides apply, and checkOverrides false skips view overrides.
        /// </summary>
        internal int GetCurveMaterialIndex(Element element, Curve curve, Color color = null, int patternId = -1, int lineWeight = -1, bool checkOverrides = true)
        {
            if (color == null || patternId == -1 || lineWeight == -1)
            {
                var graphicsStyle = element.Document.GetElement(curve.GraphicsStyleId) as GraphicsStyle;
                if (graphicsStyle != null)
                {
                    if (lineWeight == -1)
                    {
                        // A null weight from the category becomes -1 again.
                        lineWeight = graphicsStyle.GraphicsStyleCategory.GetLineWeight(graphicsStyle.GraphicsStyleType) ?? -1;
                    }
                    if (color == null)
                    {
                        color = graphicsStyle.GraphicsStyleCategory.LineColor;
                    } 
                    if (patternId == -1)
                    {
                        patternId = graphicsStyle.GraphicsStyleCategory.GetLinePatternId(graphicsStyle.GraphicsStyleType)
                            .IntegerValue;
                    }
                }
            }

            var overriddenMaterialWrapper = checkOverrides ? overriddenMaterialsCollector.GetOverriddenMaterialWrapper(element) : null;

            return GetMaterialIndex(
                new MaterialWrapper(color ?? GetDefaultColor(), 0, 0, 
                    lineWeight, patternId),
                overriddenMaterialWrapper,
                true);
        }

        internal MaterialWrapper GetMaterialFromIndex(int materialIndex)
        {
            return materialIndexToWrapperMap.TryGetValue(materialIndex, out var materialWrapper) ? materialWrapper : null;
        }

        /// <summary>
        /// A grey, untextured material with only the element's view overrides applied, treated as a
        /// surface rather than a curve.
        /// </summary>
        public int GetRPCMaterialIndex(Element element)
        {
            return GetMaterialIndex(
                new MaterialWrapper(GetDefaultColor(), 0, 0, -1, -1),
                overriddenMaterialsCollector.GetOverriddenMaterialWrapper(element),
                false);
        }

        private int GetMaterialIndexForEmptyNode(MaterialNode materialNode, OverriddenMaterialWrapper overriddenMaterial)
        {
            // Transparency is scaled and truncated, so 0.257 becomes 25. Smoothness is passed as
            // shininess.
            return GetMaterialIndex(new MaterialWrapper(
                    GetValidColor(materialNode.Color), 
                    (int)(materialNode.Transparency * 100), 
                    materialNode.Smoothness,
                    -1, 
                    -1),
                overriddenMaterial,
                false);
        }

        private int GetIndexFromMaterialNode(MaterialNode materialNode, Document document, OverriddenMaterialWrapper overriddenMaterial) 
        {
            MaterialWrapper materialWrapper = null;
            // When the id does not resolve to a Material, the node's own colour, transparency and
            // smoothness are used, as for an empty node.
            if (!(document.GetElement(materialNode.MaterialId) is Material material))
            {
                materialWrapper = new MaterialWrapper(
                    GetValidColor(materialNode.Color), 
                    (int)(materialNode.Transparency * 100),
                    materialNode.Smoothness, 
                    -1, 
                    -1);
            }
            else
            {
                 materialWrapper = new MaterialWrapper(
                     GetValidColor(material.Color), 
                     material.Transparency,
                    material.Smoothness, 
                    -1, 
                    -1);
                // Textures are read only when enabled and no colour override will replace the
                // colour, either because none exists or because overriding is disabled.
                if (processTextures && 
                    (!overriddenMaterial.IsColorOverridden || !canOverrideMaterial))
                {
                    textureUtility.ProcessTexture(material, materialWrapper, document);
                }
            }
            return GetMaterialIndex(materialWrapper, overriddenMaterial);
        }
        
        /// <summary>
        /// Override order matters. The colour override needs canOverrideMaterial, transparency
        /// applies only to untextured wrappers (TextureIndex -1), and projection line settings
        /// apply only to curves. For a curve with a red colour override and a blue projection line
        /// override, blue wins because it is set last.
        /// </summary>
        private int GetMaterialIndex(MaterialWrapper materialWrapper, OverriddenMaterialWrapper overriddenMaterial, 
            bool isElementCurve = false)
        {
            if (overriddenMaterial != null)
            {
                if (overriddenMaterial.IsColorOverridden && canOverrideMaterial) 
                {
                    materialWrapper.SetOverriddenColor(overriddenMaterial.OverriddenColor);
                }

                if (overriddenMaterial.IsTransparencyOverridden && materialWrapper.TextureWrapper.TextureIndex == -1)
                {
                    materialWrapper.SetOverriddenTransparency(overriddenMaterial.OverriddenTransparency);
                }

                if (isElementCurve)
                {
                    if (overriddenMaterial.IsProjectionLineColorOverridden)
                    {
                        materialWrapper.SetOverriddenColor(overriddenMaterial.OverriddenProjectionLineColor);
                    }
        
                    if (overriddenMaterial.IsProjectionLinePatternOverridden)
                    {
                        materialWrapper.LinePatternId = overriddenMaterial.OverriddenProjectionLinePatternId.IntegerValue;
                    }
        
                    if (overriddenMaterial.IsProjectionLineWeightOverridden)
                    {
                        materialWrapper.LineWeight = overriddenMaterial.OverriddenProjectionLineWeight;
                    }
                }
            }

            // The lookup runs after overrides, so the same base material with different overrides
            // gets separate exporter materials.
            if (!materialHashToIndexMap.TryGetValue(materialWrapper, out var materialIndex))
            {
                materialIndex = dataExporter.AddMaterial(materialWrapper.Diffuse, null, null, null, materialWrapper.Transparency, materialWrapper.Shininess, materialWrapper.TextureWrapper.TextureIndex, materialWrapper.LineWeight);
                materialHashToIndexMap.Add(materialWrapper, materialIndex);
                materialIndexToWrapperMap.Add(materialIndex, materialWrapper);
            }

            return materialIndex;
        }

        /// <summary>
        /// An invalid colour is not exported as is: it becomes grey and the skip flag is raised for
        /// the caller.
        /// </summary>
        private Color GetValidColor(Color color)
        {
            if (!color.IsValid)
            {
                AreSomeMaterialsSkipped = true;
                color = GetDefaultColor();
            }

            return color;
        }
        private Color GetDefaultColor()
        {
            return new Color(128, 128, 128);
        }

        /// <summary>
        /// String key whose equality and hash both come from the same text, so it works as a
        /// dictionary key.
        /// </summary>
        private class MaterialId
        {
            private readonly string id;

            public MaterialId()
            {
                id = string.Empty;
            }
            
            public MaterialId(MaterialNode materialNode, Document document, OverriddenMaterialWrapper overriddenMaterial)
            {
                // Format "path:materialId:overrideId", the key used for materialIdToIndexMap.
                id = $"{document.PathName}:{materialNode.MaterialId.IntegerValue}:{overriddenMaterial.GetId()}";
            }
            
            public MaterialId(MaterialNode materialNode, Document document, ElementId elementId)
            {
                // Format "path:materialId:elementId", the key used for currentMaterialId.
                id = $"{document.PathName}:{materialNode.MaterialId.IntegerValue}:{elementId.IntegerValue}";
            }

            public override bool Equals(object other)
            {
                // Requires the exact same runtime type before the string comparison.
                return other != null && (ReferenceEquals(this, other) ||
                    GetType() == other.GetType() && Equals(other as MaterialId));
            }
            
            public bool Equals(MaterialId other)
            {
                return other != null && string.Equals(other.id, id);
            }

            public override int GetHashCode()
            {
                return id.GetHashCode();
            }
        }
    }
}
