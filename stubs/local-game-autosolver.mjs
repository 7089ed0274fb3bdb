// Stand-in for the FenmeRio solver script local-game-autosolver.mjs, outside code that this project only installs.
