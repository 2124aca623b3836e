#!/bin/sh
# Stand-in for the game executable (not the real game). Put it where the launcher takes the game
# from (DATA/AUDIO/ambienteB.utf and ambienteA.utf, copied to the game executable in EXE2/ at each start).
# It records its arguments and working directory in standin-game.log beside EXE2 (EXE2 itself is
# removed after the game exits; STANDIN_GAME_LOG overrides the path), then exits 0.
log="${STANDIN_GAME_LOG:-$(dirname "$0")/../standin-game.log}"
printf 'args=%s\ncwd=%s\n' "$*" "$(pwd)" > "$log"
exit 0
