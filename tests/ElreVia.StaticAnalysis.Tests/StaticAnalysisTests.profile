# Plug-ins of the static analysis and auto-declare tests.
PELTELOR.ElreVia.ObjectManager
PELTELOR.ElreVia.PlugIns
PELTELOR.ElreVia.StaticAnalysisManager
PELTELOR.ElreVia.AutoDeclare
