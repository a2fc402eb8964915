/*
 * Holds a set of key and label choices with explanatory text, plus the key the user picked.
 */
using System.Collections.Generic;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed class ChoiceViewModel : ViewModelBase
{
    private string? _selectedKey;

    public string SelectedKey
    {
        // Until a key is set, the first choice's key is returned; this needs at least one choice.
        get => _selectedKey ?? Choices[0].Key;
        set => SetProperty(ref _selectedKey, value);
    }

    public string InfoText { get; init; }

    public KeyValuePair<string, string>[] Choices { get; init; }
}
