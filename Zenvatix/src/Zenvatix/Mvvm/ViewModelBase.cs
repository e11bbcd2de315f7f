/*
 * Gives view models one PropertyChanged event; subclasses call RaisePropertyChanged with a
 * property's name, which does nothing while no handler is attached.
 */
namespace Zenvatix.Mvvm
{
    using System.ComponentModel;

    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
