#!/usr/bin/env bash
# Readies the stand-ins of README.md; installs nothing. It starts the local PostgreSQL that stands in for SQL Server,
# creates (if missing) role sa with the setting's password, database VALTAVO01, schema dbo, SQL Server's datetime and the
# table from DeviceService.sql, and registers the stand-in machine's installed programs in Mono's registry.
set -e
cd "$(dirname "$0")/.."
pg_lsclusters -h | while read -r version cluster port status rest; do
    [ "$status" = online ] || pg_ctlcluster "$version" "$cluster" start
done
sql() { runuser -u postgres -- psql -X -q -t -A -v ON_ERROR_STOP=1 "$@"; }
[ -n "$(sql -c "SELECT 1 FROM pg_roles WHERE rolname = 'sa'")" ] || sql -c "CREATE ROLE sa LOGIN PASSWORD '<password>'"
[ -n "$(sql -c "SELECT 1 FROM pg_database WHERE datname = 'VALTAVO01'")" ] || sql -c 'CREATE DATABASE "VALTAVO01" OWNER sa'
sql -d VALTAVO01 -c 'CREATE SCHEMA IF NOT EXISTS dbo AUTHORIZATION sa'
[ -n "$(sql -d VALTAVO01 -c "SELECT to_regclass('dbo.deviceservice')")" ] ||
    sql -d VALTAVO01 -c 'SET ROLE sa' -c 'CREATE DOMAIN dbo.datetime AS timestamp(3)' -c 'SET search_path = dbo' -f src/VALTAVO-Device.Service/VALTAVO.Device.Service/DeviceService.sql
csharp -e '
foreach (var app in new[] { "7-Zip 19.00 (x64)", "Google Chrome", "Microsoft Office Professional Plus 2016" })
    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + app))
        key.SetValue("DisplayName", app);'
