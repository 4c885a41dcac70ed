# Maps one share when no credential is stored for its host. Shares starts it with $env:driveLetter,
# $env:hostname and $env:shareName set, and reads what it prints: "Cancel" when the user dismissed
# the prompt, "Connected" once the drive is mapped.
$credential = Get-Credential -Message "Sign in to $env:hostname to open $env:shareName"
if ($credential -eq $null) {
    Write-Output "Cancel"
    exit
}

$user = $credential.UserName
$password = $credential.GetNetworkCredential().Password

net use $env:driveLetter "\\$env:hostname\$env:shareName" /user:$user $password /persistent:no
if ($LASTEXITCODE -eq 0) {
    # Kept under the host name, where the next mount looks for it.
    cmdkey /generic:$env:hostname /user:$user /pass:$password | Out-Null
    Write-Output "Connected"
}
