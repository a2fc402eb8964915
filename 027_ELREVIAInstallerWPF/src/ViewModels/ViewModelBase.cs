using System;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public abstract class ViewModelBase : ObservableObject, IDisposable, ICleanup
    {
        public IMessenger Messenger { get; set; } = WeakReferenceMessenger.Default;

        protected ViewModelBase() { }

        protected ViewModelBase(IMessenger messenger) => Messenger = messenger;

        private ILogger? _log;
        /// <summary>Logger named after the view model's type, from the application's logger factory.</summary>
        protected ILogger _logger => _log ??= Ioc.Default.GetService<ILoggerFactory>()?.CreateLogger(GetType()) ?? NullLogger.Instance;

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
