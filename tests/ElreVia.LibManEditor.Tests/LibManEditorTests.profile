# Plug-ins of the library manager editor tests.
PELTELOR.ElreVia.ObjectManager
PELTELOR.ElreVia.PlugIns
PELTELOR.ElreVia.LibManObject
PELTELOR.ElreVia.LibManEditor
PELTELOR.ElreVia.PackageManagement
