#!/usr/bin/env bash
# Builds the stand-in, the program and a small DLL with its PDB from sample.c, then runs the
# program on that DLL as a user would.
set -u
cd "$(dirname "$0")/.."
make -s -C stubs && dotnet build src -c Release -nologo -v q >/dev/null || exit 1
out=tests/out
rm -rf $out && mkdir -p $out/symbols
clang --target=x86_64-pc-windows-msvc -g -gcodeview -c tests/sample.c -o $out/sample.obj &&
  lld-link /dll /noentry /nodefaultlib /debug /out:$out/sample.dll $out/sample.obj || exit 1
# Only the symbol path finds the PDB.
mv $out/sample.pdb $out/symbols/
passed=0 failed=0

# expect NAME CODE ARGS OUTPUT: passes when the program exits with CODE and its output starts
# with OUTPUT.
expect() {
  local got rc
  got=$(LD_LIBRARY_PATH=stubs src/bin/Release/net10.0/Program $3 2>&1); rc=$?
  if [ $rc = $2 ] && [[ $got == "$4"* ]]; then
    passed=$((passed + 1))
  else
    failed=$((failed + 1))
    printf 'FAIL %s: exit %s\n%s\n' "$1" $rc "$got"
  fi
}

lines() { printf '%s\n' "$@"; }
file=$PWD/tests/sample.c
expect "offset in square" 0 "1009 $out/sample.dll $out/symbols" "$(lines 'modbase 0x180000000' \
  'SymFromAddr True err 0' 'name square' 'symaddr 0x180001000' 'size 16' 'disp 0x9' \
  'SymGetLineFromAddr64 True err 0' "file $file" 'lineno 3' 'line_disp 4')"
expect "offset in sum_squares" 0 "103a $out/sample.dll $out/symbols" "$(lines 'modbase 0x180000000' \
  'SymFromAddr True err 0' 'name sum_squares' 'symaddr 0x180001010' 'size 80' 'disp 0x2A' \
  'SymGetLineFromAddr64 True err 0' "file $file" 'lineno 9' 'line_disp 4')"
expect "offset in no symbol" 2 "10 $out/sample.dll $out/symbols" "$(lines 'modbase 0x180000000' 'SymFromAddr False')"
expect "PDB not on the symbol path" 2 "1009 $out/sample.dll $out" "$(lines 'modbase 0x180000000' 'SymFromAddr False')"
expect "missing DLL" 1 "1009 $out/none.dll $out/symbols" "$(lines 'modbase 0x0' 'SymLoadModuleExW failed 2')"
expect "offset not hex" 134 "zz $out/sample.dll $out/symbols" "Unhandled exception. System.FormatException"

echo "$passed passed, $failed failed"
[ $failed = 0 ]
