using PELTELOR.ElreVia.Core.Components;

[assembly: PlugInGuid("{9D47E2B6-1C58-4A3F-8E07-B5A2C9D1F364}")]
