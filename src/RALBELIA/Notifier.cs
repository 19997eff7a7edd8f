/*
 * Base class that raises PropertyChanged for a named property. The default null name tells WPF
 * bindings that all properties may have changed.
 */
using System.ComponentModel;

namespace RALBELIA
{
    public class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void Notify(string propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
