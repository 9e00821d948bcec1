using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;

namespace SbxWizard.Libs.sandbox
{
    public class ResultReflection
    {
        public Results MyResults { get; set; }

        public ResultReflection(Results myresults)
        {
            MyResults = myresults;
        }
        
        public List<Results.Validation>  AllValidations 
        {
            get
            {
                try
                {
                    return MyResults.GetType().GetProperties()
                        .Where(prop => prop.GetValue(MyResults, null) != null && prop.GetValue(MyResults, null) is Results.Validation)
                        .Select(prop => (Results.Validation)prop.GetValue(MyResults, null))
                        .ToList();
                }
                catch (Exception)
                { return new List<Results.Validation>(); }
            }
        }

        public List<Results.Validation> Softwares
        {
            get
            {
                try
                {
                    return AllValidations.Where(v => ((v.category & Results.Category.Software)>0))
                                 .Where(v => (v.category & Results.Category.OfficeApp) == 0).ToList();
                }
                catch (Exception)
                { return new List<Results.Validation>(); }

            }
        }

        public List<Results.Validation> AllSoftwares
        {
            get
            {
                try
                {
                    List<Results.Validation> retValues = Softwares;
                    foreach (Results.Validation v in retValues)
                    {
                        String keyWord = "Office";
                        if (v.Value.Contains(keyWord))
                        {
                            v.Valid = true;
                        }
                    }

                    return retValues;
                }
                catch (Exception)
                { return new List<Results.Validation>(); }
            }

        }
    }
}
