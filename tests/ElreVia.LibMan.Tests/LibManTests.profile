# Plug-ins of the library manager tests.
PELTELOR.ElreVia.ObjectManager
PELTELOR.ElreVia.PlugIns
PELTELOR.ElreVia.LibManObject
PELTELOR.ElreVia.GVLObject
ElreVia.LibMan.Tests
