@echo off
rem Clears the LanmeLia Agent sign-in PIN; the next visit from this machine sets a new one.
rem Run as administrator: the service holds the PIN in memory, so it is stopped around the reset.
sc stop "LanmeLia Agent" >nul 2>&1
timeout /t 3 /nobreak >nul
"%~dp0LanmeLia.Agent.exe" --reset-pin
sc start "LanmeLia Agent" >nul 2>&1
pause
