/*
 * Holds the Office version suffixes and product prefixes that are joined into property names of
 * Results. It also finds which Office versions were detected by reading those properties through
 * reflection.
 */
using System.Collections.Generic;

namespace SbxWizard.Libs.sandbox
{
    public class OfficeConsts 
    {
        /// <summary>
        /// The order here sets the order of the returned versions and of the printed rows.
        /// </summary>
        public static List<string> officeVers = new List<string>() { "2003", "2007", "2010", "2013", "2016", "2019", "2021", "2024", "365" };
        public static List<string> getOneAppInstalledVers(Results instance) {
            List<string> result = new List<string>();
            foreach(string el in officeVers)
            {
                // For "2016" this reads the property MSOffice2016. Each version in officeVers
                // needs a matching Validation property, or GetProperty returns null and the call
                // throws.
                Results.Validation officeAppValidation = (Results.Validation)instance.GetType().GetProperty(MSOffice + el).GetValue(instance, null);
                if (officeAppValidation.Valid)
                {
                    result.Add(el);
                }
            }
            return result;
        }

        public static readonly string MSOffice = "MSOffice";
        public static readonly string MSExcel = "MSExcel";
        public static readonly string MSPpt = "MSPpt";
        public static readonly string MSWord= "MSWord";
        public static readonly string MSPub = "MSPub";
        public static readonly string WPSWps = "WPSWps";
        public static readonly string WPSWpp = "WPSWpp";
        public static readonly string WPSEt = "WPSEt";
    }
}
