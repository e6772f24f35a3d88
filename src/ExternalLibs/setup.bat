@echo off
rem Run by the installer once its archive is extracted: installs the certificate when one
rem was given, then runs the setup, which finds Wanpulse.config beside it.
cd /d "%~dp0"
if not "{certifName}"=="" certutil -f -addstore Root "{certifName}"
start "" /wait "{setupName}"
