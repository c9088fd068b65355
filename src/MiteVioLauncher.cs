using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// The small EXE that desktop shortcuts and registry entries point at. It only locates the
// installation and hands control to the PowerShell lifecycle script shipped for the recorded
// version. When something fails it shows one friendly Korean message and, where the failing
// step recorded details, shows them with a button that opens the record folder.
internal static class MiteVioLauncher {
    private const string DisplayName = "Office Maker 2";
    private const string AppUserModelId = "MiteVio.Desktop";
    private const string LegacyProduct = "pixeling";

    // The launch script already wrote a record this build recognizes and showed its own
    // correct diagnosis, so the launcher must not write a duplicate.
    private const int Reported = 21;

    // ---- wording (friendly: no file paths, no Windows status numbers in the body) ----

    private const string ReinstallText =
        "설치 파일을 다시 내려받아 실행해 주세요. 만든 영상과 설정은 그대로 남아요.";

    // Shown when the cause of a failure is not known. Says to restart first.
    private const string RestartText =
        "Office Maker 2를 켜지 못했어요. 컴퓨터를 다시 시작한 뒤 다시 열어 보세요. "
        + "그래도 안 되면 「내용 복사」를 눌러 강사·조교에게 보내 주세요.";

    // Windows decides this, so it is the one whose text may name the restriction directly.
    private const string PolicyText =
        "이 컴퓨터는 회사·학교의 관리 정책으로 프로그램 실행이 제한돼 있어요. "
        + "개인 컴퓨터에서 써 주세요. 이 컴퓨터에서 꼭 써야 하면 "
        + "관리자에게 PowerShell 실행을 허용해 달라고 요청해 주세요.";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    // ---- shared plumbing ----

    // Last N lines of the launch-error record. Returns empty when the file is missing.
    private static string Tail(string file, int lines) {
        try {
            if (!File.Exists(file)) return "";
            // Trailing newlines are trimmed so the split yields no empty final entry that would
            // count toward the limit.
            string text = File.ReadAllText(file, Encoding.UTF8).Replace("\r\n", "\n").TrimEnd('\n');
            string[] entries = text.Split('\n');
            // For example, with 100 lines and a limit of 60, the first line taken is 40 and lines
            // 40 to 99 are returned.
            int first = Math.Max(0, entries.Length - lines);
            return string.Join("\n", entries, first, entries.Length - first);
        } catch {
            return "";
        }
    }

    // One small dialog: the friendly line, optional detail, optional folder button.
    private static void Report(string headline, string detail, string folder) {
        string text = headline + (detail.Length > 0 ? "\n\n참고 정보\n" + detail : "")
            + (folder != null ? "\n\n기록 폴더: " + folder : "");
        try {
            Application.EnableVisualStyles();
            using (Form form = new Form()) {
                form.Text = DisplayName;
                form.Font = new Font("Segoe UI", 9.75F);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.ClientSize = new Size(520, 336);
                form.BackColor = Color.White;
                form.TopMost = true;
                try { form.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
                catch { /* the icon is cosmetic */ }
                Label label = new Label {
                    Text = headline,
                    Location = new Point(20, 18),
                    Size = new Size(480, 76)
                };
                TextBox box = new TextBox {
                    Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    BackColor = Color.White,
                    Location = new Point(20, 100),
                    Size = new Size(480, 174)
                };
                Button open = new Button {
                    Text = "기록 폴더 열기",
                    Location = new Point(20, 288),
                    Size = new Size(130, 32),
                    Enabled = folder != null
                };
                Button copy = new Button {
                    Text = "내용 복사",
                    Location = new Point(292, 288),
                    Size = new Size(100, 32)
                };
                Button close = new Button {
                    Text = "닫기",
                    Location = new Point(400, 288),
                    Size = new Size(100, 32),
                    DialogResult = DialogResult.OK
                };
                copy.Click += delegate { try { Clipboard.SetText(box.Text); copy.Text = "복사했어요"; } catch { } };
                open.Click += delegate {
                    try {
                        // The folder may not exist yet when no step has written to it, so it is
                        // created before opening.
                        Directory.CreateDirectory(folder);
                        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
                    } catch { }
                };
                form.AcceptButton = close;
                form.CancelButton = close;
                form.Controls.AddRange(new Control[] { label, box, open, copy, close });
                form.Shown += delegate { form.Activate(); close.Focus(); };
                form.ShowDialog();
            }
        } catch {
            // If the custom dialog cannot be built, the same text is shown in a plain message box,
            // so the message is never lost.
            MessageBox.Show(text, DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
        }
    }

    // The record the failing step wrote: plain UTF-8 lines "<unix time>", "<headline>",
    // then detail lines.
    private static void ReportLaunchError(
        string errorFile, string state, int code
    ) {
        // An empty or missing record splits into one empty entry, so lines[0] always exists and
        // the headline falls back to RestartText.
        string[] lines = Tail(errorFile, int.MaxValue).Split('\n');
        string headline = lines.Length > 1 ? lines[1].Trim() : "";
        // The time and headline are always the first two lines; only the detail is cut, to its
        // last 58 lines, so at most 60 lines are shown.
        int first = Math.Max(2, lines.Length - 58);
        string detail = lines.Length > 2
            ? string.Join("\n", lines, first, lines.Length - first).Trim() : "";
        if (headline.Length == 0) headline = RestartText;
        // A code of 0 means the caller has no exit code to add, as on the --launch-failed path.
        if (code != 0) detail += (detail.Length > 0 ? "\n" : "") + "(코드 " + code + ")";
        Report(headline, (lines[0].Length > 0 ? lines[0] + "\n" : "") + detail, state);
    }

    // True when the file was written during this launch, not left by an earlier one.
    private static bool Fresh(string file, DateTime started) {
        try {
            return File.Exists(file)
                && File.GetLastWriteTimeUtc(file) >= started.AddSeconds(-2);
        } catch {
            return false;
        }
    }

    // Asked only on the path where nothing at all was recorded. This diagnoses; it changes
    // no policy and only chooses which sentence to show. True when PowerShell does not run
    // in full language mode, when a policy scope enforces Restricted or AllSigned, or when
    // PowerShell cannot be started at all.
    private static bool PowerShellRestricted(string powershell) {
        try {
            ProcessStartInfo inspect = new ProcessStartInfo {
                FileName = powershell,
                Arguments = "-NoProfile -NonInteractive -Command \"$ExecutionContext.SessionState.LanguageMode; "
                    + "Get-ExecutionPolicy -Scope MachinePolicy; Get-ExecutionPolicy -Scope UserPolicy\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(inspect)) {
                // Output is read asynchronously before waiting, so a full stdout pipe cannot block
                // the child while this thread waits for it to exit.
                System.Threading.Tasks.Task<string> output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(15000)) {
                    try { process.Kill(); } catch { }
                    return false; // nothing proven; the generic wording stays
                }
                // Normalizing CR first keeps Windows line endings from leaving a stray "\r" on
                // each value, which would break the exact "FullLanguage" and policy-name
                // comparisons below.
                string[] lines = output.Result.Replace("\r", "")
                    .Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // The first line is the language mode; any value other than FullLanguage counts as
                // restricted.
                if (lines.Length > 0 && lines[0].Trim() != "FullLanguage") return true;
                // The remaining lines are the MachinePolicy and UserPolicy scopes; only Restricted
                // or AllSigned there counts as enforced.
                for (int i = 1; i < lines.Length; i++) {
                    string scope = lines[i].Trim();
                    if (scope == "Restricted" || scope == "AllSigned") return true;
                }
                return false;
            }
        } catch (Win32Exception) {
            // PowerShell could not be started at all, which is one of the restricted cases this
            // method reports.
            return true;
        } catch {
            return false;
        }
    }

    // ---- entry point ----

    [STAThread]
    public static int Main(string[] args) {
        // Before any window exists, so the taskbar groups Office Maker 2 under its own icon.
        try { SetCurrentProcessExplicitAppUserModelID(AppUserModelId); } catch { }
        // This stays null until the install root is known, so an early Report shows no folder line
        // and disables the folder button.
        string state = null;
        try {
            bool isUninstall = args.Length == 1 && args[0] == "--uninstall";
            bool isFailure = args.Length == 1 && args[0] == "--launch-failed";
            // Only no arguments, a single --uninstall or a single --launch-failed are accepted;
            // anything else ends with exit code 2.
            if (args.Length > 1 || (args.Length == 1 && !isUninstall && !isFailure)) {
                Report("Office Maker 2를 여는 방법이 올바르지 않아요. "
                    + "시작 메뉴나 바탕화면의 Office Maker 2로 열어 주세요.",
                    "arguments: " + string.Join(" ", args), null);
                return 2;
            }

            string installRoot = Path.GetDirectoryName(
                Path.GetFullPath(Assembly.GetExecutingAssembly().Location));
            state = Path.Combine(installRoot, "state");
            string errorFile = Path.Combine(state, "launch-error.txt");

            // Asked to show the record of a failed launch.
            if (isFailure) {
                ReportLaunchError(errorFile, state, 0);
                return 0;
            }

            string receiptFile = Path.Combine(installRoot, "current.json");
            if (!File.Exists(receiptFile)) {
                Report("설치 정보를 찾지 못했어요. " + ReinstallText,
                    "missing: " + receiptFile, state);
                // Exit code 3 covers every problem with the installation files; 1 is used for
                // startup failures and unexpected errors.
                return 3;
            }
            string receipt = File.ReadAllText(receiptFile, Encoding.UTF8);
            // The version must be exactly three dot-separated number groups, for example "1.4.12",
            // so it can only become a plain folder name under releases.
            Match version = Regex.Match(receipt, "\"version\"\\s*:\\s*\"(\\d+\\.\\d+\\.\\d+)\"");
            // The product name is matched as the literal LegacyProduct value; a receipt for any
            // other product counts as broken.
            bool named = Regex.IsMatch(receipt, "\"product\"\\s*:\\s*\"" + LegacyProduct + "\"");
            if (!version.Success || !named) {
                Report("설치 정보가 망가졌어요. " + ReinstallText,
                    "invalid: " + receiptFile, state);
                return 3;
            }

            string script = Path.Combine(installRoot, "releases", version.Groups[1].Value,
                "app", "scripts", "installation", isUninstall ? "uninstall.ps1" : "launch.ps1");
            if (!File.Exists(script)) {
                Report("앱 파일 일부가 없어요(백신이 지웠을 수 있어요). "
                    + ReinstallText, "missing: " + script, state);
                return 3;
            }

            string powershell = Path.Combine(Environment.SystemDirectory,
                "WindowsPowerShell", "v1.0", "powershell.exe");
            ProcessStartInfo info = new ProcessStartInfo {
                FileName = powershell,
                // execution policy for this process only, without changing the machine's
                Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + script
                    + "\" -InstallRoot \"" + installRoot + "\"",
                // never the install folder when uninstalling: it must stay removable
                WorkingDirectory = isUninstall ? Path.GetTempPath() : installRoot,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // No ambient Node settings and no ambient provider credentials reach the app.
            string[] stripped = {
                "NODE_OPTIONS", "NODE_PATH", "ELECTRON_RUN_AS_NODE",
                "OPENAI_API_KEY", "CODEX_API_KEY", "CODEX_ACCESS_TOKEN",
                "GH_TOKEN", "GITHUB_TOKEN", "GH_ENTERPRISE_TOKEN"
            };
            // Removing a variable that is not set is harmless, so the list can name variables that
            // may be absent.
            foreach (string variable in stripped) info.EnvironmentVariables.Remove(variable);

            DateTime started = DateTime.UtcNow;
            Process child;
            try {
                // A Win32Exception while starting PowerShell is reported with the policy wording,
                // the one cause Windows itself decides.
                child = Process.Start(info);
            } catch (Win32Exception startError) {
                Report(PolicyText, startError.Message, state);
                return 1;
            }
            using (Process process = child) {
                if (isUninstall) {
                    // Uninstall waits with no time limit and passes the script's exit code through
                    // unchanged.
                    process.WaitForExit();
                    return process.ExitCode;
                }
                // Only a launch that ends within 20 seconds is judged; a script still running
                // after that is treated as a window that is slow to open.
                if (process.WaitForExit(20000)) {
                    // Exit code 21 means the script already showed its own diagnosis, so it counts
                    // as success here and no second dialog is shown.
                    if (process.ExitCode == 0 || process.ExitCode == Reported) return 0;
                    // The launch script normally records the reason before exiting.
                    if (Fresh(errorFile, started)) {
                        ReportLaunchError(errorFile, state, process.ExitCode);
                    } else if (PowerShellRestricted(powershell)) {
                        // Diagnoses one condition only (Windows policy), so the cause is known.
                        Report(PolicyText, "PowerShell exit code " + process.ExitCode, state);
                    } else {
                        // Nothing recorded and no recognized cause: recommend one restart
                        // first, and keep the failure as detail in case the cause is the
                        // computer itself. Pretending to know would lead the user to the
                        // wrong conclusion about their own machine.
                        Report(RestartText,
                            "PowerShell exit code " + process.ExitCode + ", no launch record",
                            state);
                    }
                    return process.ExitCode;
                }
                // Still running past 20 seconds: the window is taking long to open. Nothing failed.
                return 0;
            }
        } catch (Exception error) {
            // State may still be null here when the failure happened before the install root was
            // resolved.
            Report(RestartText, error.Message, state);
            return 1;
        }
    }
}
