@echo off
rem The backend stand-in's release: it installs nothing.
echo DalneRen.GameLibrary.Recorder 1.1.0 (stand-in installer)
