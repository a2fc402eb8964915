using PELTELOR.ElreVia.Core.Components;

[assembly: PlugInGuid("{A3F0C7D2-5B1E-4A86-8C3D-2E9F41B7A605}")]
