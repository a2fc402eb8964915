# Plug-ins of the build command tests.
PELTELOR.ElreVia.ObjectManager
PELTELOR.ElreVia.PlugIns
PELTELOR.ElreVia.BuildCommands
