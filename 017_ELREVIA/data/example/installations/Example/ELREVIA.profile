ELREVIA 3.5.19.0.0 (64 bit) example setup
