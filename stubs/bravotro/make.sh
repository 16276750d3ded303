# Stand-in for BravoTro.exe: compiles an empty console program carrying the given version. Usage: make.sh VERSION PATH
set -e
src=$(mktemp --suffix=.cs)
printf '[assembly: System.Reflection.AssemblyFileVersion("%s")]\nclass BravoTro { static void Main() { } }\n' "$1" > "$src"
mcs -nologo -out:"$2" "$src"
rm -f "$src"
