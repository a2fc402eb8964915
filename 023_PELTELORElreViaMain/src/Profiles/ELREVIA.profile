# The ELREVIA profile: one plug-in assembly name per line (the host itself is always loaded).
PELTELOR.ElreVia.CodeMeter
PELTELOR.ElreVia.DeviceCommunicationEditor
LicenseManager
PELTELOR.ElreVia.ObjectManager
PELTELOR.ElreVia.PropertyObject
PELTELOR.ElreVia.PlugIns
PELTELOR.ElreVia.MessageView
PELTELOR.ElreVia.OnlineHelp
PELTELOR.ElreVia.StaticAnalysisManager
PELTELOR.ElreVia.AutoDeclare
PELTELOR.ElreVia.ProjectArchive
PELTELOR.ElreVia.DeviceRepository
PELTELOR.ElreVia.LibManObject
PELTELOR.ElreVia.GVLObject
