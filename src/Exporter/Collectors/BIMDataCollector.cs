/*
 * Turns a Revit element's parameters into a map from name to string variant, with the parameters
 * of the element's type merged in. GetBIMData caches each element's finished map by element id,
 * and GetElementTypeParameters caches each type's map by type id, so elements that share a type
 * read it once. ProcessParameters visits each parameter that has a value and prefixes its name
 * with a readable group name. It formats numeric values through adjusted unit format options and
 * uses the raw stored value when formatting gives nothing. AddParameter keeps the first value
 * stored under a name.
 */
namespace TordaTro.Exporter.Collectors
{
    using System;
    using System.Collections.Generic;
    using Autodesk.Revit.DB;
    using System.Text.RegularExpressions;
    using RepoFileExporter.dataStructures;
    using Utils;

    internal class BIMDataCollector
    {
        /// <summary>
        /// Formatted numbers are rounded to the nearest 0.000001 of their display unit, and
        /// trailing zeros are then suppressed, so 2.5 shows as 2.5 and not 2.500000.
        /// </summary>
        private const double formatOptionAccuracy = 1e-06;
        private const string designOptionParameterName = "Design Option";
        private const string mainModelDesignOption = "Main Model";
        private const string invalidElementId = "-1";
        /// <summary>
        /// GetBIMData returns the stored map itself, so a caller that edits it changes what later
        /// calls for the same element return.
        /// </summary>
        private readonly Dictionary<ElementId, Dictionary<string, RepoVariant>> elementIdToParametersMap;
        private readonly Dictionary<ElementId, Dictionary<string, RepoVariant>> elementTypeIdToParametersMap;
        private readonly Document activeDocument;
        /// <summary>
        /// Read once; numeric parameters with a measurable spec start from these format options.
        /// </summary>
        private readonly Units units;

        public BIMDataCollector(Document activeDocument)
        {
            this.elementIdToParametersMap = new Dictionary<ElementId, Dictionary<string, RepoVariant>>();
            this.elementTypeIdToParametersMap = new Dictionary<ElementId, Dictionary<string, RepoVariant>>();
            this.activeDocument = activeDocument;
            this.units = activeDocument.GetUnits();
        }

        public Dictionary<string, RepoVariant> GetBIMData(Element element)
        {
            if (!this.elementIdToParametersMap.ContainsKey(element.Id))
            {
               
                var elementParameters = new Dictionary<string, RepoVariant>();
               
                this.ProcessParameters(elementParameters, element);
               
                ElementId elementTypeId = element.GetTypeId();
                if (elementTypeId != ElementId.InvalidElementId)
                {
                    // Type parameters are appended after the instance's own entries; how a name
                    // that is already present is handled depends on AddRange.
                    elementParameters.AddRange(this.GetElementTypeParameters(elementTypeId));
                }
                
                this.elementIdToParametersMap.Add(element.Id, elementParameters);
            }

            return this.elementIdToParametersMap[element.Id];
        }

        private Dictionary<string, RepoVariant> GetElementTypeParameters(ElementId elementTypeId)
        {
            if (!this.elementTypeIdToParametersMap.ContainsKey(elementTypeId))
            {
                var elementParameters = new Dictionary<string, RepoVariant>();

                // GetElement may give null, in which case ProcessParameters adds nothing and an
                // empty map is cached for that type.
                this.ProcessParameters(elementParameters, this.activeDocument.GetElement(elementTypeId));
              
                this.elementTypeIdToParametersMap.Add(elementTypeId, elementParameters);
            }

            return this.elementTypeIdToParametersMap[elementTypeId];
        }

        private void ProcessParameters(Dictionary<string, RepoVariant> elementParameters, Element element)
        {
            if (element != null)
            {
                if (element.Id != null)
                {
                    // Each map starts with the element's own id, so AddParameter drops any later
                    // parameter with the name "Element ID".
                    this.AddParameter(elementParameters, "Element ID", element.Id.ToString());
                }
                foreach (Parameter parameter in element.Parameters)
                {
                    if (!parameter.HasValue)
                    {
                        continue;
                    }

                    string parameterName = parameter.Definition.Name;
                    if (parameter.Definition.ParameterGroup != BuiltInParameterGroup.INVALID)
                    {
                       
                        // Drops the three-character enum prefix, lower-cases the rest and
                        // capitalises each word, so PG_IDENTITY_DATA with parameter Mark becomes
                        // "Identity Data::Mark".
                        parameterName = Regex.Replace(parameter.Definition.ParameterGroup.ToString().Substring(3)
                            .Replace('_', ' ').ToLower(),
                            @"(^\w)|(\s\w)",
                            (Match m) => m.Value.ToUpper()) + "::" + parameterName;
                    }

                    string parameterValue = string.Empty;

                    if (parameter.StorageType == StorageType.String)
                    {
                        // A null string falls through to the empty check below and is stored as an
                        // empty string.
                        parameterValue = parameter.AsString();
                    }
                    else
                    {
                        FormatOptions formatOptions = this.GetFormatOptions(parameter);
                        if (formatOptions != null)
                        {
                            // When the options carry a unit symbol, the label moves into the name
                            // as " (label)" and the symbol is cleared, so the formatted value
                            // holds only the number.
                            ForgeTypeId symbolForgeTypeId = formatOptions.GetSymbolTypeId();
                            if (!string.IsNullOrWhiteSpace(symbolForgeTypeId.TypeId))
                            {
                                string label = LabelUtils.GetLabelForSymbol(symbolForgeTypeId);
                                formatOptions.SetSymbolTypeId(new ForgeTypeId());
                                parameterName = parameterName + " (" + label + ")";
                            }

                            parameterValue = parameter.AsValueString(formatOptions);
                        }
                        else
                        {
                            parameterValue = parameter.AsValueString();
                        }
                    }
                   
                    // If formatting gives null or empty text, the raw stored value is used.
                    if (string.IsNullOrEmpty(parameterValue))
                    {
                        parameterValue = this.GetParameterValueWithoutFormating(parameter);
                    }
                      
                    this.AddParameter(elementParameters, parameterName, parameterValue);
                }
            }
        }

        /// <summary>
        /// Returns null only for a non-measurable spec. Parameters with no spec get options built
        /// from their own unit, and the rest get the document's options for the spec. In both cases
        /// a default symbol is set if the options have none, accuracy is set to the constant above,
        /// and zeros and spaces are suppressed where the options allow it.
        /// </summary>
        private FormatOptions GetFormatOptions(Parameter parameter)
        {
            FormatOptions formatOptions;
            if (parameter.Definition.GetSpecTypeId().Empty())
            {
                formatOptions = new FormatOptions(parameter.GetUnitTypeId());
            }
            else if (!UnitUtils.IsMeasurableSpec(parameter.Definition.GetSpecTypeId()))
            {
                return null;
            }
            else
            {
                formatOptions = this.units.GetFormatOptions(parameter.Definition.GetSpecTypeId());
            }
            if(formatOptions.CanHaveSymbol() && formatOptions.GetSymbolTypeId().Empty())
            {
                this.SetDefaultUnitSymbol(formatOptions, parameter);
            }
            
            formatOptions.Accuracy = formatOptionAccuracy;
           
            if (formatOptions.CanSuppressTrailingZeros())
            {
                formatOptions.SuppressTrailingZeros = true;
            }

            if (formatOptions.CanSuppressLeadingZeros())
            {
                formatOptions.SuppressLeadingZeros = true;
            }

            if (formatOptions.CanSuppressSpaces())
            {
                formatOptions.SuppressSpaces = true;
            }

            return formatOptions;
        }

        /// <summary>
        /// Chooses the second entry in the unit's list of valid symbols. Any exception, for
        /// instance from a list with fewer than two entries, is swallowed and the options keep no
        /// symbol.
        /// </summary>
        private void SetDefaultUnitSymbol(FormatOptions formatOptions, Parameter parameter)
        {
            try
            {
                IList<ForgeTypeId> validSymbols = FormatOptions.GetValidSymbols(parameter.GetUnitTypeId());
                formatOptions.SetSymbolTypeId(validSymbols[1]);
            }
            catch (Exception)
            {
              
            }
        }

        /// <summary>
        /// Doubles are in Revit internal units, are not rounded, and use the current culture's
        /// format. String storage, and any storage type not listed, gives an empty string.
        /// </summary>
        private string GetParameterValueWithoutFormating(Parameter parameter)
        {
            string parameterValue = string.Empty;
            switch (parameter.StorageType)
            {
                case StorageType.Double:
                    parameterValue = parameter.AsDouble().ToString();
                    break;
                case StorageType.ElementId:
                    parameterValue = parameter.AsElementId().ToString();
                    break;
                case StorageType.Integer:
                    parameterValue = parameter.AsInteger().ToString();
                    break;
            }

            return parameterValue;
        }

        /// <summary>
        /// The first write wins, and "Design Option" with value "-1" is the only case where the
        /// stored value differs from the value passed in.
        /// </summary>
        private void AddParameter(Dictionary<string, RepoVariant> elementParameters, string parameterName, string parameterValue)
        {
            if (!elementParameters.ContainsKey(parameterName))
            {
                // A design option parameter holding an invalid element id is stored as the Main Model.
                if (string.Equals(parameterName, designOptionParameterName) && 
                    string.Equals(parameterValue, invalidElementId))
                {
                    elementParameters.Add(parameterName, RepoVariant.String(mainModelDesignOption));
                    return;
                }
                elementParameters.Add(parameterName, RepoVariant.String(parameterValue));
            }
        }
    }
}
