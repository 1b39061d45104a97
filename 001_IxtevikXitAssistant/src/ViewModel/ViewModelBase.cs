/*
 * Base for the view models: ObservableObject supplies change notification and SetProperty, and
 * disposal follows the standard pattern, with Dispose() calling Dispose(true) and suppressing the
 * finalizer. Overrides do their cleanup in Dispose(bool) and then call the base.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtevik.XitAssistant.ViewModel
{
    public abstract class ViewModelBase : ObservableObject, IDisposable
    {
        private bool disposedValue;

        public ViewModelBase()
        {
        }

        ~ViewModelBase()
        {
            // このコードを変更しないでください。クリーンアップ コードを 'Dispose(bool disposing)' メソッドに記述します
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // このコードを変更しないでください。クリーンアップ コードを 'Dispose(bool disposing)' メソッドに記述します
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
