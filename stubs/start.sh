#!/usr/bin/env bash
# Starts the TMachInfo service here under mono-service, with the stand-ins of stubs/:
# the WMI, battery and first boot data (stubs/data) and the update-server stand-in on 127.0.0.1:8093,
# which serves stubs/feed.xml and saves the posted health logs in /tmp/tss-health-logs.
# Stop: kill "$(cat /tmp/tmachinfo.lock)"; kill "$(cat /tmp/updateserver.pid)"
set -e
cd "$(dirname "$0")/.."
dotnet build ServiceStation.sln -v q -nologo > /dev/null
export TMACHINFO_WMI_DATA=$PWD/stubs/data/wmi.xml
export TMACHINFO_BATTERY_DATA=$PWD/stubs/data/battery.txt
export TMACHINFO_FIRSTBOOT_DATA=$PWD/stubs/data/firstboot.txt
export MONO_IOMAP=all
# The service's update server setting points at the stand-in
csharp -e 'Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Solvimex\TSU\Updates", "sUpdatesURL", "http://127.0.0.1:8093/feed");'
mono stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe "$PWD/stubs/feed.xml" /tmp/tss-health-logs > /tmp/updateserver.log 2>&1 &
echo $! > /tmp/updateserver.pid
mono-service -l:/tmp/tmachinfo.lock -d:"$PWD/TSS/bin/Debug/net48" TMachInfo.exe
echo "TMachInfo service started (lock /tmp/tmachinfo.lock); update server stand-in log /tmp/updateserver.log"
