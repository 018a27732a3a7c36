@echo off
rem Launcher for the Minecraft server stand-in: point ServerJavaPath at this file. It takes the
rem arguments java would get (-Xms/-Xmx, -jar <paper jar>, --nogui) and runs the stand-in beside it.
dotnet "%~dp0CybeRia.Stubs.MinecraftServer.dll" %*
