#!/bin/sh
# Stand-in only: publishes StandInAgent to DIR (default ~/.local/share/belretor-standin) and writes the
# commands codex, claude, cursor-agent, agent and grok there. Put DIR first on PATH to try Belretor's AI jobs.
set -e
dir="${1:-$HOME/.local/share/belretor-standin}"
dotnet publish "$(dirname "$0")/StandInAgent.csproj" -c Release -o "$dir/app" >/dev/null
for name in codex claude cursor-agent agent grok; do
  printf '#!/bin/sh\nexec "%s/app/StandInAgent" --as %s "$@"\n' "$dir" "$name" > "$dir/$name"
  chmod +x "$dir/$name"
done
echo "export PATH=\"$dir:\$PATH\""
