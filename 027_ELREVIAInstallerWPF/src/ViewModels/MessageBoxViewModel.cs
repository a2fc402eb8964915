/*
 * Holds the content and the answer of a message box. Title, text, button set and image are fixed
 * at construction, while the button captions and the Result are set afterwards.
 */
using System.Windows;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed class MessageBoxViewModel : ViewModelBase
    {
        public MessageBoxViewModel(string title, string message, MessageBoxButton button, MessageBoxImage image)
        {
            Title = title;
            Message = message;
            Button = button;
            Image = image;
        }

        public string Title { get; }
        public string Message { get; }
        public MessageBoxButton Button { get; }
        public MessageBoxImage Image { get; }

        public string Ok
        {
            get;
            set;
        }

        public string Yes
        {
            get;
            set;
        }

        public string No
        {
            get;
            set;
        }

        public string Cancel
        {
            get;
            set;
        }

        public MessageBoxResult Result
        {
            get;
            set;
        }

        public bool IsYesNo => Button == MessageBoxButton.YesNo;
        /// <summary>
        /// Only OKCancel counts as cancellable; YesNoCancel does not.
        /// </summary>
        public bool IsCancellable => Button == MessageBoxButton.OKCancel;
        public bool HasImage => Image != MessageBoxImage.None;

        /// <summary>
        /// The positive answer is Yes for YesNo and OK for every other button set, including
        /// OKCancel.
        /// </summary>
        public MessageBoxResult PositiveResult => IsYesNo ? MessageBoxResult.Yes : MessageBoxResult.OK;
    }
}
