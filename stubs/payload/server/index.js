// Stand-in for the SpaceGram server: the setup and its uninstaller only look for this file.
