#!/usr/bin/env bash
# Sourced by test.sh and start.sh: installs what is missing (Mono, moto), builds, and starts the
# stand-ins on this machine: the web server (stubs/server, cloud and dispensing web APIs) on
# 127.0.0.1:5057 and moto (SQS, S3, STS) on 127.0.0.1:5000, with the queue and bucket the settings name.
cd "$(dirname "${BASH_SOURCE[0]}")"
export MONO_IOMAP=all AWS_ENDPOINT_URL=http://127.0.0.1:5000 AWS_ACCESS_KEY_ID=testing \
    AWS_SECRET_ACCESS_KEY=testing AWS_DEFAULT_REGION=ap-southeast-2 DOTNET_CLI_TELEMETRY_OPTOUT=1
if ! command -v mono >/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel >/dev/null
fi
{ command -v moto_server && command -v aws; } >/dev/null || pip install -q 'moto[server]' awscli
mkdir -p .standins
# Each stand-in runs in its own session, so a Ctrl+C in the terminal stops the program alone; the EXIT trap stops them.
started=()
stop_standins() { [ ${#started[@]} -eq 0 ] || kill "${started[@]}" 2>/dev/null; }
trap stop_standins EXIT
dotnet build -nologo -v q src/DispenseWindowsService.csproj || exit 1
dotnet build -nologo -v q stubs/server/StandInServer.csproj || exit 1
if ! curl -s -o /dev/null 127.0.0.1:5000; then
    setsid moto_server -H 127.0.0.1 -p 5000 >.standins/moto.log 2>&1 & started+=($!)
fi
if ! curl -s -o /dev/null 127.0.0.1:5057/_requests; then
    (cd stubs/server && REQUESTS_DIR=../../.standins exec setsid dotnet bin/Debug/net10.0/StandInServer.dll --urls http://127.0.0.1:5057 >../../.standins/server.log 2>&1) & started+=($!)
fi
for i in $(seq 60); do
    curl -s -o /dev/null 127.0.0.1:5000 && curl -s -o /dev/null 127.0.0.1:5057/_requests && break
    sleep 1
done
# The SQS client, given the AWSHostLink address, signs for us-east-1: the queue lives there.
aws --endpoint-url "$AWS_ENDPOINT_URL" --region us-east-1 sqs create-queue --queue-name dispense-commands >/dev/null
aws --endpoint-url "$AWS_ENDPOINT_URL" s3 mb s3://dispense-logs >/dev/null 2>&1 || true
