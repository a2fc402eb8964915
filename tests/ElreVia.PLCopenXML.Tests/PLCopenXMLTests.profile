# Plug-ins of the PLCopenXML, transition object and project compare tests.
PELTELOR.ElreVia.ObjectManager
PELTELOR.ElreVia.PlugIns
PELTELOR.ElreVia.LibManObject
PELTELOR.ElreVia.PLCopenXML
PELTELOR.ElreVia.TransitionObject
PELTELOR.ElreVia.ProjectCompare
ElreVia.PLCopenXML.Tests
