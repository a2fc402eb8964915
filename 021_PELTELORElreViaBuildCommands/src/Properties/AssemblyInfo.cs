using PELTELOR.ElreVia.Core.Components;

[assembly: PlugInGuid("{2B8D4F61-9C3A-4E75-B1D9-6F0A2C4E8B37}")]
