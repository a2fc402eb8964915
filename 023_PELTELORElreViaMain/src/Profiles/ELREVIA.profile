# The ELREVIA profile: one plug-in assembly name per line (the host itself is always loaded).
