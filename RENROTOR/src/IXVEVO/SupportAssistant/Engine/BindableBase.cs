using System.ComponentModel;

namespace IXVEVO.SupportAssistant.Engine
{
    /// <summary>
    /// A model that tells bound views when one of its properties changes.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
