using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Torritix.Clarity.MVVM
{
    /// <summary>
    /// A view model whose properties tell their bindings when they change.
    /// </summary>
    public abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores a changed value and raises PropertyChanged for each of the names (the property
        /// and those that depend on it). An unchanged value raises nothing.
        /// </summary>
        /// <returns>Whether the value changed.</returns>
        protected bool SetProperty<T>(ref T field, T value, params string[] propertyNames)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            foreach (string propertyName in propertyNames)
            {
                OnPropertyChanged(propertyName);
            }

            return true;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
