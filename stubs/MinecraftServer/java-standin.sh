#!/bin/sh
# Launcher for the Minecraft server stand-in: point ServerJavaPath at this file. It takes the
# arguments java would get (-Xms/-Xmx, -jar <paper jar>, --nogui) and runs the stand-in beside it.
exec dotnet "$(dirname "$0")/CybeRia.Stubs.MinecraftServer.dll" "$@"
