ELREVIA 3.5.19.1.0 (64 bit) example setup
