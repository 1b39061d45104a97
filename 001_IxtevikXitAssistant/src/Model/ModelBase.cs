using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtevik.XitAssistant.Model
{
    /// <summary>
    /// Base for the model controllers: SetProperty stores a value, raises the change notification
    /// and returns whether the value changed.
    /// </summary>
    public abstract class ModelBase : ObservableObject
    {
    }
}
