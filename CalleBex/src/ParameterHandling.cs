/*
 * Reads and writes Revit element parameters by name and turns loosely formatted text into numbers.
 * Getters look a parameter up on the element, or on its type through the document in Globals.Docu.
 * They return a fallback (null, 0, false or a given default) when the parameter is absent or has
 * the wrong storage type. GetParameterInformationIfExists renders parameters as text for the text
 * and bool getters, and the bool getters compare that text with "True", so they depend on its
 * Yes/No rendering. Setters skip missing or read-only parameters without reporting it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Duct = Autodesk.Revit.DB.Mechanical.Duct;

namespace CalleBex
{
    internal class ParameterHandling
    {
        public static double ConvertAnyStringToDouble(string myString)
        {
            // Dots become commas and everything but digits and commas is removed, so both
            // separators are treated alike and signs, letters and units vanish. For example, "12.5
            // mm" becomes "12,5" and "-3" becomes "3", so the result is never negative. A null
            // string throws here.
            string tempString = Regex.Replace(myString.Replace('.', ','), "[^0-9,]", "");
            string tempString2 = tempString;
            List<int> commaPositionList = new List<int>();
            double myDouble;

            // Records the position of each comma in the cleaned string.
            for (int i = 0; i < tempString.Length; i++)
            {
                if (tempString[i] == ',')
                {
                    commaPositionList.Add(i);
                }
            }

            System.Console.WriteLine(myString);
            System.Console.WriteLine(tempString);

            // When more than one comma remains, every comma after the first is overwritten with
            // '#' and then stripped, keeping the first as the decimal point. For example,
            // "1.234,5" becomes "1,234,5", then "1,234#5", then "1,2345", which is read as 1.2345.
            if (commaPositionList.Count > 1)
            {
                for (int j = 1; j < commaPositionList.Count; j++)
                {
                    char[] charArray = tempString.ToCharArray();
                    charArray[commaPositionList[j]] = '#';
                    tempString = new string(charArray);
                    System.Console.WriteLine(tempString);
                }

                tempString2 = Regex.Replace(tempString, "[^0-9,]", "");
            }

            myDouble = 0;

            // Input with no digits or commas, such as "abc", returns 0. A string reduced to a lone
            // comma reaches double.Parse as "." and throws.
            if (tempString2 == "")
            {
                myDouble = 0;
            }
            else
            {
                // The remaining comma is read as the decimal separator, independent of the current
                // culture.
                myDouble = double.Parse(tempString2.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
            }

            return myDouble;
        }
        public static int ConvertAnyStringToInteger(string myString)
        {
            // Unlike the double version, the comma is kept and handed to int.Parse, so "12.5"
            // becomes "12,5" and throws, as does text with no digits. A string with digits only,
            // such as "Level 3", gives 3, and values beyond int range throw.
            int myInteger = int.Parse(Regex.Replace(myString.Replace('.', ','), "[^0-9,]", ""));

            return myInteger;
        }

        /// <summary>
        /// Returns null when the element has no parameter of that name; otherwise returns its text
        /// from GetParameterInformationIfExists, rendered with the document in Globals.Docu.
        /// </summary>
        public static string GetParameterInformation(Element e, string paramName)
        {
            string informationString = null;
            Parameter paraType = e.LookupParameter(paramName);

            if (paraType != null)
            {
                informationString = GetParameterInformationIfExists(paraType, Globals.Docu);
            }

            return informationString;
        }

        /// <summary>
        /// Reads AsString directly, without the per-storage-type rendering used by
        /// GetParameterInformation.
        /// </summary>
        public static string GetTextParameterInformationSimple(Element e, string paramName)
        {
            string informationString = null;
            Parameter paraType = e.LookupParameter(paramName);

            if (paraType != null)
            {
                informationString = paraType.AsString();
            }

            return informationString;
        }

        public static bool GetBoolParameterInformation(Element e, string paramName)
        {
            bool informationBool = false;


            // True only when the rendered text is exactly "True", which
            // GetParameterInformationIfExists produces for a nonzero Yes/No parameter. A missing
            // parameter or any other text gives false.
            if (GetParameterInformation(e, paramName) == "True")
            {
                informationBool = true;
            }
            else
            {
                informationBool = false;
            }

            return informationBool;
        }

        /// <summary>
        /// The default survives only when the parameter is missing. Any present value other than
        /// "True" yields false, even when the default is true.
        /// </summary>
        public static bool GetBoolParameterInformationByDefault(Element e, string paramName, bool trueByDefault)
        {
            bool informationBool = false;

            if (trueByDefault)
            {
                informationBool = true;
            }
            else
            {
                informationBool = false;
            }

            string parameterInformation = GetParameterInformation(e, paramName);

            if (parameterInformation == "True")
            {
                informationBool = true;
            }
            else if (parameterInformation != null)
            {
                informationBool = false;
            }

            return informationBool;
        }

        /// <summary>
        /// Reads a Yes/No value from the element's type, resolved through Globals.Docu. The default
        /// is kept when the element has no type or the type lacks the parameter, but a present
        /// parameter decides outright.
        /// </summary>
        public static bool GetBoolTypeParameterInformation(Element e, string typeParamName, bool trueByDefault)
        {
            bool informationBool = false;

            if (trueByDefault)
            {
                informationBool = true;
            }
            else
            {
                informationBool = false;
            }


            ElementId eTypeId = e.GetTypeId();


            if (eTypeId != null)
            {
                ElementType eType = Globals.Docu.GetElement(eTypeId) as ElementType;

                if (eType != null)
                {
                    if (eType.LookupParameter(typeParamName) != null)
                    {


                        if (GetParameterInformation(eType, typeParamName) == "True")
                        {
                            informationBool = true;
                        }
                        else
                        {
                            informationBool = false;
                        }
                    }
                }
            }

            return informationBool;
        }

        /// <summary>
        /// Same as GetParameterInformation, but renders with the given document instead of
        /// Globals.Docu.
        /// </summary>
        public static string GetParameterInformation1(Element e, string paramName, Document docu, int i)
        {
            string informationString = null;
            Parameter paraType = e.LookupParameter(paramName);

            if (paraType != null)
            {
                informationString = GetParameterInformationIfExists(paraType, docu);
            }

            return informationString;
        }

        /// <summary>
        /// Returns null when the element has no type, the type is not an ElementType, or the type
        /// lacks the parameter.
        /// </summary>
        public static string GetTypeParameterInformation(Element e, string typeParamName)
        {
            string informationString = null;


            ElementId eTypeId = e.GetTypeId();


            if (eTypeId != null)
            {
                ElementType eType = Globals.Docu.GetElement(eTypeId) as ElementType;

                if (eType != null)
                {
                    Parameter typePara = eType.LookupParameter(typeParamName);

                    if (typePara != null)
                    {
                        informationString = GetParameterInformationIfExists(typePara, Globals.Docu);
                    }
                }
            }

            return informationString;
        }

        public static string GetParameterInformationIfExists(Parameter para, Document docu)
        {

            string label = para.Definition.Name + "\t : ";
            string parameterInformation = string.Empty;

            // Check the storage type and retrieve the information accordingly

            switch (para.StorageType)
            {
                case StorageType.Double:
                    // AsValueString gives the display text with units as formatted in the
                    // document, not the internal-unit number.
                    parameterInformation = para.AsValueString();
                    break;
                case StorageType.ElementId:
                    // Non-negative ids are resolved to the referenced element's name; negative
                    // ids, such as the invalid id -1, are returned as their number.
                    ElementId id = para.AsElementId();
                    if (id.Value >= 0)
                    {
                        parameterInformation = docu.GetElement(id).Name;
                    }
                    else
                    {
                        parameterInformation = id.Value.ToString();
                    }
                    break;
                case StorageType.Integer:
                    // Yes/No parameters render as "True" or "False" so the bool getters can
                    // compare text; other integers render as their number.
                    if (para.Definition.GetDataType() == SpecTypeId.Boolean.YesNo)
                    {
                        if (para.AsInteger() == 0)
                        {
                            parameterInformation = "False";
                        }
                        else
                        {
                            parameterInformation = "True";
                        }
                    }
                    else
                    {
                        parameterInformation = para.AsInteger().ToString();
                    }
                    break;
                case StorageType.String:
                    parameterInformation = para.AsString();
                    break;
                default:
                    // Storage types with no branch here, such as None, return a fixed text instead
                    // of null.
                    parameterInformation = "Unexposed parameter.";
                    break;
            }

            return parameterInformation;
        }

        //neu, legt double direkt zurück
        public static double GetDoubleParameterInformationNew(Parameter para)
        {
            double wert = 0.0;

            // Check the storage type and retrieve the information accordingly
            if (para.StorageType == StorageType.Double)
            {
                // The raw value is in Revit internal units; non-double parameters leave it at 0,
                // although the unit lookup below still runs.
                wert = para.AsDouble();
            }

            //maybe unnecessary here, because expected to be storageType double
            double convertInternalUnitsAreasFloor = 1;

            // The lowercased unit type id is matched on the unit name after its colon. The colon
            // keeps ":meters" from matching ":millimeters" or ":centimeters", so at most one
            // branch applies. Units outside these five keep factor 1 and return the internal
            // value.
            var unitType = para.GetUnitTypeId().TypeId.ToString().ToLower();

            if (unitType.Contains(":millimeters"))
            {
                // The factor is one internal unit expressed in the target unit, so a length of 1
                // ft shown in millimetres gives 1 × 304.8 = 304.8.
                convertInternalUnitsAreasFloor = UnitUtils.ConvertFromInternalUnits(1, UnitTypeId.Millimeters);
            }

            if (unitType.Contains(":meters"))
            {
                convertInternalUnitsAreasFloor = UnitUtils.ConvertFromInternalUnits(1, UnitTypeId.Meters);
            }

            if (unitType.Contains(":centimeters"))
            {
                convertInternalUnitsAreasFloor = UnitUtils.ConvertFromInternalUnits(1, UnitTypeId.Centimeters);
            }

            if (unitType.Contains(":squaremeters"))
            {
                convertInternalUnitsAreasFloor = UnitUtils.ConvertFromInternalUnits(1, UnitTypeId.SquareMeters);
            }

            if (unitType.Contains(":cubicmeters"))
            {
                convertInternalUnitsAreasFloor = UnitUtils.ConvertFromInternalUnits(1, UnitTypeId.CubicMeters);
            }

            wert *= convertInternalUnitsAreasFloor;

            return wert;
        }

        public static double GetDoubleParameterInformationSimple(Parameter para)
        {
            double returnValue = 0.0;

            // Check the storage type and retrieve the information accordingly
            if (para.StorageType == StorageType.Double)
            {
                // Returns the internal-unit value unconverted, or 0 for non-double parameters.
                returnValue = para.AsDouble();
            }

            return returnValue;
        }

        public static double GetDoubleParameterInformationSimpleFromElement(Element element, string paramName)
        {
            double returnValue = 0.0;

            // Get the parameter by name
            Parameter parameter = element.LookupParameter(paramName);

            // Check if the parameter exists and is of type double
            if (parameter != null && parameter.StorageType == StorageType.Double)
            {
                // A missing parameter and non-double storage both give 0, the same as a stored
                // zero.
                returnValue = parameter.AsDouble();
            }

            return returnValue;
        }

        public static int GetIntegerParameterInformation(Element e, string paramName)
        {
            int returnValue = 0;

            // Get the parameter by name
            Parameter parameter = e.LookupParameter(paramName);

            // Check if the parameter exists and is of type int
            if (parameter != null && parameter.StorageType == StorageType.Integer)
            {
                // Yes/No parameters are stored as integers, so they come back here as 0 or 1.
                returnValue = parameter.AsInteger();
            }

            return returnValue;
        }

        public static int GetIntegerTypeParameterInformation(Element e, string paramName)
        {
            int returnValue = 0;

            ElementId eTypeId = e.GetTypeId();

            if (eTypeId != null)
            {
                // Looked up as Element rather than ElementType, so any element returned for the
                // type id is searched for the parameter.
                Element eType = Globals.Docu.GetElement(eTypeId);

                if (eType != null)
                {
                    // Get the parameter by name
                    Parameter parameter = eType.LookupParameter(paramName);

                    // Check if the parameter exists and is of type int
                    if (parameter != null && parameter.StorageType == StorageType.Integer)
                    {
                        returnValue = parameter.AsInteger();
                    }
                }
            }

            return returnValue;
        }

        //sets
        public static void SetStringParameter(Element e, string paramName, string paramValue)
        {

            // A null name is ignored, and a null or empty value writes an empty string. Missing or
            // read-only parameters are skipped silently, and like every setter here this needs an
            // open Revit transaction.
            if (paramName != null)
            {
                Parameter paraType = e.LookupParameter(paramName);


                if (paraType != null)
                {
                    if (paramValue != null && paramValue != string.Empty)
                    {
                        if (paraType.IsReadOnly == false)
                        {
                            paraType.Set(paramValue);
                        }
                    }
                    else
                    {
                        if (paraType.IsReadOnly == false)
                        {
                            paraType.Set("");
                        }
                    }
                }
            }
        }

        public static void SetDoubleParameter(Element e, string paramName, double paramValue)
        {

            if (paramName != null)
            {
                Parameter paraType = e.LookupParameter(paramName);


                if (paraType != null)
                {
                    //note: does not compare StorageType.Double, expects it to be
                    if (paraType.IsReadOnly == false)
                    {
                        // Set(double) takes the value in Revit internal units, so callers must
                        // convert first, for example to feet for lengths.
                        paraType.Set(paramValue);
                    }
                }
            }
        }

        public static void SetBoolParameter(Element e, string paramName, bool paramValue)
        {

            if (paramName != null)
            {
                Parameter paraType = e.LookupParameter(paramName);


                if (paraType != null)
                {
                    //note: does not compare StorageType.Integer, expects it to be
                    if (paraType.IsReadOnly == false)
                    {
                        // Writes 1 or 0, matching how Yes/No parameters are stored.
                        if (paramValue == true)
                        {
                            paraType.Set(1);
                        }
                        else
                        {
                            paraType.Set(0);
                        }
                    }
                }
            }
        }

        // Type Params

        public static void SetStringTypeParameter(Element e, string typeParamName, string typeParamValue)
        {
            // Changes the type parameter, so every element of that type sees the new value. Unlike
            // SetStringParameter, a null value leaves the parameter unchanged, while an empty
            // string is written.
            if (typeParamName != null)
            {
                ElementId eTypeId = e.GetTypeId();


                if (eTypeId != null)
                {
                    ElementType eType = Globals.Docu.GetElement(eTypeId) as ElementType;

                    if (eType != null)
                    {
                        Parameter paraType = eType.LookupParameter(typeParamName);

                        if (paraType != null && typeParamValue != null)
                        {

                            if (paraType.IsReadOnly == false)
                            {
                                paraType.Set(typeParamValue);
                            }

                        }

                    }
                }
            }
        }

        public static void SetBoolTypeParameter(Element e, string typeParamName, bool typeParamValue)
        {
            if (typeParamName != null)
            {
                ElementId eTypeId = e.GetTypeId();


                if (eTypeId != null)
                {
                    ElementType eType = Globals.Docu.GetElement(eTypeId) as ElementType;

                    if (eType != null)
                    {
                        Parameter paraType = eType.LookupParameter(typeParamName);

                        if (paraType != null)
                        {

                            if (paraType.IsReadOnly == false)
                            {
                                // Writes 1 or 0 on the type, which affects all of its instances;
                                // missing or read-only type parameters are skipped.
                                if (typeParamValue == true)
                                {
                                    paraType.Set(1);
                                }
                                else
                                {
                                    paraType.Set(0);
                                }
                            }

                        }
                    }
                }
            }
        }
    }
}
