ELREVIA 3.5.20.0.0 (64 bit) example setup
