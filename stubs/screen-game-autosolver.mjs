// Stand-in for the FenmeRio solver script screen-game-autosolver.mjs, outside code that this project only installs.
