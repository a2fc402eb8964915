# Plug-ins of the project archive tests.
PELTELOR.ElreVia.ObjectManager
PELTELOR.ElreVia.PropertyObject
PELTELOR.ElreVia.PlugIns
PELTELOR.ElreVia.ProjectArchive
PELTELOR.ElreVia.DeviceRepository
ElreVia.ProjectArchive.Tests
