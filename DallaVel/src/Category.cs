/*
 * Holds a category's description, the tool to show for it, and whether it is selected. Setting
 * ShowTool or Selected raises a change notification through the inherited NotifyPropertyChanged,
 * so bound views refresh.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel;

namespace DallaVel
{
    class Category : PropertyChangedBase
    {
        /// <summary>
        /// Description raises no notification, so a binding won't see later changes to it.
        /// </summary>
        public String Description { get; set; }

        private Tool showTool;
        public Tool ShowTool
        {
            get
            {
                return showTool;
            }
            set
            {
                showTool = value;
                NotifyPropertyChanged(() => this.ShowTool);
            }
        }

        private bool selected;
        public bool Selected
        {
            get
            {
                return selected;
            }
            set
            {
                selected = value;
                NotifyPropertyChanged(() => this.Selected);
            }
        }
    }
}
