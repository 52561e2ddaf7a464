#!/usr/bin/env bash
# Stand-in for the file host: serves on 127.0.0.1:PORT the files that src/Form1.cs asks for, each with its .md5.
set -e
src=$(cd "$(dirname "$0")/.." && pwd)/src/Form1.cs
app=$(sed -n 's/.*string app = "\(.*\)";/\1/p' "$src")
dir=$(mktemp -d)
mkdir "$dir/platforms"
for name in $(sed -n 's/.*libraries.Add("\(.*\)");/\1/p' "$src") platforms/qwindows; do
	echo "Stand-in $name" > "$dir/$name.dll"
	printf '%s' "$(md5sum < "$dir/$name.dll" | cut -d' ' -f1)" > "$dir/$name.md5"
done
mcs -out:"$dir/$app" "$(dirname "$0")/app.cs" > /dev/null
printf '%s' "$(md5sum < "$dir/$app" | cut -d' ' -f1)" > "$dir/${app%.exe}.md5"
exec python3 -m http.server "$1" --bind 127.0.0.1 --directory "$dir"
