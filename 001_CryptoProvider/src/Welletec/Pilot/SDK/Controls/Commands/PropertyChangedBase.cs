/*
 * Base for bindable objects that raises PropertyChanged for one named property, or with a null
 * name, which INotifyPropertyChanged listeners treat as every property changing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Welletec.Pilot.SDK.Controls.Commands
{
    public abstract class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyOfPropertyChange(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void NotifyOfAllPropertiesChanged()
        {
            NotifyOfPropertyChange(null);
        }
    }
}
