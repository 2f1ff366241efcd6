/*
 * Builds the list of selectable cases for the current scenario's module and tracks which of them
 * are licensed. SetupParameters must run first: it clears caseItems and fills it with either the
 * single case the scenario forces or every exercise of the module, and caches the count. Each row
 * starts unlicensed. updateCaseCollectionData later asks LicenseManager about each row's numeric
 * ExerciseId and raises one change notice for the collection. licenseForCase and caseIdFromIndex
 * look rows up by their position in caseItems.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.ComponentModel;
using RSI_client;


namespace DallaVel
{
    /// <summary>
    /// One selectable row; its text properties read straight through exerciseInfo, so that must be
    /// set before any of them is read.
    /// </summary>
    public class CaseInfo 
    {
        public ExerciseInfo exerciseInfo { get; set; }

        
        /// <summary>
        /// Stays false until updateCaseCollectionData copies in LicenseManager's answer for this
        /// exercise.
        /// </summary>
        public bool LicenseOk { get; set; }

        public string Name
        {
            get
            {
                return exerciseInfo.Name;
            }
        }

        public string ExerciseId
        {
            get
            {
                return exerciseInfo.ExerciseId;
            }
        }
        public string Description
        {
            get
            {
                return exerciseInfo.Description;
            }
        }
    }

    class CaseSelectorModel : PropertyChangedBase
    {
        public ObservableCollection<CaseInfo> caseItems { get; set; }
        private VistPackageInfo vpi; //VistPackage info is a singleton
        /// <summary>
        /// Count as of the last SetupParameters call; later edits to caseItems do not change it.
        /// </summary>
        private int nrOfCases;

        private Scenario CurrentScenario;



        public CaseSelectorModel()
        {
            caseItems = new ObservableCollection<CaseInfo>();
            vpi = VistPackageInfo.Instance();
        }

        public void SetupParameters(Scenario scenario)
        {
            // Clearing first makes a repeated call replace the rows instead of appending to them.
            caseItems.Clear();
            CurrentScenario = scenario;
            String currentModuleId = CurrentScenario.getModuleId();
            // A forced case yields exactly one row; otherwise there is one row per exercise the
            // module returns.
            if (CurrentScenario.ForceSpecificCase())
            {

                CaseInfo tempCaseInfo = new CaseInfo();
               
                tempCaseInfo.exerciseInfo = vpi.getExerciseFromModule(currentModuleId, CurrentScenario.getSpecificCaseId());
                
                if (tempCaseInfo.exerciseInfo == null)
                {
                    // Thrown after the clear, so caseItems is left empty.
                    throw new SetupParametersException("Could not get exercise info from module. (Do you have a prototype installed?)", "Missing exercise info");
                }
                tempCaseInfo.LicenseOk = false;

                caseItems.Add(tempCaseInfo);
            }
            else
            {
                List<ExerciseInfo> exerciseInfoList = vpi.getExercisesForModule(currentModuleId);
                if (exerciseInfoList == null)
                {
                    throw new SetupParametersException("Could not get exercise info from module. (Do you have a prototype installed?)", "Missing exercise info");
                }

                foreach (ExerciseInfo exerciseInfo in exerciseInfoList)
                {
                    CaseInfo tempCaseInfo = new CaseInfo();
                    tempCaseInfo.exerciseInfo = exerciseInfo;
                    tempCaseInfo.LicenseOk = false;
                    caseItems.Add(tempCaseInfo);

                }

                
            }
            nrOfCases = caseItems.Count;

        }

        public int getNrOfCases()
        {
            return nrOfCases;
        }

        public int caseIdFromIndex(int caseIdx)
        {
            // ExerciseId must be a decimal integer string, e.g. "12" gives 12; a non-numeric id or
            // an index outside the list throws.
            return int.Parse(caseItems[caseIdx].exerciseInfo.ExerciseId);
        }


        public bool licenseForCase(int caseIdx)
        {
            // Both bounds are checked, so -1 (no row chosen) is refused like any other index
            // outside the list.
            if (caseIdx < 0 || caseIdx >= caseItems.Count)
            {
                Logger.Instance().error("Case idx " + caseIdx + " outside of caseItems");
                return false;
            }

            // LicenseManager answers false for any id it holds no entry for.
            return LicenseManager.Instance().hasLicenseForExercise(caseIdFromIndex(caseIdx));
        }

        public bool updateCaseCollectionData()
        {


            foreach (CaseInfo ci in caseItems)
            {
                // Rows are updated in place; an exercise absent from the license data gets false.
                ci.LicenseOk = LicenseManager.Instance().hasLicenseForExercise(int.Parse(ci.ExerciseId));
            }

            // CaseInfo raises no change events of its own, so this one notice is the only signal
            // that any LicenseOk value changed.
            NotifyPropertyChanged("caseItems");

            // Always true; a parse failure throws instead of returning false.
            return true;
        }

    }
}
