/*
 * Base for view models. It raises PropertyChanged after a DEBUG-only check that the name is a real
 * property, offers Dispose as a hook that forwards to the overridable OnDispose, and writes a
 * debug line when finalized.
 */
namespace CydeRel.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;

    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        protected ViewModelBase()
        {
        }

        public virtual string DisplayName { get; protected set; }

        /// <summary>
        /// Conditional("DEBUG") removes calls to this method from builds compiled without the DEBUG
        /// symbol, so release builds skip the check entirely.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real,
            // public, instance property on this object.
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                string msg = "Invalid property name: " + propertyName;

                // ThrowOnInvalidPropertyName is false unless a subclass overrides it, so by
                // default a bad name reaches Debug.Fail instead of throwing.
                if (this.ThrowOnInvalidPropertyName)
                    throw new Exception(msg);
                else
                    Debug.Fail(msg);
            }
        }

        protected virtual bool ThrowOnInvalidPropertyName { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.VerifyPropertyName(propertyName);

            // Copying the delegate to a local keeps the null check and the call on the same value
            // if a handler unsubscribes in between.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        public void Dispose()
        {
            this.OnDispose();
        }

        protected virtual void OnDispose()
        {
        }

        ~ViewModelBase()
        {
            string msg = $"{this.GetType().Name} ({this.DisplayName}) ({this.GetHashCode()}) Finalized";
            Debug.WriteLine(msg);
        }
    }
}
