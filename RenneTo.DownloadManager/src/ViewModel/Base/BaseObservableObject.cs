using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace RenneTo.DownloadManager.ViewModel.Base
{
    /// <summary>
    /// Raises PropertyChanged for the bindings of the window.
    /// </summary>
    public abstract class BaseObservableObject : ObservableObject
    {
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            return SetProperty(ref field, value, propertyName);
        }

        /// <summary>
        /// For a property derived from others, e.g. NotifyPropertyChanged(() => Description).
        /// </summary>
        protected void NotifyPropertyChanged<T>(Expression<Func<T>> property)
        {
            OnPropertyChanged(((MemberExpression)property.Body).Member.Name);
        }
    }
}
