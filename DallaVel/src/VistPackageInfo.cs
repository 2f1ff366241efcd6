/*
 * Locates an installed package folder and loads its generate_package.xml into a table of exercises
 * grouped by module, reached through a lazily created single instance. The folder name is built
 * from either the release constants or the prototype prefix and suffix, and switching between them
 * reloads the table.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace DallaVel
{
    public class VistPackageInfo
    {
        private string VIST_LOCATION = "C:\\Program Files (x86)\\Evdarel AB\\Packages\\";
        private string MODULE = "laerdal_";
        private string VERSION = "3";
        private string PROTOTYPE_PREFIX = "Prototype_";
        private string PROTOTYPE_SUFFIX = "3_0_0p2_2";
        private string PACKAGE_FILE = "generate_package.xml";


        private bool usePrototype = false;

        private Dictionary<string, List<ExerciseInfo>> moduleExercises = new Dictionary<string, List<ExerciseInfo>>();

        private static VistPackageInfo _instance;

        private VistPackageInfo()
        {
            moduleExercises = new Dictionary<string, List<ExerciseInfo>>();
            parsePackageXml();
        }

        public static VistPackageInfo Instance()
        {
            if (_instance == null)
            {
                _instance = new VistPackageInfo();
            }

            return _instance;
        }

        public string getPackageName()
        {
            // With usePrototype false the name is MODULE followed by VERSION; with it true,
            // PROTOTYPE_PREFIX, MODULE and PROTOTYPE_SUFFIX are joined in that order.
            if (!usePrototype)
            {
                return MODULE + VERSION;
            }
            else
            {
                return PROTOTYPE_PREFIX + MODULE + PROTOTYPE_SUFFIX;
            }
        }

        public string getPackageLocation()
        {
            return VIST_LOCATION + getPackageName();
        }

        public void setUsePrototype(bool up)
        {
            this.usePrototype = up;
            this.parsePackageXml();
        }
        public bool getUsePrototype()
        {
            return this.usePrototype;
        }

        public void setPrototypeSuffix(string pts)
        {
            // Nothing is reparsed here; the table only follows a new suffix after the next
            // setUsePrototype call.
            this.PROTOTYPE_SUFFIX = pts;
        }

        public string getPrototypeSuffix()
        {
            return this.PROTOTYPE_SUFFIX;
        }

        public List<ExerciseInfo> getExercisesForModule(string module)
        {
            // A module with no exercises gives null, not an empty list, and the stored list itself
            // is returned, so changes to it alter the table.
            if (!moduleExercises.ContainsKey(module))
                return null;
            return moduleExercises[module];
        }

        public ExerciseInfo getExerciseFromModule(string module, string ExerciseId)
        {
            if (!moduleExercises.ContainsKey(module))
                return null;

            return moduleExercises[module].Find(ex => ex.ExerciseId == ExerciseId);
        }

        private void parsePackageXml()
        {
            // A missing file leaves the table as it was, so after a switch to an absent package
            // the previous package's exercises stay in place.
            if (!File.Exists(getPackageLocation() + "\\" + PACKAGE_FILE))
                return;

            moduleExercises.Clear();

            XmlDocument doc = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities referenced by the
            // file.
            doc.XmlResolver = null;
            doc.Load(getPackageLocation() + "\\" + PACKAGE_FILE);
            XmlNodeList exercises = doc.GetElementsByTagName("exercise");

            foreach (XmlNode exNode in exercises)
            {
                ExerciseInfo ex = new ExerciseInfo();
                // Each exercise element needs module, id, name and level attributes and a
                // description child; if one is absent the lookup gives null and this read throws.
                ex.Module = exNode.Attributes["module"].Value;
                ex.ExerciseId = exNode.Attributes["id"].Value;
                ex.Name = exNode.Attributes["name"].Value;
                ex.Level = exNode.Attributes["level"].Value;
                ex.Description = exNode["description"].InnerXml;
                if (moduleExercises.ContainsKey(ex.Module))
                {
                    moduleExercises[ex.Module].Add(ex);
                }
                else
                {
                    moduleExercises.Add(ex.Module, new List<ExerciseInfo>());
                    moduleExercises[ex.Module].Add(ex);
                }
            }
        }
    }
}
