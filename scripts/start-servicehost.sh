#!/usr/bin/env bash
# Starts the service host (002): shared setup (packages, MariaDB, PDF queue), the build, the
# stand-ins on 127.0.0.1 for the servers it talks to, then NORRELIX.ServiceHost.exe under Mono's
# service host (mono-service) in the foreground, so that ServiceMain.OnStart starts the day-end SMS,
# web-order print and online-ordering workers. Ctrl+C (or SIGTERM) stops the service (OnStop) and
# everything this script started.
#
# Stand-ins: the online-ordering cloud API (stubs/online-ordering-cloud, port ONLINE_ORDERING_CLOUD_PORT,
# default 8091), the SMS gateway (stubs/sms-gateway, port SMS_GATEWAY_PORT, default 8092) and the FTPS
# mailbox (stubs/ftps: vsftpd, port FTPS_PORT, default 2121). The workers' logs are followed on this
# console.
#
# Database: the service reads the settings the Back Office saves (its Database Settings write
# service-db.json under /usr/share/PrinoRia/Config under Mono), or else a dbconfig.txt
# (/usr/share/PrinoRia/BackOffice/ or /usr/share/NORRELIX_BACKOFFICE/: host, port, database, user,
# password, one a line). When the database is there, each store's config row sms_winsms_url is
# pointed at the SMS stand-in (or at SMS_GATEWAY_URL).
set -u
. "$(dirname "$0")/common.sh"
norrelix_setup || exit 1
trap norrelix_stop EXIT
cd "$ROOT"
dotnet build 002_NORRELIX/NORRELIX.ServiceHost.csproj -v q -nologo || exit 1
BIN="$ROOT/002_NORRELIX/bin/Debug"
py=python3; "$py" -c 'import pymysql' 2>/dev/null || py=/usr/bin/python3
CLOUD_PORT="${ONLINE_ORDERING_CLOUD_PORT:-8091}"
SMS_PORT="${SMS_GATEWAY_PORT:-8092}"
SMS_URL="${SMS_GATEWAY_URL:-http://127.0.0.1:$SMS_PORT/api/batchmessage.asp}"

"$py" stubs/online-ordering-cloud/cloud_api.py --host 127.0.0.1 --port "$CLOUD_PORT" &
STARTED_PIDS+=($!)
"$py" stubs/sms-gateway/sms_gateway.py --host 127.0.0.1 --port "$SMS_PORT" &
STARTED_PIDS+=($!)
bash stubs/ftps/start-ftps.sh &
STARTED_PIDS+=($!)
sleep 2

# Points the day-end SMS worker at the gateway stand-in, in the database the Back Office set up.
"$py" - "$SMS_URL" <<'EOF'
import json, os, re, sys
import pymysql
url = sys.argv[1]
cfg = {"host": "127.0.0.1", "port": 3306, "database": "", "username": "", "password": ""}
shared = "/usr/share/PrinoRia/Config/service-db.json"
files = ["/usr/share/PrinoRia/BackOffice/dbconfig.txt", "/usr/share/NORRELIX_BACKOFFICE/dbconfig.txt"]
if os.path.exists(shared):
    text = open(shared, encoding="utf-8-sig").read()
    for key in ("host", "database", "username", "password"):
        m = re.search(r'"%s"\s*:\s*"((?:\\.|[^\\"])*)"' % key, text, re.I)
        if m:
            cfg[key] = json.loads('"%s"' % m.group(1))
    m = re.search(r'"port"\s*:\s*(\d+)', text, re.I)
    if m:
        cfg["port"] = int(m.group(1))
else:
    found = [f for f in files if os.path.exists(f)]
    if found:
        lines = open(found[0], encoding="utf-8-sig").read().splitlines() + [""] * 5
        cfg.update(host=lines[0], database=lines[2], username=lines[3], password=lines[4])
        if lines[1].strip().isdigit():
            cfg["port"] = int(lines[1])
if not cfg["database"] or not cfg["username"]:
    print("service host: no database settings yet (save them in the Back Office's Database Settings, then start again)")
    sys.exit(0)
try:
    db = pymysql.connect(host=cfg["host"], port=int(cfg["port"]), user=cfg["username"], password=cfg["password"],
                         database=cfg["database"], autocommit=True)
    with db.cursor() as cur:
        cur.execute("INSERT INTO config (store_id, key_name, value_text) SELECT id, 'sms_winsms_url', %s FROM stores "
                    "ON DUPLICATE KEY UPDATE value_text=VALUES(value_text)", (url,))
    print("service host: database %s on %s:%s; SMS gateway for its stores: %s" % (cfg["database"], cfg["host"], cfg["port"], url))
except pymysql.MySQLError as error:
    print("service host: SMS gateway not set in database %s (%s)" % (cfg["database"], error.args[-1]))
EOF

# The workers write their own log files; follow them here so each tick shows.
LOGS=(/usr/share/NORRELIX_BACKOFFICE/day_end_sms_service.log /usr/share/PrinoRia/Logs/web_order_print_service.log
      /usr/share/PrinoRia/BackOffice/online-ordering-service.log)
for f in "${LOGS[@]}"; do mkdir -p "$(dirname "$f")"; touch "$f"; done
tail -n 0 -F "${LOGS[@]}" &
STARTED_PIDS+=($!)

LOCK="$RUN_DIR/servicehost.lock"
rm -f "$LOCK"
mono-service --no-daemon -d:"$BIN" -l:"$LOCK" -m:NORRELIX.ServiceHost "$BIN/NORRELIX.ServiceHost.exe" &
svc=$!
# mono-service runs OnStop on SIGTERM; Ctrl+C is passed on as that.
trap 'kill -TERM $svc 2>/dev/null' INT TERM
wait $svc
while kill -0 $svc 2>/dev/null; do wait $svc; done
rm -f "$LOCK"
