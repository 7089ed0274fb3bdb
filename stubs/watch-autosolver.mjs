// Stand-in for the FenmeRio solver script watch-autosolver.mjs, outside code that this project only installs.
