// Stand-in for the Microsoft.Xaml.Behaviors.Wpf package, which no package registry serves here.
// It holds only what the assistant uses: TriggerAction<T> (View/ActivateWindowAction.cs), the
// Interaction.Triggers attached collection, and one trigger for MainWindow.xaml that runs its actions
// on every change notification of a named property of the DataContext, even when the value is the same.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class TriggerAction : DependencyObject
    {
        internal DependencyObject AssociatedElement { get; set; }

        internal void Run(object parameter) => Invoke(parameter);

        protected abstract void Invoke(object parameter);
    }

    public abstract class TriggerAction<T> : TriggerAction where T : DependencyObject
    {
        protected T AssociatedObject => (T)AssociatedElement;
    }

    [ContentProperty(nameof(Actions))]
    public abstract class TriggerBase : DependencyObject
    {
        public Collection<TriggerAction> Actions { get; } = new Collection<TriggerAction>();

        protected DependencyObject AssociatedObject { get; private set; }

        internal void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = associatedObject;
            foreach (var action in Actions)
            {
                action.AssociatedElement = associatedObject;
            }
            OnAttached();
        }

        protected abstract void OnAttached();

        protected void InvokeActions(object parameter)
        {
            foreach (var action in Actions)
            {
                action.Run(parameter);
            }
        }
    }

    public sealed class TriggerCollection : Collection<TriggerBase>
    {
        private readonly DependencyObject mOwner;

        internal TriggerCollection(DependencyObject owner)
        {
            mOwner = owner;
        }

        protected override void InsertItem(int index, TriggerBase item)
        {
            base.InsertItem(index, item);
            item.Attach(mOwner);
        }
    }

    public static class Interaction
    {
        // Registered under another name than Triggers, so XAML reaches the collection through GetTriggers.
        private static readonly DependencyProperty TriggerCollectionProperty = DependencyProperty.RegisterAttached(
            "TriggerCollection", typeof(TriggerCollection), typeof(Interaction));

        public static TriggerCollection GetTriggers(DependencyObject obj)
        {
            var triggers = (TriggerCollection)obj.GetValue(TriggerCollectionProperty);
            if (triggers == null)
            {
                triggers = new TriggerCollection(obj);
                obj.SetValue(TriggerCollectionProperty, triggers);
            }
            return triggers;
        }
    }

    /// <summary>
    /// Runs its actions on the element's dispatcher each time the DataContext raises PropertyChanged
    /// for PropertyName.
    /// </summary>
    public sealed class PropertyNotificationTrigger : TriggerBase
    {
        private INotifyPropertyChanged mSource;

        public string PropertyName { get; set; }

        protected override void OnAttached()
        {
            var element = (FrameworkElement)AssociatedObject;
            element.DataContextChanged += (s, e) => Listen(e.NewValue);
            Listen(element.DataContext);
        }

        private void Listen(object dataContext)
        {
            if (mSource != null)
            {
                mSource.PropertyChanged -= SourcePropertyChanged;
            }
            mSource = dataContext as INotifyPropertyChanged;
            if (mSource != null)
            {
                mSource.PropertyChanged += SourcePropertyChanged;
            }
        }

        private void SourcePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == PropertyName)
            {
                AssociatedObject.Dispatcher.BeginInvoke(() => InvokeActions(null));
            }
        }
    }
}
