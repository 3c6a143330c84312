#!/usr/bin/env bash
# Builds, tests and runs the print server's parts here (Debian, dotnet SDK, Mono): see README.md.
#   run.sh build-test          build everything, run all tests
#   run.sh server-start [PORT] the portal stand-in on PORT (8088) and the service under mono-service
#   run.sh server-stop         stop both
#   run.sh manager             the service manager window
#   run.sh example-multiup | example-cms | example-publish [PORT]
# State of a run (event log, settings, portal folder, service table) is kept in $PSS_RUN (/tmp/pss-run).
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
RUN=${PSS_RUN:-/tmp/pss-run}
mkdir -p "$RUN/eventlog" "$RUN/registry" "$RUN/portal" "$RUN/services"
# Mono: backslash paths, a local event log, and the registry folder that holds the settings; the
# service table of the service control stand-in (stubs/ServiceControl).
export MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$RUN/eventlog" MONO_REGISTRY_PATH="$RUN/registry" PSS_SERVICES="$RUN/services"
lock="$RUN/services/PrintShopServer.lock"
# The service's event source is registered beforehand, as its installer does on Windows: Mono's
# local event log can create a source but not set the overflow policy that the server sets then.
mkdir -p "$RUN/eventlog/PrintShopServer/PrintShopServer"

# WinForms (the manager's window, and Application.DoEvents in the service) needs an X display.
display() {
	if [ -z "${DISPLAY:-}" ]; then
		if [ ! -s "$RUN/display" ] || ! kill -0 "$(cat "$RUN/xvfb.pid" 2>/dev/null)" 2>/dev/null; then
			rm -f "$RUN/display"
			Xvfb -displayfd 3 -screen 0 1024x768x24 3>"$RUN/display" >/dev/null 2>&1 &
			echo $! > "$RUN/xvfb.pid"
			for _ in $(seq 50); do [ -s "$RUN/display" ] && break; sleep 0.1; done
		fi
		export DISPLAY=":$(cat "$RUN/display")"
	fi
}

case "${1:-}" in
build-test)
	dotnet build "$top/PrintServer.sln" -v q -nologo
	display
	cd "$top/tests/bin/Debug"
	rc=0
	mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe Tests.dll -noshadow -noappdomain -parallel none | tee "$RUN/xunit.out" || rc=$?
	# The runner's summary as one closing line. Mono can crash after the summary, finalizing an
	# event log that watches its folder (LocalFileEventLog.Close on a disposed FileSystemWatcher):
	# a run whose summary shows no failure counts as passed.
	summary=$(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$RUN/xunit.out" | tail -1)
	[ -n "$summary" ] || { echo "the test runner ended without a summary"; exit 1; }
	read -r total errors failed skipped <<< "$summary"
	[ "$rc" -ne 0 ] && [ "$((errors + failed))" -eq 0 ] && [ "$total" -gt 0 ] && rc=0
	[ -f "$RUN/xvfb.pid" ] && kill "$(cat "$RUN/xvfb.pid")" 2>/dev/null && rm -f "$RUN/xvfb.pid" "$RUN/display"
	echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
	exit $rc
	;;
server-start)
	port=${2:-8088}
	display
	mono "$top/stubs/Portal/bin/Debug/Portal.exe" "$port" "$RUN/portal" > "$RUN/portal.out" 2>&1 &
	echo $! > "$RUN/portal.pid"
	mono-service -l:"$lock" -d:"$RUN/services" "$top/007_PrintShopServer/bin/Debug/PrintShopServer.exe"
	echo "portal stand-in on http://localhost:$port/ (folder $RUN/portal), service lock $lock, event log $RUN/eventlog"
	;;
server-stop)
	[ -f "$lock" ] && kill "$(cat "$lock")" && while [ -f "$lock" ]; do sleep 1; done
	[ -f "$RUN/portal.pid" ] && kill "$(cat "$RUN/portal.pid")" 2>/dev/null && rm -f "$RUN/portal.pid"
	[ -f "$RUN/xvfb.pid" ] && kill "$(cat "$RUN/xvfb.pid")" 2>/dev/null && rm -f "$RUN/xvfb.pid" "$RUN/display"
	true
	;;
manager)
	display
	# The print server installed in the service table; the Services console's stand-in on the PATH.
	printf '%s\n%s\n' "$top/007_PrintShopServer/bin/Debug/PrintShopServer.exe" "$(id -un)" > "$RUN/services/PrintShopServer.service"
	PATH="$top/stubs:$PATH" mono "$top/003_PrintShopServer/bin/Debug/PssManager.exe"
	;;
example-multiup)
	mono "$top/examples/MultiUpExample/bin/Debug/MultiUpExample.exe"
	;;
example-cms)
	mono "$top/examples/CmsExample/bin/Debug/CmsExample.exe"
	;;
example-publish)
	mono "$top/examples/PublishExample/bin/Debug/PublishExample.exe" "http://localhost:${2:-8088}" "$RUN/portal"
	;;
*)
	sed -n '2,8p' "$0"; exit 2
	;;
esac
