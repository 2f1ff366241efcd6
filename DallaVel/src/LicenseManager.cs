using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Web.Script.Serialization;

using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace DallaVel
{
    //this class will take in a moduleID, exerciseIDs, and check for
    //licensing information.
    //given that information, it will decided if a user can do a given
    //module
    public class MainQueryResponse
    {
        /// <summary>
        /// Set by queryLicense; when false, er is filled and lr is null, and when true the reverse.
        /// </summary>
        public bool isOk;//this is to be used by client
        public LicenseResponse lr { get; set; }
        public ErrorResponse er { get; set; }
    }
    public class MainLicenseQuery
    {
        public string name { get; set; }
        public string value { get; set; }
        public List<FeatureQuery> features { get; set; }
    }

    public class FeatureQuery{
        public string name {get; set;}
        public string value {get; set;}
    }

    public class ErrorResponse
    {
        public string error { get; set; }
        public string error_file { get; set; }
        public int error_offset { get; set; }
    }
    public class LicenseResponse
    {
        public List<ModuleResponse> response { get; set; }
    }

    public class ModuleResponse
    {
        /// <summary>
        /// A plain field, not a property; it is still filled from JSON by the serializer.
        /// </summary>
        public List<FeatureResponse> features;
        public bool expired { get; set; }
        public string name { get; set; }
        public int remainingDays { get; set; }
        public bool valid { get; set; }
        public string value { get; set; }
    }

    public class FeatureResponse
    {
        public bool expired { get; set; }
        public string name { get; set; }
        public int remainingDays { get; set; }
        public bool valid { get; set; }
        public string value { get; set; }
    }

    public class LicenseQueryResult
    {
        public bool Result { get; set; }
        public string Info { get; set; }
        public string InfoShort { get; set; }
    }

    /// <summary>
    /// Process-wide singleton caching per-exercise and radiation-safety license flags from the
    /// launcher's answer.
    /// </summary>
    class LicenseManager
    {
        private bool isInit { get; set; }

        private Dictionary<int, bool> exerciseLicenseDict { get; set; }
        private static LicenseManager _instance;

        private bool hasRadSafLicense;
        public delegate void LicenseUpdatedDelegate();
        public event LicenseUpdatedDelegate LicenseUpdatedEvent;
        
        /// <summary>
        /// Lazy creation without locking, so it is meant to be called from one thread.
        /// </summary>
        public static LicenseManager Instance()
        {
            if (_instance == null)
            {
                _instance = new LicenseManager();
            }
            return _instance;
        }
        
        private LicenseManager()
        {
            this.isInit = false;
            this.hasRadSafLicense = false;
            this.exerciseLicenseDict = new Dictionary<int,bool>();
        }
        
        /// <summary>
        /// Seeds every exercise id of the module as unlicensed; with no exercise list, isInit stays
        /// false and every later query fails.
        /// </summary>
        public void setup(Scenario scenario)
        {
            List<ExerciseInfo> eis = VistPackageInfo.Instance().getExercisesForModule(scenario.getModuleId());
            //exercise given an id, but no license is not valid                                                                                                                                                                                             
            if (eis == null)
            {
                return;
            }

            foreach (ExerciseInfo ei in eis)
            {
                // Exercise ids must parse as ints or this throws.
                int id = int.Parse(ei.ExerciseId);
                this.exerciseLicenseDict[id] = false;
            }

            //all cases defaults to have no license
            this.isInit = true;
        }

        //query for a license, gets the individual licenses for exists
        public bool hasLicenseForExercise(int exerciseId)
        {
            // Ids never seeded or reported count as unlicensed.
            if (!exerciseLicenseDict.ContainsKey(exerciseId))
            {
                return false;
            }
            return exerciseLicenseDict[exerciseId];
        }
        public bool hasLicenseForRadiationSafety()
        {
            
            return this.hasRadSafLicense;
        }

        //this function will update the hasLicense value for the exercise
        //and also radSaf.
        //return true if license check was successful, false if unsuccessful
        public LicenseQueryResult updateLicenses(Scenario scx)
        {
            // Setup happens only once, so a later scenario with another module keeps the first
            // module's ids.
            if (!this.isInit)
            {
                this.setup(scx);
            }
            // Cleared first so any failure below leaves radiation safety unlicensed.
            this.hasRadSafLicense = false;
            LicenseQueryResult lqr = new LicenseQueryResult();

            MainQueryResponse mqr = this.queryLicense();

            if (!mqr.isOk)
            {
                lqr.Result = false;
                lqr.Info = mqr.er.error;
                lqr.InfoShort = "Failed license query";
                
                return lqr;
            }
            // Only the first module entry is read; an empty response list throws here.
            ModuleResponse mr = mqr.lr.response[0];
            if (!mr.valid)
            {
                this.clearExceriseLicenses();

                lqr.Result = false;
                lqr.Info = "No valid license for module Laerdal found.";
                lqr.InfoShort = "No valid license";
                return lqr;
            }

            // Each "case" feature value must parse as an int; ids the launcher adds that were not
            // seeded are added too.
            List<FeatureResponse> fs = mr.features.Where(f => f.name.CompareTo("case") == 0).ToList();
            this.addLicensInfoToCaseCollection(fs);
            ///should only be one or zero, it is at earlier in parsing code
            FeatureResponse fr = mr.features.Find(f => f.name.CompareTo("radiation_safety") == 0);
            if (fr != null)
            {
                this.hasRadSafLicense = fr.valid;
            }
            // Throws if no listener is attached, because the event is raised without a null check.
            this.LicenseUpdatedEvent();//update the listeners, UI stuff that should be updated
            lqr.Result = true;
            lqr.InfoShort = "Ok";
            lqr.Info = "OkOk";
            return lqr;
            
        }

        /// <summary>
        /// Keeps the keys but sets all to false, so the next query still asks for the same cases.
        /// </summary>
        private void clearExceriseLicenses()
        {
            //this function is called when licenses query was successfully made, but
            //no license for laerdal was found, will clear out all possible licenses
            //in order to avoid user mis-priced into doing a license that they have not
            //paid for
            List<int> keys = new List<int>(this.exerciseLicenseDict.Keys);
            foreach (int key in keys)
            {
                this.exerciseLicenseDict[key] = false;
            }
        }

        private void addLicensInfoToCaseCollection(List<FeatureResponse> frs)
        {
            foreach (FeatureResponse fr in frs)
            {
                int exerciseId = int.Parse(fr.value);
                this.exerciseLicenseDict[exerciseId] = fr.valid;
            }
        }


        //interface with the laerdal license query program
        
        private MainLicenseQuery createJSONQueryObject()
        {
            MainLicenseQuery mlq = new MainLicenseQuery();
            mlq.name = "module";
            mlq.value = "laerdal";
            mlq.features = new List<FeatureQuery>();

            FeatureQuery radSafQ = new FeatureQuery(); 
            radSafQ.name = "radiation_safety";
            radSafQ.value = "1.0";
            mlq.features.Add(radSafQ);
            
            FeatureQuery moduleVersionQuery = new FeatureQuery(); 
            moduleVersionQuery.name = "module_version";
            moduleVersionQuery.value = "*";
            mlq.features.Add(moduleVersionQuery);

            foreach (int ei in this.exerciseLicenseDict.Keys)
            {
                FeatureQuery fq = new FeatureQuery();
                fq.name = "case";
                fq.value = ei.ToString();

                mlq.features.Add(fq);
            }

            return mlq;

        }



        private MainQueryResponse queryLicense()
        {
            MainQueryResponse mqr = new MainQueryResponse();
            // Guards against a query before setup succeeded; the launcher would otherwise be asked
            // for no cases.
            if (!this.isInit)
            {
                mqr.isOk = false;
                ErrorResponse er = new ErrorResponse();
                er.error = "License manager not correctly setup";
                mqr.er = er;
                return mqr;
            }
            Process proc = new Process();
            string args = @"query";
            MainLicenseQuery query = this.createJSONQueryObject();
            JavaScriptSerializer jss = new JavaScriptSerializer();
            string jsonQuery = jss.Serialize(query);

            try
            {
                //unfortunately, this the Process/Start info has to be done like this, otherwise the
                //properties has to be set before the start method is called, so this, is how it has to be done
                ProcessStartInfo psi = new ProcessStartInfo(VistPackageInfo.Instance().getPackageLocation() + @"\bin\Launcher.exe", args);
                psi.WorkingDirectory = VistPackageInfo.Instance().getPackageLocation();
                psi.UseShellExecute = false;
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = true;
                proc.StartInfo = psi;
                proc.Start(); //result ignored
            }
            catch (Exception)
            {
                mqr.isOk = false;
                mqr.er = new ErrorResponse();
                mqr.er.error = "Failed to query license with launcher.";
                return mqr;
            }
            proc.StandardInput.WriteLine(jsonQuery);
            // Closing stdin signals the end of the query; without it the launcher may wait and
            // ReadToEnd would never return.
            proc.StandardInput.Close();

            //wait for licenser to return with license
            //here we assume that the licenser was able to query the server
            //and output a good license

            string result = proc.StandardOutput.ReadToEnd();

            //now we have a license info, either a license for scenarios or an error


            if (result.Contains("error") && result.Contains("error_file") && result.Contains("error_offset"))
            {
                mqr.isOk = false;
                mqr.er = jss.Deserialize<ErrorResponse>(result);

            }
            else
            {
                mqr.isOk = true; 
                mqr.lr = jss.Deserialize<LicenseResponse>(result);
            }
            return mqr;
        }


    }
}
