using System;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public abstract class ViewModelBase : ObservableObject, IDisposable, ICleanup
    {
        public IMessenger Messenger { get; set; } = WeakReferenceMessenger.Default;

        /// <summary>
        /// Drops the view model's message registrations.
        /// </summary>
        public virtual void Cleanup() =>
            Messenger.UnregisterAll(this);

        #region IDisposable Support

        private bool disposedValue = false;

        /// <summary>
        /// The finalizer passes false so that no managed objects are touched during finalization.
        /// </summary>
        ~ViewModelBase() =>
            Dispose(disposing: false);

        /// <summary>
        /// Dispose model.
        /// </summary>
        /// <param name="disposing">Disposing other objects?</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // The flag makes a second Dispose call do nothing.
                disposedValue = true;
            }
        }

        /// <summary>
        /// Dispose object.
        /// </summary>
        public void Dispose() =>
            Dispose(disposing: true);
        #endregion
    }
}
