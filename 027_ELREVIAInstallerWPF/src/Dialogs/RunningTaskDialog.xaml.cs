/*
 * Shows a running background task and its progress through two dependency properties, Task and
 * Progress, that a host or the markup can bind to or set. The code-behind adds no logic of its
 * own; each property only wraps GetValue and SetValue on its registered field.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Dialogs
{
    [ExcludeFromCodeCoverage]
    public partial class RunningTaskDialog : UserControl
    {
        /// <summary>
        /// Registered without a change callback, so the code-behind does nothing when a new value
        /// arrives.
        /// </summary>
        public static readonly DependencyProperty TaskProperty = DependencyProperty.Register(nameof(Task),
            typeof(ObservableTask),
            typeof(RunningTaskDialog),
            new PropertyMetadata(default(ObservableTask)));

        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(nameof(Progress),
            typeof(TaskProgress),
            typeof(RunningTaskDialog),
            new PropertyMetadata(default(TaskProgress)));

        public ObservableTask Task
        {
            get => (ObservableTask)GetValue(TaskProperty);
            set => SetValue(TaskProperty, value);
        }

        public TaskProgress Progress
        {
            get => (TaskProgress)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }
    }
}
