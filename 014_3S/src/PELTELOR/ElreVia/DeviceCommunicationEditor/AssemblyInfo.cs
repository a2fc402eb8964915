using PELTELOR.ElreVia.Core.Components;

[assembly: PlugInGuid("{3E8B5A41-9C2D-4F70-B6E1-7D04A2C95B38}")]
