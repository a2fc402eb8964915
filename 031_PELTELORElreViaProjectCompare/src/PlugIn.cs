using PELTELOR.ElreVia.Core.Components;

[assembly: PlugInGuid("{8B3D5F71-2C4E-4A96-B0D8-9E1F3A5C7B24}")]
