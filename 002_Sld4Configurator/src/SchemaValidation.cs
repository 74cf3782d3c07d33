using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace Sld4Configurator
{
    /// <summary>
    /// Handles validation of SLD4 configuration schema with the supplied XML file.
    /// </summary>
    public static class SchemaValidation
    {
        /// <summary>
        /// Validate passed Xml against the SLD4 schema.
        /// </summary>
        /// <param name="schemaPath"> The location of the Xml containing the configuration for the SLD4.</param>
        /// <returns>Returns true if validation is successful, false if not.</returns>
        /// <remarks>Reading stops at the first validation warning or error.</remarks>
        public static bool ValidateSchema(string schemaPath)
        {
            // A missing file fails validation without touching the schema or the flag.
            if (!File.Exists(schemaPath))
            {
                return false;
            }

            // The flag is static and shared by every call, so it must be reset before each run; a
            // failure from an earlier file would otherwise stick.
            validXML = true;
            try
            {
                //initialise the schema set and load the SLD4Schema.xsd file
                var schemaSet = new XmlSchemaSet();
                // The schema path is relative, so it resolves against the process working
                // directory, not against the validated file.
                schemaSet.Add("SLD4", "SLD4Schema.xsd");

                //set up the settings for the Xml reader
                var readerSettings = new XmlReaderSettings();
                readerSettings.ValidationType = ValidationType.Schema;
                // Warnings count as failures too, because the callback clears the flag for every
                // event it receives.
                readerSettings.ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings;
                readerSettings.Schemas = schemaSet;
                readerSettings.ValidationEventHandler += ValidationCallBack;

                //instantiate the Xml reader with the required settings
                using (var reader = XmlReader.Create(schemaPath, readerSettings))
                {
                    //Iterate through the reader, validating it against the assigned schema
                    while (reader.Read() && validXML)
                    {
                    }

                    // On a validation failure the loop stops early, so the rest of the document is
                    // never read.
                    reader.Close();
                    return validXML;
                }
            }
            catch (XmlException)
            {
                // Malformed XML is reported as invalid rather than thrown to the caller.
                return false;
            }
        }

        /// <summary>
        /// Marks the validation as failed when the Xml validator reports a warning or error.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        private static void ValidationCallBack(object sender, ValidationEventArgs e)
        {
            // Any event, warning or error, ends the read loop in ValidateSchema.
            validXML = false;
        }

        private static volatile bool validXML;
    }
}
