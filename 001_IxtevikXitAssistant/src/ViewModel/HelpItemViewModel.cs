/*
 * Holds one help page's display title and image file name; the parameterless constructor starts
 * both as empty strings rather than null.
 */
namespace Ixtevik.XitAssistant.ViewModel
{
    public class HelpItemViewModel : ViewModelBase
    {
        public HelpItemViewModel()
        {
            Title = string.Empty;
            ImageResourceName = string.Empty;
        }

        public HelpItemViewModel(string title, string imageResourceName)
        {
            Title = title;
            ImageResourceName = imageResourceName;
        }

        public string Title { get; set; }
        public string ImageResourceName { get; set; }
    }
}
