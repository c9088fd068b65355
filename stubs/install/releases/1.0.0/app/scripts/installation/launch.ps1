# Stands in for the app's launch script: it only says what the real one would do.
param([string]$InstallRoot)
Write-Output "launch: would start the app installed in $InstallRoot"
exit 0
