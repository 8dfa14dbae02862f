#!/usr/bin/env bash
# Runs the agent on the sample site as Sitecore would: builds, lays out stubs/SampleSite in
# out/SampleSite with the Finder's build output in its bin/ and a hotfix DLL beside it, starts the
# hotfix service stand-in (unless one already listens on its port), runs the Sitecore host stand-in
# on the site once, and stops the service that it started.
set -euo pipefail
cd "$(dirname "$0")/.."
port=5155
site=out/SampleSite
finder=Jallenor.SC.Hotfix.Finder/bin/Debug/net48
dotnet build Jallenor.SC.Hotfix.sln -nologo -v q
rm -rf "$site"
mkdir -p "$site/bin"
cp -r stubs/SampleSite/. "$site"
cp -r "$finder/App_Config" "$site"
find "$finder" -maxdepth 1 -type f -exec cp {} "$site/bin" \;
# Release 1 of the product in stubs/HotfixService/data.json: SC.Hotfix.200214, file version 1.0.1.0.
echo '[assembly: System.Reflection.AssemblyFileVersion("1.0.1.0")]' > out/SC.Hotfix.200214.cs
mcs -target:library -out:"$site/bin/SC.Hotfix.200214.dll" out/SC.Hotfix.200214.cs
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
if ! listening; then
  mono stubs/HotfixService/bin/Debug/net48/HotfixService.exe "$port" stubs/HotfixService/data.json &
  service=$!
  trap 'kill $service' EXIT
  until listening; do sleep 0.2; done
fi
MONO_IOMAP=all mono "$site/bin/Sitecore.Kernel.exe" "$site"
