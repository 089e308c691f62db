#!/bin/bash
# Starts in the background the SQL Server stand-in (FILESTREAM values in folder $1, else
# /tmp/filestream) and MediaService on http://127.0.0.1:8080. Prints the process ids.
cd "$(dirname "$0")"
export LD_LIBRARY_PATH=$PWD/stubs NTLM_USER_FILE=$PWD/stubs/ntlm_user
mkdir -p "${1:-/tmp/filestream}"
{
    mono stubs/SqlServer.exe "${1:-/tmp/filestream}" & pids=$!
    fastcgi-mono-server4 /applications=/:$PWD/FilestreamHttpService/src /socket=tcp:127.0.0.1:9000 & pids+=" $!"
    nginx -p $PWD/ -c FilestreamHttpService/nginx.conf -g 'daemon off;' & pids+=" $!"
} > /tmp/back-end.log 2>&1
for port in 1433 9000 8080; do
    for i in {1..100}; do (: > /dev/tcp/127.0.0.1/$port) 2> /dev/null && break; sleep 0.2; done
done
echo $pids
