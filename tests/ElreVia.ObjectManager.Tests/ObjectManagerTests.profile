# Plug-ins of the object manager tests.
PELTELOR.ElreVia.ObjectManager
ElreVia.ObjectManager.Tests
PELTELOR.ElreVia.PropertyObject
PELTELOR.ElreVia.PlugIns
