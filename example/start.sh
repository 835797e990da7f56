#!/usr/bin/env bash
# Starts the example host: builds, deploys the parts' views, then serves example/ with
# fastcgi-mono-server4 behind nginx on 127.0.0.1 (ports from web.config's appSettings).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$here/web.config"; }
ca=$(setting CentralAdministrationPort); content=$(setting ContentPort); fcgi=$(setting FastCgiPort)
run="$here/run"

dotnet build "$here/SharePoint.Example.csproj" -nologo -v q
mkdir -p "$here/_controltemplates" "$here/_admin" "$run"
cp -r "$root/003_SharePointUsageMonitor/CONTROLTEMPLATES/SharePoint.UsageMonitor" "$here/_controltemplates/"
cp -r "$root/003_SharePointUsageMonitor/ADMIN/SharePoint.UsageMonitor" "$here/_admin/"

# Stop a host started before.
[ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
[ -f "$run/fastcgi.pid" ] && kill "$(cat "$run/fastcgi.pid")" 2>/dev/null || true
sleep 1

server() { cat <<CONF
    server {
        listen 127.0.0.1:$1;
        root $here;
        index default.aspx;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$fcgi;
        }
    }
CONF
}
cat > "$run/nginx.conf" <<CONF
pid $run/nginx.pid;
error_log $run/error.log;
events { worker_connections 64; }
http {
    access_log $run/access.log;
    client_body_temp_path $run;
    fastcgi_temp_path $run;
$(server "$ca")
$(server "$content")
}
CONF

MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$here" /socket=tcp:127.0.0.1:"$fcgi" > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
nginx -p "$run" -c "$run/nginx.conf" -e "$run/error.log"
echo "Central Administration: http://127.0.0.1:$ca/  Team site: http://127.0.0.1:$content/  News: http://127.0.0.1:$content/sites/news/"
