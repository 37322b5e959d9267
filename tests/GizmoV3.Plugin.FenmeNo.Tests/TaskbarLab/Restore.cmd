@echo off
rem Lab release: nothing to restore.
