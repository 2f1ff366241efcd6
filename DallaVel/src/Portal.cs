/*
 * Bindable state for one device slot: the tool it holds, plus flags for syringe, slurry,
 * aspiration, pacing and GUI inflation. Each setter raises a change notification through
 * PropertyChangedBase. The slot with DeviceIndex 0 counts as the placed tool, and its visibility
 * is derived from that and the tool's display name.
 */
namespace DallaVel
{
    class Portal : PropertyChangedBase
    {
        /// <summary>
        /// Plain property with no change notification, even though IsPlacedTool and IsVisible are
        /// derived from it.
        /// </summary>
        public int DeviceIndex { get; set; }
        
        private Tool tool;
        public Tool Tool
        {
            get
            {
                return tool;
            }
            set
            {
                tool = value;
                NotifyPropertyChanged("Tool");
            }
        }

        private bool activeSyringe;
        public bool ActiveSyringe
        {
            get
            {
                return activeSyringe;
            }
            set
            {
                activeSyringe = value;
                NotifyPropertyChanged(() => ActiveSyringe);
            }
        }

        private bool activeSlurry;
        public bool ActiveSlurry
        {
            get
            {
                return activeSlurry;
            }
            set
            {
                activeSlurry = value;
                NotifyPropertyChanged(() => ActiveSlurry);
            }
        }

        private bool aspirating;
        public bool Aspirating
        {
            get
            {
                return aspirating;
            }
            set
            {
                aspirating = value;
                NotifyPropertyChanged(() => Aspirating);
            }
        }

        private bool pacing;
        public bool Pacing
        {
            get
            {
                return pacing;
            }
            set
            {
                pacing = value;
                NotifyPropertyChanged(() => Pacing);
            }
        }

        /// <summary>
        /// The getter is derived from DeviceIndex alone: it is true only for index 0.
        /// </summary>
        public bool IsPlacedTool
        {
            get
            {
                return DeviceIndex == 0;
            }
            set
            {
                isPlacedTool = value;
                NotifyPropertyChanged(() => IsPlacedTool);
            }
        }

        private bool isPlacedTool;

        public bool IsInflatedFromGui
        {
            get
            {
                return isInflatedFromGui;
            }
            set
            {
                isInflatedFromGui = value;
                NotifyPropertyChanged(() => IsInflatedFromGui);
            }
        }

        bool isInflatedFromGui;

        /// <summary>
        /// Visible unless this is the placed-tool slot and its tool's DisplayName is "none". For
        /// example, DeviceIndex 2 is always visible. It has no setter and raises no notification of
        /// its own.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return !IsPlacedTool || (IsPlacedTool && tool.DisplayName != "none");
            }
        }
    }
}
