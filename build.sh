#!/usr/bin/env bash
# Builds the whole package into out/package (ExpeditionMapAssistant.exe plus resources/) and
# refreshes every pinned SHA-256 in place, bottom up: stand-in library, TileRuntime and data, map
# window, host, guard, package manifest, launcher, top program. "./build.sh test" then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
exec 9>"${TMPDIR:-/tmp}/expedition-build.lock"; flock 9
# No build servers: they would outlive the build and keep holding the lock.
export MSBUILDDISABLENODEREUSE=1 DOTNET_CLI_USE_MSBUILD_SERVER=0
PKG=out/package; RES=$PKG/resources
mkdir -p "$RES"

sha() { [ -f "$1" ] || { echo "missing $1" >&2; exit 1; }; sha256sum "$1" | cut -c1-64 | tr a-f A-F; }
# Replaces an old pinned value with the new one in every tracked text file.
swap() {
  [[ "$1" =~ ^[0-9A-F]{64}$ && "$2" =~ ^[0-9A-F]{64}$ ]] || { echo "bad pin '$1' -> '$2' ($3)" >&2; exit 1; }
  [ "$1" != "$2" ] || return 0
  echo "pin $1 -> $2 ($3)"
  { git ls-files -z --cached --others --exclude-standard | xargs -0 grep -lIs -- "$1" || true; } | while read -r f; do sed -i "s/$1/$2/g" "$f"; done
}
# refresh ARTIFACT FILE REGEX: the pin's current value is the first match of REGEX in FILE.
refresh() {
  local old new; old=$(grep -zoP "$3" "$2" | tr '\0' '\n' | head -1); new=$(sha "$1")
  swap "$old" "$new" "$1"
}
build() { dotnet build "$1" -c Release -nologo -v q -clp:ErrorsOnly -p:UseSharedCompilation=false; }

PINS=Host/src/Expedition/Raster/Context/ContextEnvelope.cs
PRODUCTION=Launcher/src/Expedition/PlayerLauncher/Ordinary/OrdinaryExperience.cs

gcc -shared -fPIC -O2 -Wall -o "$RES/libkernel32.so" stubs/kernel32/*.c -lpthread
# The game stand-in, laid out in a game folder by stubs/game/layout.sh.
mkdir -p out/game && gcc -O2 -Wall -o out/game/game stubs/game/game.c -lm

# TileRuntime.dll, then the map data: each layer's image and manifest, the catalogue, the index.
build Host/TileRuntime/TileRuntime.csproj
refresh "$RES/TileRuntime.dll" $PINS 'RuntimeSha = "\K[0-9A-F]{64}'
for i in 0 1 2 3 4 5 6; do
  layer=Host/data/maps/display-0$i
  refresh $layer/map.png $PINS "display-0$i/manifest.json\",\"[0-9A-F]{64}\",\"\K[0-9A-F]{64}"
  refresh $layer/manifest.json $PINS "display-0$i/manifest.json\",\"\K[0-9A-F]{64}"
done
refresh Host/data/catalogue.json $PINS 'CatalogueSha = "\K[0-9A-F]{64}'
refresh Host/data/height-index.bin Host/src/Expedition/Raster/Context/RasterContext.cs '\)!="\K[0-9A-F]{64}'
cp -r Host/data/. "$RES/" && rm "$RES/height-index.py"

# The map window, the host and the guard, each pinned by the parts above it.
build Host/RasterOverlay/RasterOverlay.csproj
refresh "$RES/RasterOverlay.exe" Guard/src/ExpeditionResourceGuard/FrozenPins.cs 'ChildSha256 = "\K[0-9A-F]{64}'
build Host/RasterHost/RasterHost.csproj
refresh "$RES/RasterHost.exe" Guard/src/ExpeditionResourceGuard/FrozenPins.cs 'HostSha256 = "\K[0-9A-F]{64}'
build Guard/RasterGuard/RasterGuard.csproj
refresh "$RES/RasterGuard.exe" $PRODUCTION 'OrdinaryProfile\(\s*"\K[0-9A-F]{64}'

# The package manifest lists the parts' hashes; the launcher pins it, the top program the launcher.
cp Launcher/package-manifest.json "$RES/"
refresh "$RES/package-manifest.json" $PRODUCTION 'OrdinaryProfile\(\s*"[0-9A-F]{64}",\s*"\K[0-9A-F]{64}'
build Launcher/Launcher/Launcher.csproj
refresh "$RES/ExpeditionMapAssistant.exe" Launcher/src/ExpeditionMapAssistantClean.cs 'EntrySha = "\K[0-9A-F]{64}'
build Launcher/Entry/ExpeditionMapAssistant.csproj

# Runs each test project and closes with one "N passed, N failed" line for all of them.
if [ "${1:-}" = test ]; then
  passed=0; failed=0; status=0
  for project in tests/*/*.Tests.csproj; do
    dotnet test "$project" -nologo 2>&1 | tee out/test.log || status=1
    counts=$(grep -oP 'Failed: +\K[0-9]+, Passed: +[0-9]+' out/test.log | tail -1 || true)
    [ -n "$counts" ] || { status=1; continue; }
    failed=$((failed + ${counts%%,*})); passed=$((passed + ${counts##* }))
  done
  echo "$passed passed, $failed failed"
  exit $status
fi
