using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace DallaVel
{
    /// <summary>
    /// Holds the series the trainer offers and sends the one chosen.
    /// </summary>
    class SeriesState
    {
        VISTCommunication vistCommunication;

        /// <summary>
        /// Refilled in place, so views bound to it follow each new list.
        /// </summary>
        public ObservableCollection<Serie> AvailableSeries { get; } = new ObservableCollection<Serie>();

        public SeriesState(VISTCommunication vistCommunication)
        {
            this.vistCommunication = vistCommunication;
        }

        public void ReadSeriesFromJSON(String json)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<Serie>));
            using (MemoryStream str = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                List<Serie> series;
                try
                {
                    // On malformed JSON the current list is kept unchanged.
                    series = ser.ReadObject(str) as List<Serie>;
                }
                catch (SerializationException)
                {
                    return;
                }

                AvailableSeries.Clear();
                foreach (Serie serie in series)
                {
                    AvailableSeries.Add(serie);
                }
            }
        }

        public void SelectSerie(Serie serie)
        {
            vistCommunication.SetProperty("laerdal.selectedSerie", serie.SnapshotFilename);
        }
    }

    [DataContract]
    class Serie
    {
        [DataMember(Name = "snapshotFilename")]
        public String SnapshotFilename { get; set; }
    }

    class Roadmap : Serie
    {
    }
}
