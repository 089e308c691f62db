#!/bin/bash
# Builds both parts and the stand-ins, then tests the loader's and the page's jobs through them.
cd "$(dirname "$0")"
dotnet build FilestreamLoader/src && dotnet build FilestreamHttpService/src && mcs -out:stubs/SqlServer.exe stubs/SqlServer.cs &&
    gcc -shared -fPIC $(pkg-config --cflags mono-2) -o stubs/libsqlncli10.so stubs/sqlncli10.c || exit 1

repo=$PWD tmp=$(mktemp -d)
pids=$(bash start.sh $tmp/filestream)
trap 'kill $pids; rm -rf $tmp' EXIT
passed=0 failed=0
check() { if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1"; fi; }

# Two full 512 KB blocks and a short one, at ../../../../../Media of the loader's folder.
mkdir -p $tmp/Media $tmp/1/2/3/4/5
head -c 1049600 /dev/urandom > $tmp/Media/IntroToFilestream.wmv
cp FilestreamLoader/src/bin/Debug/net48/* $tmp/1/2/3/4/5
loader_stores_file() {
    (cd $tmp/1/2/3/4/5 && MONO_IOMAP=all LD_LIBRARY_PATH=$repo/stubs NTLM_USER_FILE=$repo/stubs/ntlm_user mono FilestreamLoader.exe) &&
        [ $(ls $tmp/filestream | wc -l) = 1 ] && cmp $tmp/filestream/* $tmp/Media/IntroToFilestream.wmv
}
check "the loader stores the file" loader_stores_file

page() { curl -s -o $tmp/body -w '%{http_code} %{content_type}' "http://127.0.0.1:8080/MediaService.aspx?fileName=$1"; }
page_sends_file() { [ "$(page IntroToFilestream.wmv)" = "200 video/x-ms-wmv" ] && cmp $tmp/body $tmp/Media/IntroToFilestream.wmv; }
check "the page sends the loaded file with its content type" page_sends_file
page_finds_no_row() { [[ "$(page NeverLoaded.wmv)" = 404* ]]; }
check "the page finds no row for a name never loaded" page_finds_no_row

echo "$passed passed, $failed failed"
[ $failed = 0 ]
