/*
 * Finds the bitmap behind a material's render appearance, resolves where its image file lives, and
 * registers the image with the data exporter once per file path. The returned index and a texture
 * transform are then stored on the MaterialWrapper. Lookup folders are fixed in the constructor
 * from the shared texture library and the Revit.ini files of the given version. ProcessTexture
 * picks the bitmap; LoadTexture resolves and registers it, and GetTextureTransform builds the
 * mapping from scale, offset and rotation.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using RepoFileExporter;
using TordaTro.Exporter.Utils;
using TordaTro.Exporter.Wrappers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Color = Autodesk.Revit.DB.Color;

namespace TordaTro.Exporter.Collectors.MaterialCollectors
{
    class TextureUtility
    {
        /// <summary>
        /// Root of the shared material texture library; relative texture paths are tried under it
        /// first, and its numbered Mats subfolders end the fallback search list.
        /// </summary>
        private const string sharedTexturesPath = @"C:\Program Files (x86)\Common Files\Autodesk Shared\Materials\Textures\";

        private readonly AbstractDataExporter dataExporter;

        /// <summary>
        /// Folder of the running host executable; relative entries from Revit.ini are resolved
        /// against it.
        /// </summary>
        private readonly string revitPath;

        /// <summary>
        /// Maps a resolved file path to the index the exporter returned, so each image file is read
        /// and exported once per TextureUtility instance.
        /// </summary>
        private readonly Dictionary<string, int> pathToTextureToIndexMap;

        private readonly System.Drawing.ImageConverter imageConverter;

        private readonly IEnumerable<string> additionalPaths;

        /// <summary>
        /// Entries are a rendering asset's name joined to a property name with no separator,
        /// matched against the same concatenation built in ProcessTexture; a bitmap on one of these
        /// counts as the diffuse texture.
        /// </summary>
        private List<string> validDiffuseTexturePropPaths = new List<string>
        {
            "BumpMapSchema" + BumpMap.BumpmapBitmap, // BumpMap
            "CeramicSchema" + Ceramic.CeramicColor, // Ceramic
            "CheckerSchema" + Checker.CheckerColor1, // Checker
            "ConcreteSchema" + Concrete.ConcreteColor, // Concrete
            "GenericSchema" + Generic.GenericDiffuse, // Generic
            "GlazingSchema" + Glazing.GlazingTransmittanceColor, // Glazing
            "GradientSchema" + Gradient.GradientColor, // Gradient
            "HardwoodSchema" + Hardwood.HardwoodColor, // Hardwood
            "MarbleSchema" + Marble.MarbleColor1, // Marble
            "MasonryCMUSchema" + MasonryCMU.MasonryCMUColor, // MasonryCMU
            "MetalSchema" + Metal.MetalColor, // Metal
            "MetallicPaintSchema" + MetallicPaint.MetallicpaintBaseColor, // MetallicPaint
            "MirrorSchema" + Mirror.MirrorTintcolor, // Mirror
            "NoiseSchema" + Noise.NoiseColor1, // Noise
            "PlasticVinylSchema" + PlasticVinyl.PlasticvinylColor, // PlasticVinyl
            "SolidGlassSchema" + SolidGlass.SolidglassTransmittanceCustomColor, // SolidGlass
            "SpeckleSchema" + Speckle.SpeckleColor1, // Speckle
            "StoneSchema" + Stone.StoneColor, // Stone
            "TileSchema" + Tile.TileBrickColor, // Tile
            "WallPaintSchema" + WallPaint.WallpaintColor, // WallPaint
            "WaterSchema" + Water.CommonTintColor, // Water
            "WaveSchema" + Wave.WaveColor1, // Wave
            "WoodSchema" + Wood.WoodColor1, // Wood
            "AdvancedLayeredSchema" + AdvancedLayered.LayeredDiffuse, // AdvancedLayered
            "AdvancedMetalSchema" + AdvancedMetal.SurfaceAlbedo, // AdvancedMetal
            "AdvancedOpaqueSchema" + AdvancedOpaque.SurfaceAlbedo, // AdvancedOpaque
            "AdvancedTransparentSchema" + AdvancedTransparent.SurfaceAlbedo, // AdvancedTransparent
            "AdvancedWoodSchema" + AdvancedWood.WoodEarlyColor, // AdvancedWood
        };

        /// <summary>
        /// Key looked up in Revit.ini; its value is a '|'-separated list of folders.
        /// </summary>
        private const string additionalPathsPropertyName = "AdditionalRenderAppearancePaths";

        private const string unifiedBitmapSchemaPropertyName = "UnifiedBitmapSchema";

        /// <summary>
        /// revitVersion is only used to build the two Revit.ini paths; the search list is read once
        /// here and never refreshed.
        /// </summary>
        public TextureUtility(AbstractDataExporter dataExporter, string revitVersion)
        {
            this.dataExporter = dataExporter;
            revitPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            pathToTextureToIndexMap = new Dictionary<string, int>();
            imageConverter = new System.Drawing.ImageConverter();
            additionalPaths = GetAdditionalPaths(revitVersion);        
        }

        public void ProcessTexture(Autodesk.Revit.DB.Material material, MaterialWrapper materialWrapper, Document document)
        {
            // When no rendering asset is returned, the wrapper is left without a texture.
            var materialRenderingAsset = AssetHelper.GetRenderingAsset(material, document);
            if (materialRenderingAsset == null)
            {
                return;
            }

            Asset lastFoundAsset = null;
            // A bitmap on a listed diffuse property wins at once. Otherwise the last bitmap found
            // on any other property is used as a fallback, loaded once the last property has been
            // read.
            for (int i = 0; i < materialRenderingAsset.Size; i++)
            {
                var assetProperty = materialRenderingAsset[i];
                // Only the first connected property is examined for a bitmap.
                if (assetProperty.NumberOfConnectedProperties >= 1)
                {
                    var assetPropertyValue = assetProperty.GetConnectedProperty(0) as Asset;
                    if (assetPropertyValue.Name == unifiedBitmapSchemaPropertyName)
                    {
                        var assetPropertyPath = materialRenderingAsset.Name + assetProperty.Name;
                        if (validDiffuseTexturePropPaths.Contains(assetPropertyPath))
                        {
                            LoadTexture(materialWrapper, assetPropertyValue);
                            return;
                        }
                        else
                        {
                            // A later unlisted bitmap replaces an earlier one, so the fallback is
                            // the last one in property order.
                            lastFoundAsset = assetPropertyValue;
                        }
                    }
                }
                // Example: with 5 properties, no listed match, and bitmaps on unlisted properties
                // 1 and 3, this fires at i = 4 and loads property 3's bitmap.
                if (i == materialRenderingAsset.Size - 1 && lastFoundAsset != null) // last property in material
                {
                    LoadTexture(materialWrapper, lastFoundAsset);
                }
            }
        }

        private void LoadTexture(MaterialWrapper materialWrapper, Asset textureAsset)
        {
            // The path may name a file under the shared library, an absolute file, or a file found
            // only by name in an additional folder; an unresolved path leaves the wrapper without
            // a texture.
            var pathAssetProperty = AssetHelper.GetAssetPropertyString(textureAsset, UnifiedBitmap.UnifiedbitmapBitmap);
            var texturePath = GetFullPathToTexture(NormalizePathToTexture(pathAssetProperty.Value));
            if (string.IsNullOrEmpty(texturePath))
            {
                return;
            }

            var textureTransform = GetTextureTransform(textureAsset);

            materialWrapper.TextureWrapper = new TextureWrapper(AddTextureToExporter(texturePath), textureTransform);
        }

        private int AddTextureToExporter(string pathToTexture)
        {
            // The image is opened only on the first request for a path; the using declaration
            // disposes it when the if block ends, after its bytes and size have gone to the
            // exporter.
            if (!pathToTextureToIndexMap.ContainsKey(pathToTexture))
            {
                using var imageFromFile = System.Drawing.Image.FromFile(pathToTexture);
                pathToTextureToIndexMap.Add(pathToTexture, dataExporter.AddTexture(pathToTexture, (byte[])imageConverter.ConvertTo(imageFromFile, typeof(byte[])), imageFromFile.Width, imageFromFile.Height));
            }

            return pathToTextureToIndexMap[pathToTexture];
        }

        /// <summary>
        /// Builds a transform whose X and Y basis are the inverse real-world scale, whose origin is
        /// the negated offset divided by that scale, then composes a rotation about Z.
        /// </summary>
        private Transform GetTextureTransform(Asset textureAsset)
        {
            var result = Transform.Identity;
            double scaleX = 1;
            double scaleY = 1;
            // https://www.revitapidocs.com/2024/06b8c2cc-8150-e4f8-a220-7b4ba26214ab.htm
            if (textureAsset.FindByName(UnifiedBitmap.TextureRealWorldScaleX) is AssetPropertyDistance realWorldScaleXProperty &&
                textureAsset.FindByName(UnifiedBitmap.TextureRealWorldScaleY) is AssetPropertyDistance realWorldScaleYProperty)
            {
                // Distances are converted to internal units (feet) so scale and offset agree with
                // model coordinates. Example: a 2 ft scale gives BasisX (0.5, 0, 0), one texture
                // repeat per 2 ft.
                scaleX = GetPropertyInInternalUnits(realWorldScaleXProperty);
                scaleY = GetPropertyInInternalUnits(realWorldScaleYProperty);
                if (scaleX != 0 && scaleY != 0)
                {
                    result.BasisX = new XYZ(1 / scaleX, 0, 0);
                    result.BasisY = new XYZ(0, 1 / scaleY, 0);
                }
                else
                {
                    // A zero scale on either axis returns identity at once, skipping offset and
                    // rotation.
                    return result;
                }
            }

            // https://stackoverflow.com/questions/72830193/how-can-i-get-texture-position-or-offset-in-revit-material-from-reivt-api
            // https://www.revitapidocs.com/2024/d623b56c-364d-7b2d-3e12-5a2b1d05185c.htm
            if (textureAsset.FindByName(UnifiedBitmap.TextureRealWorldOffsetX) is AssetPropertyDistance realWorldOffsetXProperty &&
                textureAsset.FindByName(UnifiedBitmap.TextureRealWorldOffsetY) is AssetPropertyDistance realWorldOffsetYProperty)
            {
                var offsetX = GetPropertyInInternalUnits(realWorldOffsetXProperty);
                var offsetY = GetPropertyInInternalUnits(realWorldOffsetYProperty);

                // Offset is divided by the scale in use, which stays 1 when no scale properties
                // were found. Example: offset 1 ft with scale 2 ft gives origin X = -0.5.
                result.Origin = new XYZ(-offsetX / scaleX, -offsetY / scaleY, 0);
            }

            // https://www.revitapidocs.com/2024/84ad65fa-fb76-c1f1-b5da-5c1cb74c860a.htm
            if (textureAsset.FindByName(UnifiedBitmap.TextureWAngle) is AssetPropertyDouble rotationAngle)
            {
                // The angle property is in degrees: 90 becomes PI / 2.
                var rotationAngleInRadians = rotationAngle.Value * (Math.PI / 180);
                // The rotation is multiplied on the right, so it acts on coordinates before the
                // scale and offset.
                result *= Transform.CreateRotation(XYZ.BasisZ, rotationAngleInRadians);
            }

            return result;
        }

        private string NormalizePathToTexture(string pathToTexture)
        {
            // Keeps the text before the first '|' and turns each "/\" pair into "/": "a/\b.png|x"
            // becomes "a/b.png".
            return pathToTexture.Split('|').FirstOrDefault()?.Replace("/\\", "/");
        }

        private double GetPropertyInInternalUnits(AssetPropertyDistance property)
        {
            return UnitUtils.ConvertToInternalUnits(property.Value, property.GetUnitTypeId());
        }

        /// <summary>
        /// Empty input gives empty. A relative path is tried under the shared library, then by file
        /// name in the additional folders. A rooted path is used if the file exists; otherwise its
        /// file name is searched in those folders, so a missing C:\old\brick.jpg leads to a search
        /// for brick.jpg.
        /// </summary>
        private string GetFullPathToTexture(string pathToTexture)
        {
            string texturePath = string.Empty;
            if (!string.IsNullOrEmpty(pathToTexture))
            {
                if (!Path.IsPathRooted(pathToTexture))
                {
                    var texturePathFromSharedMaterials = GetFullPathToSharedTexture(pathToTexture);
                    texturePath = string.IsNullOrEmpty(texturePathFromSharedMaterials) ? GetFullPathToAdditionalTexture(pathToTexture) : texturePathFromSharedMaterials;
                }
                else
                {
                    texturePath = File.Exists(pathToTexture) ? pathToTexture : GetFullPathToAdditionalTexture(pathToTexture);
                }
            }

            return texturePath;
        }

        private string GetFullPathToSharedTexture(string pathToTexture)
        {
            var sharedPath = Path.Combine(sharedTexturesPath, pathToTexture);
            if (!File.Exists(sharedPath))
            {
                return string.Empty;
            }

            return sharedPath;
        }

        /// <summary>
        /// Only the file name is used; the first folder in list order that contains it wins, and no
        /// match gives an empty string.
        /// </summary>
        private string GetFullPathToAdditionalTexture(string pathToTexture)
        {
            var textureFileName = Path.GetFileName(pathToTexture);
            string existedPath = string.Empty;
            foreach (var additionalTexturesPath in additionalPaths)
            {
                var subPath = Path.Combine(additionalTexturesPath, textureFileName);
                if (File.Exists(subPath))
                {
                    existedPath = subPath;
                    break;
                }
            }

            return existedPath;
        }

        private IEnumerable<string> GetAdditionalPaths(string revitVersion)
        {
            // Two Revit.ini files are read: the per-user one under roaming application data and a
            // machine-wide cache under common application data. Entries from the per-user file
            // come first in the search list.
            var originalRevitIniFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), $@"Autodesk\Revit\Autodesk Revit {revitVersion}\Revit.ini");
            var intermediateRevitIniFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), $@"Autodesk\RVT {revitVersion}\UserDataCache\Revit.ini");

            var additionalPaths = new List<string>();
            additionalPaths.AddRange(GetAdditionalPathsFromIniFile(originalRevitIniFilePath));
            additionalPaths.AddRange(GetAdditionalPathsFromIniFile(intermediateRevitIniFilePath));

            // shared materials must be processed after intermediate ini file
            additionalPaths.Add(Path.Combine(sharedTexturesPath, @"1\Mats"));
            additionalPaths.Add(Path.Combine(sharedTexturesPath, @"2\Mats"));
            additionalPaths.Add(Path.Combine(sharedTexturesPath, @"3\Mats"));

            return additionalPaths;
        }

        private IEnumerable<string> GetAdditionalPathsFromIniFile(string pathToRevitIniFile)
        {
            if (!File.Exists(pathToRevitIniFile))
            {
                return Enumerable.Empty<string>();
            }

            return ProcessIniFile(pathToRevitIniFile);
        }

        private IEnumerable<string> ProcessIniFile(string iniFileName)
        {
            // Only the first line that starts with the key is read.
            var additionalPathsProperty = File.ReadAllLines(iniFileName).FirstOrDefault(line => line.StartsWith(additionalPathsPropertyName));
            string[] additionalPaths = new string[] { };
            if (!string.IsNullOrEmpty(additionalPathsProperty))
            {
                additionalPaths = additionalPathsProperty.Replace(additionalPathsPropertyName + "=", string.Empty).Split(new char[] { '|' });
                
                // paths from ini ares relative to the Revit, so it is must be converted to an absolute path
                for (int i = 0; i < additionalPaths.Length; i++)
                {
                    // Path.Combine leaves a rooted entry unchanged, and Path.GetFullPath resolves
                    // "..": with revitPath C:\R\bin, "..\tex" becomes C:\R\tex. An empty entry,
                    // such as one after a trailing '|', resolves to revitPath itself.
                    additionalPaths[i] = Path.GetFullPath(Path.Combine(revitPath, additionalPaths[i]));
                }
            }

            return additionalPaths;
        }
    }
}
