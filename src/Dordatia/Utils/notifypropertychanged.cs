/*
 * Base class for observable objects. SetProperty assigns a backing field and raises
 * PropertyChanged only when the value really changes, and every SetProperty overload funnels into
 * the one that takes a callback and a list of names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dordatia.Utils
{
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        internal void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            RaisePropertyChanged(new string[]{propertyName});
        }

        internal void RaisePropertyChanged(params string[] propertyNames)
        {
            // The handler is copied to a local, so one removed between the null check and the
            // calls cannot cause a null call.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                foreach (string propertyName in propertyNames)
                {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        internal bool SetProperty<T>(ref T currentValue, T newValue, [CallerMemberName] string propertyName = "")
        {
            return this.SetProperty(ref currentValue, newValue, (Action<T, T>)null, propertyName);
        }

        internal bool SetProperty<T>(ref T currentValue, T newValue, Action<T,T> callback, [CallerMemberName] string propertyName = "")
        {
            return this.SetProperty(ref currentValue, newValue, callback, new string[]{propertyName});
        }

        internal bool SetProperty<T>(ref T currentValue, T newValue, params string[] propertyNames)
        {
            return this.SetProperty(ref currentValue, newValue, null, propertyNames);
        }

        /// <summary>
        /// Equal values, judged by the type's default comparer, return false with no event and no
        /// callback. Otherwise the field is assigned, events go out for each name in order, and the
        /// callback then receives the old and new values.
        /// </summary>
        internal bool SetProperty<T>(ref T currentValue, T newValue, Action<T, T> callback, params string[] propertyNames)
        {
            if (EqualityComparer<T>.Default.Equals(currentValue, newValue))
            {
                return false;
            }
            T oldValue = currentValue;
            currentValue = newValue;
            this.RaisePropertyChanged(propertyNames);
            if (callback != null)
            {
                callback(oldValue, newValue);
            }
            return true;
        }
    }
}
