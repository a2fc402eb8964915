using PELTELOR.ElreVia.Core.Components;

[assembly: PlugInGuid("{5F3A8C21-7B4D-4E96-A0C2-8D1E6B3F9A57}")]
