#!/bin/bash
# Builds everything and runs the tests under Mono against the PostgreSQL that
# tools/start-postgres.sh started; ends with the line "N passed, N failed".
set -e
cd "$(dirname "$0")/.."
dotnet build Backend.sln -nologo -v q
set +e
mono "$HOME/.nuget/packages/nunit.consolerunner/3.16.3/tools/nunit3-console.exe" tests/bin/Debug/net48/Backend.Tests.dll \
  --noheader --result=tests/bin/TestResult.xml | tee tests/bin/test-output.txt
code=${PIPESTATUS[0]}
grep -o 'Passed: [0-9]*, Failed: [0-9]*' tests/bin/test-output.txt | head -1 | sed -E 's/Passed: ([0-9]+), Failed: ([0-9]+)/\1 passed, \2 failed/'
exit $code
