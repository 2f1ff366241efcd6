/*
 * Backs a tool picker for one device. It builds a category list from the device's tools, filters
 * ToolList by the chosen category, and hands picks to ToolState, which holds the tools and keeps
 * each device's chosen category between instances. A successful pick stores the category and
 * returns the container to the main view, so Container must be set before any command runs.
 * PropertyChanger is a small value holder that calls every registered write-back action whenever
 * its value changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using LaerdalSimulatorAPI;

namespace DallaVel
{
    class SelectToolViewModel : PropertyChangedBase
    {
        public ContainerViewModel Container { get; set; }
        LLEAPIntegration lleapIntegration;
        string selectedCategory;
        int deviceIndex;
        ToolState toolState;

        public ObservableCollection<Tool> ToolList
        {
            get
            {
                // Recomputed on each read from the shared ToolState, so change notifications, not
                // a stored list, keep the view current.
                return toolState.GetToolsForDeviceIndex(deviceIndex, selectedCategory);
            }
        }
        public ObservableCollection<Category> Categories { get; set; }

        public SelectToolViewModel(int deviceIndex, LLEAPIntegration lleapIntegration, ToolState toolState)
        {
            this.deviceIndex = deviceIndex;
            this.lleapIntegration = lleapIntegration;
            this.toolState = toolState;

            // Changes to ToolState made elsewhere reach the binding through this re-notification.
            toolState.ToolListChangedEvent += delegate() {
                NotifyPropertyChanged(() => ToolList);
            };

            ObservableCollection<Tool> tools = toolState.GetToolsForDeviceIndex(deviceIndex, null);
            if (toolState.SelectedCategories.ContainsKey(deviceIndex))
                selectedCategory = toolState.SelectedCategories[deviceIndex];
            else
                selectedCategory = null;

            // One Category per distinct non-empty tool category, in first-seen order, with that
            // category's first tool as ShowTool; tools in categories A, A, B and an empty one give
            // the entries A and B.
            Categories = new ObservableCollection<Category>((
                from t in (from t in tools where !String.IsNullOrEmpty(t.Category) select t)
                group t by t.Category into t
                select t.First()).Select(t => new Category() { Description = t.Category, Selected = t.Category == selectedCategory, ShowTool = t }));

            Categories.Insert(0, new Category() { Description = "None", Selected = false, ShowTool = new Tool() { Name = "none", Id = "none" } });
            if (Categories.Count > 0)
            {
                // When the remembered category matched no entry, the None entry is marked, so one
                // entry always starts selected.
                if (!Categories.Any(c => c.Selected))
                {
                    selectedCategory = "None";
                    Categories.First(c => c.Description == "None").Selected = true;
                }
            }
        }

        public ICommand SwitchView
        {
            get
            {
                return new RelayCommand(param =>
                {
                    Container.SetAsActiveView(ContainerViewModel.AvailableViews.MainView);
                });
            }
        }

        public ICommand CategorySelected
        {
            get
            {
                return new RelayCommand(param =>
                {
                    CategorySelectedImpl(param);
                });
            }
        }

        public ICommand ToolSelected
        {
            get
            {
                return new RelayCommand(param =>
                {
                 ToolSelectedImpl(param);
                },
                param => IsToolSelectable(param));
            }
        }

        private void CategorySelectedImpl(object param)
        {
            selectedCategory = param as string;
            foreach (Category c in Categories)
            {
                c.Selected = c.Description == selectedCategory;
            }
            NotifyPropertyChanged(() => ToolList);
            // Picking None needs no tool list, so it selects the placeholder id "none" straight
            // away.
            if (selectedCategory == "None")
            {
                ToolSelectedImpl("none");
            }
        }
        private void ToolSelectedImpl(object param)
        {
            string toolId = param as string;
            System.Console.WriteLine("selected tool in lleap: " + toolId);
            if (toolId == null)
                return;
            // The view switch and the stored category only happen when ToolState accepts the id.
            if (toolState.SelectTool(deviceIndex, toolId))
            {
                SwitchView.Execute(null);
                toolState.SelectedCategories[deviceIndex] = selectedCategory;
            }
        }
        private bool IsToolSelectable(object param)
        {
            string toolId = param as string;

            // An id not in the current list, such as the None placeholder, counts as selectable;
            // only a listed tool that is disabled blocks the command.
            Tool t = ToolList.FirstOrDefault(tool => tool.Id == toolId);
            return (t == null || !t.Disabled);

        }
    }
    class PropertyChanger<T> where T : IComparable<T>
    {
        public List<Action<T>> writeBack = new List<Action<T>>();
        T real_value;

        public T value
        {
            get { return this.real_value; }
            set
            {
                // A null current value always takes the assignment and fires the actions; an equal
                // non-null value changes nothing and fires none.
                if (real_value != null && real_value.Equals(value))
                    return;

                real_value = value;
                foreach (Action<T> action in writeBack)
                {
                    action(real_value);
                }
            }
        }
    }
}
