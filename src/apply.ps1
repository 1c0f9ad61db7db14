# Runs on a student PC. ScriptMaker.Build fills in the values below and puts this after the batch
# head, which runs it elevated through iex in Windows PowerShell 5.1.
$ManagerIp = '__IP__'
$FixedSeat = __SEAT__
$RegisterTask = __TASK__
$Restart = __RESTART__
$DryRun = __DRYRUN__
$ExePath = '__EXE__'
$Version = '__VER__'

$TaskName = 'TeenupSet'
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Windows.Forms, System.Drawing
[Windows.Forms.Application]::EnableVisualStyles()
$Font = New-Object Drawing.Font('Malgun Gothic', 10)
$Lines = New-Object Collections.ArrayList

function Say([string]$text) { [void]$Lines.Add(@{ Text = $text; Bad = $false }) }
function Fail([string]$text) { [void]$Lines.Add(@{ Text = $text; Bad = $true }) }
function ValueText($v) { if ($v) { "$v" } else { '(없음)' } }

function New-Form([string]$title) {
    $f = New-Object Windows.Forms.Form
    $f.Text = $title; $f.Font = $Font; $f.TopMost = $true
    $f.StartPosition = 'CenterScreen'; $f.FormBorderStyle = 'FixedDialog'
    $f.MaximizeBox = $false; $f.MinimizeBox = $false
    return $f
}

# Returns the typed text, or $null when the window was cancelled or closed.
function Read-Seat {
    $f = New-Form '좌석 번호'
    $f.ClientSize = New-Object Drawing.Size(320, 130)
    $l = New-Object Windows.Forms.Label
    $l.Text = "이 PC($env:COMPUTERNAME)의 좌석 번호를 넣어 주세요."; $l.SetBounds(12, 12, 296, 36)
    $t = New-Object Windows.Forms.TextBox; $t.SetBounds(12, 52, 296, 26)
    $ok = New-Object Windows.Forms.Button; $ok.Text = '확인'; $ok.DialogResult = 'OK'; $ok.SetBounds(132, 90, 84, 30)
    $no = New-Object Windows.Forms.Button; $no.Text = '취소'; $no.DialogResult = 'Cancel'; $no.SetBounds(224, 90, 84, 30)
    $f.AcceptButton = $ok; $f.CancelButton = $no
    $f.Controls.AddRange(@($l, $t, $ok, $no))
    $r = $f.ShowDialog()
    $s = $t.Text.Trim()
    $f.Dispose()
    if ($r -ne 'OK') { return $null }
    return $s
}

# The fixed seat, else the trailing digits of the PC name (LAB-07 -> 7), else the input window.
# Returns 0 when there is no usable number.
function Get-Seat {
    if ($FixedSeat -gt 0) { Say "좌석 번호: ${FixedSeat}번 (정한 번호)"; return $FixedSeat }
    $n = 0
    if ($env:COMPUTERNAME -match '\d+$' -and [int]::TryParse($Matches[0], [ref]$n) -and $n -gt 0) {
        Say "좌석 번호: ${n}번 (PC 이름 $env:COMPUTERNAME)"; return $n
    }
    $s = Read-Seat
    if ($null -eq $s) { Fail '좌석 번호를 넣지 않아 설정을 적지 않았습니다.'; return 0 }
    if ($s -match '^\d+$' -and [int]::TryParse($s, [ref]$n) -and $n -gt 0) { Say "좌석 번호: ${n}번 (입력)"; return $n }
    Fail "좌석 번호 '$s'는 1 이상의 숫자가 아니어서 설정을 적지 않았습니다."
    return 0
}

# This script runs elevated, maybe as another account, so the settings go to the user logged on
# at the PC. Returns $null when nobody is logged on.
function Get-LogonUser {
    $name = (Get-CimInstance Win32_ComputerSystem).UserName
    if (-not $name) { return $null }
    $sid = (New-Object Security.Principal.NTAccount($name)).Translate([Security.Principal.SecurityIdentifier]).Value
    return @{ Name = $name; Sid = $sid }
}

function Set-Client($user, [int]$seat) {
    if (-not $user) { Fail '로그온한 학생 계정을 찾지 못해 설정을 적지 않았습니다.'; return }
    if ($seat -le 0) { return }
    $path = "$($user.Sid)\Software\Teenup Exam Client"
    $k = [Microsoft.Win32.Registry]::Users.OpenSubKey($path)
    $oldIp = $null; $oldSeat = $null
    if ($k) { $oldIp = $k.GetValue('ManagerIP'); $oldSeat = $k.GetValue('SeatNo'); $k.Close() }
    Say ("감독 PC IP ($($user.Name)): " + (ValueText $oldIp) + ' → ' + $ManagerIp)
    Say ('좌석 번호 설정: ' + (ValueText $oldSeat) + ' → ' + $seat)
    if ($DryRun) { return }
    $k = [Microsoft.Win32.Registry]::Users.CreateSubKey($path)
    $k.SetValue('ManagerIP', $ManagerIp, 'String')
    $k.SetValue('SeatNo', "$seat", 'String')
    $k.Close()
}

function New-TaskParts {
    $action = New-ScheduledTaskAction -Execute $ExePath -WorkingDirectory ([IO.Path]::GetDirectoryName($ExePath))
    $settings = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -ExecutionTimeLimit ([TimeSpan]::Zero)
    return @{ Action = $action; Settings = $settings }
}

# Starts the client at any user's logon, not elevated. A task of the same name is overwritten.
function Set-LogonTask {
    $old = Get-ScheduledTask -TaskName $TaskName -ErrorAction SilentlyContinue
    $was = $null
    if ($old) { $was = $old.Actions[0].Execute }
    Say ('자동으로 켜기: ' + (ValueText $was) + ' → ' + $ExePath)
    if ($DryRun) { return }
    $p = New-TaskParts
    $users = New-ScheduledTaskPrincipal -GroupId 'S-1-5-32-545' -RunLevel Limited
    Register-ScheduledTask -TaskName $TaskName -Action $p.Action -Trigger (New-ScheduledTaskTrigger -AtLogOn) `
        -Principal $users -Settings $p.Settings -Force | Out-Null
}

# The running client is stopped, then started on the student's screen through a one-time task that
# runs as that user, since this script may run as another account.
function Restart-Client($user) {
    $procs = @(Get-Process -Name ([IO.Path]::GetFileNameWithoutExtension($ExePath)) -ErrorAction SilentlyContinue)
    if ($procs.Count -eq 0) { Say '다시 켜기: 켜져 있지 않아 그대로 둡니다.'; return }
    if (-not $user) { Fail '로그온한 학생 계정을 찾지 못해 다시 켜지 않았습니다.'; return }
    Say '다시 켜기: 켜져 있음 → 끄고 다시 켬'
    if ($DryRun) { return }
    $procs | Stop-Process -Force
    $procs | Wait-Process -Timeout 10 -ErrorAction SilentlyContinue
    $once = "$TaskName-restart"
    $p = New-TaskParts
    $me = New-ScheduledTaskPrincipal -UserId $user.Name -LogonType Interactive -RunLevel Limited
    Register-ScheduledTask -TaskName $once -Action $p.Action -Principal $me -Settings $p.Settings -Force | Out-Null
    Start-ScheduledTask -TaskName $once
    Start-Sleep -Seconds 2
    Unregister-ScheduledTask -TaskName $once -Confirm:$false
}

# One line per step, problems in red; closes by itself after 8 seconds.
function Show-Result {
    $title = "직업공통능력 시험 설정 v$Version"
    if ($DryRun) { $title += ' (시험만 하기)' }
    $f = New-Form $title
    $f.AutoSize = $true; $f.AutoSizeMode = 'GrowAndShrink'
    $panel = New-Object Windows.Forms.FlowLayoutPanel
    $panel.FlowDirection = 'TopDown'; $panel.WrapContents = $false; $panel.AutoSize = $true
    $panel.Padding = New-Object Windows.Forms.Padding(16)
    foreach ($line in $Lines) {
        $l = New-Object Windows.Forms.Label
        $l.Text = $line.Text; $l.AutoSize = $true; $l.MaximumSize = New-Object Drawing.Size(560, 0)
        $l.Margin = New-Object Windows.Forms.Padding(0, 0, 0, 8)
        if ($line.Bad) { $l.ForeColor = [Drawing.Color]::Red }
        $panel.Controls.Add($l)
    }
    $f.Controls.Add($panel)
    $timer = New-Object Windows.Forms.Timer
    $timer.Interval = 8000
    $timer.Add_Tick({ $f.Close() })
    $f.Add_Shown({ $timer.Start() })
    [void]$f.ShowDialog()
    $timer.Dispose(); $f.Dispose()
}

if ($DryRun) { Say '시험만 하기: 이 PC에서 아무것도 바꾸지 않습니다. (지금 값 → 바뀔 값)' }
$seat = 0; $user = $null
try { $seat = Get-Seat } catch { Fail ('좌석 번호: ' + $_.Exception.Message) }
try { $user = Get-LogonUser } catch { Fail ('로그온한 계정: ' + $_.Exception.Message) }
try { Set-Client $user $seat } catch { Fail ('설정 적기: ' + $_.Exception.Message) }
$exeFound = Test-Path -LiteralPath $ExePath -PathType Leaf
if (($RegisterTask -or $Restart) -and -not $exeFound) { Fail "시험 클라이언트를 찾지 못했습니다: $ExePath" }
if (-not $RegisterTask) { Say '자동으로 켜기: 고르지 않음' }
elseif ($exeFound) { try { Set-LogonTask } catch { Fail ('자동으로 켜기: ' + $_.Exception.Message) } }
if (-not $Restart) { Say '다시 켜기: 고르지 않음' }
elseif ($exeFound) { try { Restart-Client $user } catch { Fail ('다시 켜기: ' + $_.Exception.Message) } }
Show-Result
if (@($Lines | Where-Object { $_.Bad }).Count -gt 0) { exit 1 }
exit 0
