/*
 * Maps vehicle classification id strings to localized vehicle-type descriptions. The table is
 * filled when an instance is created, so every description is looked up once through
 * SharedInfo.GetStringResource and then reused by Convert. Several ids share one description, and
 * any id missing from the table yields the not-recognised text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sld4Configurator.Classes.Converters
{
    public class ClassificationToDescription
    {
        /// <summary>
        /// Map from classification value to description.
        /// </summary>
        private Dictionary<string, string> mapping = new Dictionary<string, string>()
        {
            { "6", SharedInfo.GetStringResource("loc_Unknown") },
            { "10", SharedInfo.GetStringResource("loc_Motorbike") },
            { "7", SharedInfo.GetStringResource("loc_Car") },
            { "11", SharedInfo.GetStringResource("loc_Van") },
            { "2", SharedInfo.GetStringResource("loc_CarTrailer") },
            { "3", SharedInfo.GetStringResource("loc_Truck") },
            { "8", SharedInfo.GetStringResource("loc_TruckTrailer") },
            { "9", SharedInfo.GetStringResource("loc_Articulated") },
            { "5", SharedInfo.GetStringResource("loc_Bus") },
            { "1", SharedInfo.GetStringResource("loc_SmallVehicle") },
            { "4", SharedInfo.GetStringResource("loc_Articulated") },
            { "32", SharedInfo.GetStringResource("loc_SmallVehicle") },
            { "33", SharedInfo.GetStringResource("loc_LargeVehicle") },
        };

        /// <summary>
        /// The id must not be null, because Dictionary.ContainsKey throws ArgumentNullException on
        /// a null key. A known id whose resource was missing still returns the empty string stored
        /// at construction.
        /// </summary>
        public string Convert(string classificationId)
        {
            if (!this.mapping.ContainsKey(classificationId))
            {
                return SharedInfo.GetStringResource("loc_NotRecognised");
            }
            // For example, both "9" and "4" return the same articulated text.
            return this.mapping[classificationId];
        }
    }
}
