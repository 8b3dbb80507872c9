#!/usr/bin/env bash
# Lays out a game folder for the game stand-in as the host expects one (DESIGN.md, "Paths"):
#   stubs/game/layout.sh FOLDER [DRIVE]
# makes FOLDER/DRIVE/SteamLibrary/steamapps/common/Expedition Into Darkness Demo (DRIVE is D:
# unless given) with the stand-in as "Expedition Into Darkness.exe", GameAssembly.dll (64 KiB; the
# stand-in keeps the pose in it), UnityPlayer.dll and the il2cpp metadata file, and in steamapps/
# the app manifest of build 25132541. For a session FOLDER is the package's resources/; the game is
# then started from the folder it prints.
set -euo pipefail
root=$(cd "$(dirname "$0")/../.." && pwd)
steam="$1/${2:-D:}/SteamLibrary/steamapps"; game="$steam/common/Expedition Into Darkness Demo"
mkdir -p "$game/Expedition Into Darkness_Data/il2cpp_data/Metadata"
cp "$root/out/game/game" "$game/Expedition Into Darkness.exe"
head -c 65536 /dev/zero > "$game/GameAssembly.dll"
head -c 4096 /dev/zero > "$game/UnityPlayer.dll"
head -c 4096 /dev/zero > "$game/Expedition Into Darkness_Data/il2cpp_data/Metadata/global-metadata.dat"
printf '"AppState"\n{\n\t"appid"\t\t"5041080"\n\t"installdir"\t\t"Expedition Into Darkness Demo"\n\t"buildid"\t\t"25132541"\n}\n' > "$steam/appmanifest_5041080.acf"
echo "$game"
