#!/usr/bin/env bash
# Builds the whole solution and runs every test project under Mono, one project at a time
# (the service tests start the SQL Server stand-in and the epbws host on fixed local ports).
set -uo pipefail
cd "$(dirname "$0")"
dotnet build epb.sln || exit 1
dotnet test epb.sln --no-build -m:1 2>&1 | tee /tmp/epb-test.log
status=${PIPESTATUS[0]}
awk '/Passed!|Failed!/ { for (i = 1; i <= NF; i++) { if ($i == "Passed:") p += $(i+1); if ($i == "Failed:") f += $(i+1) } }
     END { printf "tests: %d passed, %d failed\n", p, f }' /tmp/epb-test.log
exit $status
