/*
 * Tests the launcher by calling its Main in-process and checking the exit code and the error
 * dialog it opens. Each case writes a receipt, PowerShell scripts and sometimes a launch record
 * into the install root, then calls Run. Run hooks Application.Idle to read and close the dialog.
 * The constructor and Dispose set up and remove these files, folders, environment variables and
 * the working directory around each case, because xUnit builds a fresh instance for every case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Drives the launcher through its own Main, as a shortcut does, with real PowerShell as its host.
// One class: the cases share the current directory, the environment and the install root.
public sealed class MiteVioLauncherTests : IDisposable {
    /// <summary>
    /// Fragments of the dialog wording, matched only with StartsWith or Contains, so the full
    /// sentences can change around them.
    /// </summary>
    private const string Restart = "Office Maker 2를 켜지 못했어요.";
    private const string Policy = "관리 정책";
    private const string Reinstall = "설치 파일을 다시 내려받아";

    private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly Assembly Launcher =
        Assembly.LoadFrom(Path.Combine(Output, "MiteVioLauncher.exe"));
    /// <summary>
    /// The install root is the folder the launcher was loaded from, which is the test output
    /// folder. That is why Dispose deletes the receipt, releases and state from there.
    /// </summary>
    private static readonly string Root = Path.GetDirectoryName(Launcher.Location);
    private static readonly string Stubs =
        Path.GetFullPath(Path.Combine(Output, "..", "..", "..", "..", "stubs"));

    /// <summary>
    /// The receipt names the product and version; with the scripts path it must match
    /// releases/1.0.0 for a launch to proceed.
    /// </summary>
    private readonly string receipt = Path.Combine(Root, "current.json");
    private readonly string scripts =
        Path.Combine(Root, "releases", "1.0.0", "app", "scripts", "installation");
    private readonly string state = Path.Combine(Root, "state");
    private readonly string record = Path.Combine(Root, "state", "launch-error.txt");
    /// <summary>
    /// A GUID in "N" format gives each case its own temp folder, so cases cannot see each other's
    /// files.
    /// </summary>
    private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string home = Environment.CurrentDirectory;

    private sealed class Dialog {
        public string Headline, Text;
        public bool Folder;
    }

    public MiteVioLauncherTests() {
        Environment.CurrentDirectory = Stubs;
        Directory.CreateDirectory(scripts);
        Directory.CreateDirectory(temp);
        // The default receipt matches the 1.0.0 release folder created just above, so every case
        // starts from a valid installation.
        Receipt("{ \"product\": \"pixeling\", \"version\": \"1.0.0\" }");
    }

    public void Dispose() {
        Environment.CurrentDirectory = home;
        // Environment variables are process-wide, so values set by one case are cleared here to
        // keep them out of later cases.
        foreach (string variable in new[] { "GITHUB_TOKEN", "NODE_OPTIONS", "MITEVIO_KEPT" })
            Environment.SetEnvironmentVariable(variable, null);
        File.Delete(receipt);
        foreach (string folder in new[] { Path.Combine(Root, "releases"), state, temp })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    private void Receipt(string json) => File.WriteAllText(receipt, json);

    private void Script(string name, string body) => File.WriteAllText(
        Path.Combine(scripts, name), "param([string]$InstallRoot)\n" + body + "\n");

    private void Record(params string[] lines) {
        Directory.CreateDirectory(state);
        File.WriteAllLines(record, lines);
    }

    private static Button Button(Form form, string text) =>
        form.Controls.OfType<Button>().Single(button => button.Text == text);

    // Calls Main as Windows does. The dialog, if one opens, is read, handed to act and closed.
    private static (int Code, Dialog Dialog) Run(Action<Form> act, params string[] args) {
        Dialog seen = null;
        // Reads the first open form once. The null check on seen stops further idle events, which
        // keep firing after Close, from reading it again. Single throws unless there is exactly
        // one Label and one TextBox. Line endings are normalised so asserts can use \n.
        EventHandler idle = (sender, e) => {
            if (seen != null || Application.OpenForms.Count == 0) return;
            Form form = Application.OpenForms[0];
            seen = new Dialog {
                Headline = form.Controls.OfType<Label>().Single().Text,
                Text = form.Controls.OfType<TextBox>().Single().Text.Replace("\r\n", "\n"),
                Folder = Button(form, "기록 폴더 열기").Enabled
            };
            act?.Invoke(form);
            form.Close();
        };
        Application.Idle += idle;
        try {
            // Main takes a string[], so args is wrapped in an object[] to be passed as one
            // argument. If no dialog opens, seen stays null.
            return ((int)Launcher.EntryPoint.Invoke(null, new object[] { args }), seen);
        } finally {
            // Application.Idle is static, so the handler must be removed or it would act on
            // dialogs in later cases.
            Application.Idle -= idle;
        }
    }

    private static (int Code, Dialog Dialog) Run(params string[] args) => Run(null, args);

    [Fact]
    public void LaunchRunsTheScriptInTheInstallRootWithoutTheListedVariables() {
        string seen = Path.Combine(temp, "seen.txt");
        Environment.SetEnvironmentVariable("GITHUB_TOKEN", "token");
        Environment.SetEnvironmentVariable("NODE_OPTIONS", "--inspect");
        Environment.SetEnvironmentVariable("MITEVIO_KEPT", "kept");
        Script("launch.ps1", "@($InstallRoot, (Get-Location).Path, \"[$env:GITHUB_TOKEN]\", "
            + "\"[$env:NODE_OPTIONS]\", $env:MITEVIO_KEPT) | Set-Content '" + seen + "'");
        var run = Run();
        Assert.Equal(0, run.Code);
        Assert.Null(run.Dialog);
        // Both the parameter and the working directory are the install root. The two listed
        // variables arrive empty, while an unlisted one is kept.
        Assert.Equal(new[] { Root, Root, "[]", "[]", "kept" }, File.ReadAllLines(seen));

        // With no launch record, a nonzero exit from launch.ps1 still gives code 0 and no dialog.
        Script("launch.ps1", "exit 21");
        run = Run();
        Assert.Equal(0, run.Code);
        Assert.Null(run.Dialog);
    }

    [Fact]
    public void FailedLaunchShowsItsFreshRecordWithTheCode() {
        Script("launch.ps1", "New-Item -ItemType Directory -Force (Join-Path $InstallRoot state) | Out-Null\n"
            + "Set-Content (Join-Path $InstallRoot state/launch-error.txt) "
            + "@('1700000000', 'Headline from the record', 'detail one', 'detail two')\nexit 5");
        var run = Run();
        Assert.Equal(5, run.Code);
        Assert.Equal("Headline from the record", run.Dialog.Headline);
        // The text holds the record's first line, then its details, then the exit code; the second
        // line became the headline.
        Assert.Contains("1700000000\ndetail one\ndetail two\n(코드 5)", run.Dialog.Text);
        Assert.Contains("기록 폴더: " + state, run.Dialog.Text);
    }

    [Fact]
    public void FailedLaunchWithAnOldRecordShowsTheRestartWording() {
        Record("1600000000", "Headline of an earlier launch");
        // Backdating the record by an hour makes it stale, so it is ignored and the generic
        // restart wording is shown instead.
        File.SetLastWriteTimeUtc(record, DateTime.UtcNow.AddHours(-1));
        Script("launch.ps1", "exit 6");
        var run = Run();
        Assert.Equal(6, run.Code);
        Assert.StartsWith(Restart, run.Dialog.Headline);
        Assert.Contains("PowerShell exit code 6, no launch record", run.Dialog.Text);
    }

    [Fact]
    public void PowerShellThatCannotRunTheScriptShowsThePolicyWording() {
        Script("launch.ps1", "exit 0");
        // With the working directory moved to temp, the launcher's PowerShell call is expected to
        // fail with code 1 and the policy wording.
        Environment.CurrentDirectory = temp;
        var run = Run();
        Assert.Equal(1, run.Code);
        Assert.Contains(Policy, run.Dialog.Headline);

        string powershell = Path.Combine(temp, "WindowsPowerShell", "v1.0", "powershell.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(powershell));
        // A shell script that exits 1 when called with -File and otherwise prints
        // ConstrainedLanguage; chmod makes it runnable.
        File.WriteAllText(powershell,
            "#!/bin/sh\ncase \"$*\" in *-File*) exit 1;; esac\necho ConstrainedLanguage\n");
        Process.Start("chmod", "+x " + powershell).WaitForExit();
        run = Run();
        Assert.Equal(1, run.Code);
        Assert.Contains(Policy, run.Dialog.Headline);
        Assert.Contains("PowerShell exit code 1", run.Dialog.Text);
    }

    [Fact]
    public void BrokenInstallationShowsTheReinstallWording() {
        Script("launch.ps1", "exit 0");
        // A missing receipt, a wrong product, a two-part version and a version with no release
        // folder must each give code 3.
        foreach (string json in new[] {
            null,
            "{ \"product\": \"other\", \"version\": \"1.0.0\" }",
            "{ \"product\": \"pixeling\", \"version\": \"1.0\" }",
            "{ \"product\": \"pixeling\", \"version\": \"9.9.9\" }"
        }) {
            if (json == null) File.Delete(receipt); else Receipt(json);
            var run = Run();
            Assert.Equal(3, run.Code);
            Assert.Contains(Reinstall, run.Dialog.Headline);
        }
    }

    [Fact]
    public void UninstallRunsOutsideTheInstallRootAndPassesItsCodeThrough() {
        string seen = Path.Combine(temp, "seen.txt");
        Script("uninstall.ps1", "(Get-Location).Path | Set-Content '" + seen + "'\nexit 4");
        var run = Run("--uninstall");
        Assert.Equal(4, run.Code);
        Assert.Null(run.Dialog);
        // GetTempPath ends with a separator, so both sides are trimmed of '/' before comparing.
        Assert.Equal(Path.GetTempPath().TrimEnd('/'), File.ReadAllText(seen).Trim().TrimEnd('/'));
    }

    [Fact]
    public void LaunchFailedShowsTheRecordAndItsButtonsWork() {
        // A long record keeps its time and headline; only its detail is cut to the last 58 lines.
        Record(new[] { "1700000000", "Headline from the record" }
            .Concat(Enumerable.Range(1, 70).Select(i => "detail " + i)).ToArray());
        var run = Run("--launch-failed");
        Assert.Equal(0, run.Code);
        Assert.Equal("Headline from the record", run.Dialog.Headline);
        // 70 details minus the kept 58 leaves detail 13 as the first one shown, right after the
        // time line.
        Assert.Contains("1700000000\ndetail 13\n", run.Dialog.Text);
        Assert.DoesNotContain("(코드", run.Dialog.Text);

        // Without the state folder, the second run has no record and falls back to the restart
        // wording. The test then expects the folder button to create the folder.
        Directory.Delete(state, true);
        string copied = null;
        run = Run(form => {
            Button(form, "내용 복사").PerformClick();
            copied = Clipboard.GetText();
            Button(form, "기록 폴더 열기").PerformClick();
        }, "--launch-failed");
        Assert.Equal(0, run.Code);
        Assert.StartsWith(Restart, run.Dialog.Headline);
        Assert.Equal(run.Dialog.Text, copied?.Replace("\r\n", "\n"));
        Assert.True(Directory.Exists(state));
    }

    [Fact]
    public void WrongArgumentsAreNamedWithoutTheFolderButton() {
        // An unknown flag and two valid flags together are both rejected with code 2.
        foreach (string[] args in new[] {
            new[] { "--bogus" }, new[] { "--uninstall", "--launch-failed" }
        }) {
            var run = Run(args);
            Assert.Equal(2, run.Code);
            Assert.Contains("arguments: " + string.Join(" ", args), run.Dialog.Text);
            Assert.False(run.Dialog.Folder);
        }
    }
}
