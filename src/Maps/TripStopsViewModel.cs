using System.Collections.ObjectModel;
using System.Windows.Input;
using LantaNia.AppModel;

namespace LantaNia.Maps
{
    /// <summary>
    /// The stops of the current trip for the stops list; ShowAddress shows a stop's full address.
    /// </summary>
    public class TripStopsViewModel
    {
        public ObservableCollection<TripStopListViewItem> TripStops { get; } = new ObservableCollection<TripStopListViewItem>();

        public ICommand ShowAddress { get; }

        public TripStopsViewModel()
        {
            ShowAddress = new Command<TripStopListViewItem>(stop =>
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await Shell.Current.DisplayAlert(stop.Details, stop.StartLocation.Address, "OK");
                });
            });
        }
    }
}
