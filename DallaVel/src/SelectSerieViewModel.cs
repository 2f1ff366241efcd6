/*
 * Exposes SeriesState's own collection rather than a copy, so the list follows SeriesState's
 * changes. Choosing a serie hands it to SeriesState and returns to the main view. Container must
 * be set before either command runs.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace DallaVel
{
    /// <summary>
    /// Lets the user pick one of the series the trainer offers.
    /// </summary>
    class SelectSerieViewModel : PropertyChangedBase
    {
        public ContainerViewModel Container { get; set; }
        LLEAPIntegration lleapIntegration;
        SeriesState seriesState;

        public ObservableCollection<Serie> Series
        {
            get { return seriesState.AvailableSeries; }
        }

        public SelectSerieViewModel(LLEAPIntegration lleapIntegration, SeriesState seriesState)
        {
            this.lleapIntegration = lleapIntegration;
            this.seriesState = seriesState;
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

        public ICommand SerieSelected
        {
            get
            {
                return new RelayCommand(param =>
                {
                    // A parameter that is not a Serie reaches SelectSerie as null.
                    seriesState.SelectSerie(param as Serie);
                    SwitchView.Execute(null);
                });
            }
        }
    }
}
