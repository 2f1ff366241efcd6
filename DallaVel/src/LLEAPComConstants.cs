/*
 * Holds the names and values shared with the simulator link: app event names, user-defined
 * variable names, status strings and device ids. The per-tool variable names are built by putting
 * a tool prefix before a base name, so t2RollName() returns "t2" + "Roll" = "t2Roll". The wrapper
 * methods only fix the prefix, and the four generic builders take any prefix. There is no t4 set
 * of names.
 */
namespace DallaVel
{
    public static class LLEAPComConstants
    {
        public const string PauseSimulationAppEventName = "Pause Simulation";
        public const string StartSimulationAppEventName = "Start Simulation";

        public const string HeartBeatUDVName = "SDKAppHeartbeatStr";

        /// <summary>
        /// Booleans are carried as these lowercase strings rather than as bool values.
        /// </summary>
        public const string TRUESTR = "true";
        public const string FALSESTR = "false";
        public const string AppStatusUDVName = "SDKAppStatusStr";
        public const string TrackerServerVersion = "trackerServerVersion";

        /// <summary>
        /// Values written under AppStatusUDVName; the two error strings name the device whose
        /// connection failed.
        /// </summary>
        public const string AppStatusUndefined = "Status Undefined";
        public const string AppStatusOk = "Status Ok";
        public const string AppStatusTrackerError = "Musb Tracker connection error";
        public const string AppStatusPressureDeviceError = "Musb Pressure device connection error";



        /// <summary>
        /// Base names, which are never used alone; a tool prefix always goes in front.
        /// </summary>
        public const string SMInsertDepthName = "InsertDepth";
        public const string SMRollName = "Roll";
        public const string SMMinToolSizeName = "MinToolSize";
        public const string SMMaxToolSizeName = "MaxToolSize";

        public static string t1InsertDepthName() { return insertDepthName(SMT1Prefix); }
        public static string t2InsertDepthName() { return insertDepthName(SMT2Prefix); }
        public static string t3InsertDepthName() { return insertDepthName(SMT3Prefix); }
        public static string t5InsertDepthName() { return insertDepthName(SMT5Prefix); }

        public static string t1RollName() { return rollName(SMT1Prefix); }
        public static string t2RollName() { return rollName(SMT2Prefix); }
        public static string t3RollName() { return rollName(SMT3Prefix); }
        public static string t5RollName() { return rollName(SMT5Prefix); }

        public static string t1MinToolSizeName() { return minToolSizeName(SMT1Prefix); }
        public static string t2MinToolSizeName() { return minToolSizeName(SMT2Prefix); }
        public static string t3MinToolSizeName() { return minToolSizeName(SMT3Prefix); }
        public static string t5MinToolSizeName() { return minToolSizeName(SMT5Prefix); }

        public static string t1MaxToolSizeName() { return maxToolSizeName(SMT1Prefix); }
        public static string t2MaxToolSizeName() { return maxToolSizeName(SMT2Prefix); }
        public static string t3MaxToolSizeName() { return maxToolSizeName(SMT3Prefix); }
        public static string t5MaxToolSizeName() { return maxToolSizeName(SMT5Prefix); }

        private const string SMUdvPostFix = "";
        /// <summary>
        /// Passed to the generic builders below; a new tool needs a prefix plus four wrappers.
        /// </summary>
        public const string SMT1Prefix = "t1";
        public const string SMT2Prefix = "t2";
        public const string SMT3Prefix = "t3";
        public const string SMT5Prefix = "t5";


        /// <summary>
        /// + binds tighter than ??, so the concatenation is never null and ?? never applies; a null
        /// prefix gives just "InsertDepth".
        /// </summary>
        public static string insertDepthName(string prefix) { return prefix + SMInsertDepthName ?? ""; }

        public static string rollName(string prefix) { return prefix + SMRollName ?? ""; }

        public static string minToolSizeName(string prefix) { return prefix + SMMinToolSizeName ?? ""; }

        public static string maxToolSizeName(string prefix) { return prefix + SMMaxToolSizeName ?? ""; }

        public const string BallonPressureLFName = "balloonPressureLeftFemoral";

        public const string BallonPressureLFFromUIName = "balloonPressureLeftFemoralIsSetFromUI";

        /// <summary>
        /// Numeric device ids; the tracker ids skip 4, and the pressure device uses 7.
        /// </summary>
        public const int OUTER_TRACKER_ID = 1;
        public const int MIDDLE_TRACKER_ID = 2;
        public const int INNER_TRACKER_ID = 3;
        public const int SINGLE_TRACKER_ID = 5;
        public const int PRESSURE_DEVICE_ID = 7;


    }

}
