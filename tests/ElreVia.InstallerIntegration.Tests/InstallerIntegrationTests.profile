# Plug-ins of the installer integration tests (not the tests' own plug-in: its type is the one missing).
PELTELOR.ElreVia.ObjectManager
ELREVIA.InstallerIntegration
PELTELOR.ElreVia.PlugIns
