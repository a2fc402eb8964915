using PELTELOR.ElreVia.Core.Components;

[assembly: PlugInGuid("{6C1D2B0E-4F5A-4E27-9A51-0B8E3C7D1F16}")]
