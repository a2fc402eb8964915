ELREVIA 3.5.19.0.0 (32 bit) example setup
