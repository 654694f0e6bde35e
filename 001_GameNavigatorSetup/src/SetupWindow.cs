/*
 * Installs or updates the Play program from a Windows Forms window, then keeps watching until Play
 * is reachable or has written a pairing code. The Install click runs InstallAsync, which reads the
 * latest-release JSON and checks it against the signed release list (ConfirmReleaseManifestAsync).
 * It then downloads the zip with live progress, writes the embedded updater script and runs it
 * under PowerShell, and ReadStagesAsync turns the script's stage lines into status text. After
 * success a one-second timer calls RefreshPairingCode. That method shows a fresh pairing code from
 * the handoff file, or else classifies readiness from process, port and health probes. The busy,
 * downloadCancellation and closeAfterCancellation fields tie window closing to the running
 * install, and startedAt makes the handoff check ignore files written before this install began.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GameNavigator.Contracts;
using GameNavigator.Play;

namespace GameNavigator.Setup;

internal sealed class SetupWindow : Form
{
    const string Server = "https://gamenavigator.example";
    /// <summary>
    /// Shared by every HealthOk call and disposed only when the form closes. The callback accepts
    /// the server certificate whenever the request URI is a loopback address, whatever the chain or
    /// name errors are, so the local Play endpoint answers over HTTPS.
    /// </summary>
    readonly HttpClientHandler healthHandler = new()
    {
        ServerCertificateCustomValidationCallback = (request, _, _, _) => request.RequestUri is { IsLoopback: true },
    };
    readonly Label status = new() { AutoSize = false, Dock = DockStyle.Fill, Padding = new Padding(24), TextAlign = ContentAlignment.MiddleLeft };
    readonly Button install = new() { Dock = DockStyle.Bottom, Height = 52 };
    readonly ProgressBar progress = new() { Dock = DockStyle.Bottom, Height = 6, Visible = false, Style = ProgressBarStyle.Marquee };
    readonly Panel codePanel = new() { Dock = DockStyle.Top, Height = 104, Visible = false, Padding = new Padding(24, 16, 24, 0) };
    readonly Label codeLabel = new() { Dock = DockStyle.Fill, AutoSize = false, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 36F, FontStyle.Bold) };
    readonly Button copyCode = new() { Dock = DockStyle.Right, Width = 128 };
    /// <summary>
    /// Each window gets its own temporary folder, named with a GUID in "N" format (32 hex digits).
    /// A retry after a failure reuses the same folder.
    /// </summary>
    readonly string directory = Path.Combine(Path.GetTempPath(), "GameNavigator-Setup-" + Guid.NewGuid().ToString("N"));
    readonly Button cancelDownload = new() { Dock = DockStyle.Bottom, Height = 44, Visible = false };
    /// <summary>
    /// Ticks on the UI thread, so RefreshPairingCode and its blocking probes run there too.
    /// </summary>
    readonly System.Windows.Forms.Timer pairingTimer = new() { Interval = 1000 };
    string? shownCode;
    /// <summary>
    /// busy is true for the whole of InstallAsync and blocks closing. complete switches the Install
    /// button to a Close button. closeAfterCancellation records that the user chose to close during
    /// a download, so the finally block of InstallAsync closes the window once cleanup has run.
    /// </summary>
    bool busy, complete, closeAfterCancellation;
    CancellationTokenSource? downloadCancellation;
    /// <summary>
    /// Set by RejectRelease just before it throws. When it is non-null, the catch in InstallAsync
    /// shows this sentence instead of the generic failure text, and it also deletes the temporary
    /// files.
    /// </summary>
    string? trustFailure;
    bool releaseUnsigned;
    /// <summary>
    /// startedAt marks the start of the current install, and TryReadHandoff ignores handoff files
    /// written before it. pairingWaitStartedAt is the moment the updater succeeded; it is the zero
    /// point for the elapsed time passed to the readiness classifier.
    /// </summary>
    DateTime startedAt, pairingWaitStartedAt;
    bool initialRegistration, handoffClockSkewed;

    internal SetupWindow()
    {
        Text = S("游戏领航师 · 安装游戏端", "遊戲領航師 · 安裝遊戲端", "Game Navigator · Install Play", "ゲームナビゲーター · Play のインストール", "게임 내비게이터 · Play 설치", "Game Navigator · Play installieren", "Game Navigator · Installer Play");
        ClientSize = new Size(560, 380);
        MinimumSize = new Size(480, 320);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 11F);
        // Docked controls are laid out from the last added to the first added. Adding the Fill
        // controls (codeLabel here, status below) first lets them take only the space the Top,
        // Bottom and Right controls leave. Among the bottom-docked controls, cancelDownload (added
        // last) sits lowest.
        codePanel.Controls.Add(codeLabel);
        codePanel.Controls.Add(copyCode);
        Controls.Add(status);
        Controls.Add(codePanel);
        Controls.Add(progress);
        Controls.Add(install);
        Controls.Add(cancelDownload);
        cancelDownload.Text = S("取消下载", "取消下載", "Cancel download", "ダウンロードをキャンセル", "다운로드 취소", "Download abbrechen", "Annuler le téléchargement");
        cancelDownload.Click += (_, _) =>
        {
            // Disabled at once so repeated clicks cannot cancel twice. The download loop notices
            // the cancelled token and ends in the OperationCanceledException handler of
            // InstallAsync.
            cancelDownload.Enabled = false;
            downloadCancellation?.Cancel();
        };
        copyCode.Click += (_, _) => CopyCode();
        status.Text = S(
            "把游戏端安装到这台 Windows 电脑。\n\n装好后通常会自己连上，不必发配对码。\n只有没连上，或游戏在另一台 Windows，才把 6 位配对码发回对话一次。\n已有游戏端？这次安装会更新程序，保留连接数据。",
            "把遊戲端安裝到這台 Windows 電腦。\n\n裝好後通常會自己連上，不必發配對碼。\n只有沒連上，或遊戲在另一台 Windows，才把 6 位配對碼發回對話一次。\n已有遊戲端？這次安裝會更新程式，保留連接資料。",
            "Install Play on this Windows PC.\n\nIt usually connects by itself, so you do not need to send a pairing code.\nSend the 6-digit pairing code back to the chat once only if it does not connect, or the game is on another Windows PC.\nReinstalling updates the program and keeps connection data.",
            "この Windows パソコンに Play をインストールします。\n\nふつうは自動でつながるので、ペアリングコードを送る必要はありません。\nつながらないとき、またはゲームが別の Windows にあるときだけ、6 桁のペアリングコードを会話に一度送ってください。\n既にある場合は、プログラムを更新し、接続データは残します。",
            "이 Windows PC에 Play를 설치합니다.\n\n보통은 저절로 연결되므로 페어링 코드를 보낼 필요가 없습니다.\n연결되지 않거나 게임이 다른 Windows PC에 있을 때만, 6자리 페어링 코드를 대화에 한 번 보내세요.\n이미 있다면 프로그램만 업데이트하고 연결 데이터는 유지합니다.",
            "Installiere Play auf diesem Windows-PC.\n\nDie Verbindung klappt meist von selbst, du musst keinen Kopplungscode senden.\nSchick die 6 Ziffern nur einmal zurück, wenn sie nicht klappt oder das Spiel auf einem anderen Windows-PC läuft.\nEine erneute Installation aktualisiert das Programm und behält die Verbindungsdaten.",
            "Installez Play sur ce PC Windows.\n\nLa connexion se fait en général toute seule, sans code d’appairage à envoyer.\nRenvoyez les 6 chiffres une seule fois seulement si elle échoue, ou si le jeu est sur un autre PC Windows.\nRéinstaller met le programme à jour et conserve les données de connexion.");
        install.Text = S("安装", "安裝", "Install", "インストール", "설치", "Installieren", "Installer");
        // Before install the button starts InstallAsync. Once complete is set it only closes the
        // window.
        install.Click += async (_, _) => { if (complete) Close(); else await InstallAsync(); };
        FormClosing += (_, e) =>
        {
            // Outside an install the window closes normally. During an install the close is always
            // cancelled first, and is either turned into a download cancellation or refused with a
            // message.
            if (!busy) return;
            e.Cancel = true;
            if (downloadCancellation is not null)
            {
                // MessageBox.Show runs a modal message loop, so InstallAsync may move on while the
                // question is open. That is why the cancellation source and busy are read again
                // after the answer instead of reusing the earlier check.
                if (MessageBox.Show(this, S("是否取消下载并关闭安装程序？", "是否取消下載並關閉安裝程式？", "Cancel the download and close Setup?", "ダウンロードをキャンセルして閉じますか？", "다운로드를 취소하고 설치 프로그램을 닫을까요?", "Download abbrechen und das Installationsprogramm schließen?", "Annuler le téléchargement et fermer le programme d’installation ?"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                var cancellation = downloadCancellation;
                if (cancellation is not null)
                {
                    // The close is retried from the finally block of InstallAsync after the
                    // download stops and the temporary folder is cleaned, because by then busy is
                    // false.
                    closeAfterCancellation = true;
                    cancelDownload.Enabled = false;
                    cancellation.Cancel();
                    return;
                }
                // If the whole install finished while the question was open, the close is allowed
                // to go ahead.
                if (!busy) { e.Cancel = false; return; }
            }
            // Reached once the download is over and the updater process is running; from that
            // point the install cannot be interrupted.
            MessageBox.Show(this, S("安装程序已启动，暂时无法取消。请等待此步骤完成。", "安裝程式已啟動，暫時無法取消。請等待此步驟完成。", "Installation has started and cannot be cancelled. Wait for this step to finish.", "インストール開始後はキャンセルできません。この手順が終わるまでお待ちください。", "설치가 시작되어 취소할 수 없습니다. 이 단계가 끝날 때까지 기다려 주세요.", "Die Installation läuft und kann nicht abgebrochen werden. Warte, bis dieser Schritt abgeschlossen ist.", "L’installation a commencé et ne peut plus être annulée. Attendez la fin de cette étape."), Text);
        };
        pairingTimer.Tick += (_, _) => RefreshPairingCode();
        // The timer and the shared health handler outlive every single refresh, so they are
        // released only here.
        FormClosed += (_, _) => { pairingTimer.Dispose(); healthHandler.Dispose(); };
    }

    async Task InstallAsync()
    {
        busy = true;
        install.Enabled = false;
        progress.Visible = true;
        trustFailure = null;
        progress.Style = ProgressBarStyle.Marquee;
        // Disposed when InstallAsync returns. The field copy is set back to null on every exit
        // path, so FormClosing never cancels a disposed source.
        using var cancellation = new CancellationTokenSource();
        downloadCancellation = cancellation;
        cancelDownload.Enabled = true;
        cancelDownload.Visible = true;
        startedAt = DateTime.UtcNow;
        // Read from the data folder before the updater runs, since the install itself may change
        // what that check sees. The readiness classifier uses it later.
        initialRegistration = PlayStartupTiming.NeedsInitialRegistration(PlayDataRoot());
        status.Text = S("正在下载并校验游戏端，请稍候。\n下载可能需要几分钟。安装期间请保持联网。", "正在下載並校驗遊戲端，請稍候。\n下載可能需要幾分鐘。安裝期間請保持連線。", "Downloading and verifying Play…\nThis may take several minutes. Please stay connected.", "Play をダウンロードして検証しています。\n数分かかることがあります。インストール中は接続を保ってください。", "Play를 내려받고 확인하는 중입니다.\n몇 분 걸릴 수 있습니다. 설치 중에는 연결을 유지하세요.", "Play wird heruntergeladen und geprüft…\nDas kann einige Minuten dauern. Bleib während der Installation verbunden.", "Téléchargement et vérification de Play…\nCela peut prendre plusieurs minutes. Restez connecté pendant l’installation.");
        var removeTemporaryFiles = false;
        try
        {
            Directory.CreateDirectory(directory);
            var package = await DownloadPackageAsync(directory, cancellation.Token);
            // A cancel that arrives just as the download finishes is still honoured here, before
            // the updater script is launched.
            cancellation.Token.ThrowIfCancellationRequested();
            // From here on, closing the window shows the "cannot be cancelled" message instead of
            // offering to cancel.
            downloadCancellation = null;
            cancelDownload.Visible = false;
            // The updater script is shipped as a manifest resource named "Updater"; the
            // null-forgiving operator assumes it is always embedded.
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Updater")!)
            using (var reader = new StreamReader(resource))
            {
            var script = Path.Combine(directory, "update-play.ps1");
            // Encoding.Unicode writes UTF-16 with a byte-order mark, so Windows PowerShell detects
            // the encoding instead of reading the script as the ANSI code page.
            await File.WriteAllTextAsync(script, await reader.ReadToEndAsync(), Encoding.Unicode);
            // Builds the path from the System folder instead of searching PATH, so a different
            // powershell.exe found earlier on PATH is not used.
            var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList quotes each entry on its own, so a temporary path that contains spaces
            // reaches the script as one argument.
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script, "-Server", Server, "-Force", "-PackagePath", package })
                start.ArgumentList.Add(argument);
            // With these variables removed, the child process sees only the server passed as
            // -Server, not any override inherited from this process.
            start.Environment.Remove("GAMENAVIGATOR_SERVER");
            start.Environment.Remove("GAMENAVIGATOR_PLAY_HOME");
            using var process = Process.Start(start) ?? throw new SetupLaunchException(SetupFailureKind.Updater);
            // Both pipes are drained while the process runs. If either redirected stream filled
            // its buffer unread, the script could block and WaitForExitAsync would never finish.
            var stdout = ReadStagesAsync(process.StandardOutput);
            var stderr = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            var output = await stdout;
            var error = await stderr;
            // The exit code and the combined stdout and stderr decide success. A non-null result
            // is an exception that is thrown into the general catch below.
            if (SetupFailureCopy.UpdaterResult(process.ExitCode, output + "\n" + error) is { } failure) throw failure;
            removeTemporaryFiles = true;
            complete = true;
            // Only the success path reaches here. The timer starts and one refresh runs at once,
            // so the first status appears without waiting a second.
            pairingWaitStartedAt = DateTime.UtcNow;
            install.Text = S("完成", "完成", "Done", "完了", "완료", "Fertig", "Terminé");
            status.Text = S("安装完成，正在确认游戏端是否就绪。这台电脑通常会自己连上，不必发配对码。", "安裝完成，正在確認遊戲端是否就緒。這台電腦通常會自己連上，不必發配對碼。", "Installed. Checking whether Play is ready. This PC usually connects by itself, so you do not need to send a pairing code.", "インストール完了。Play の準備を確認しています。このパソコンはふつう自動でつながるので、ペアリングコードを送る必要はありません。", "설치가 끝났습니다. Play가 준비되었는지 확인합니다. 이 PC는 보통 저절로 연결되므로 페어링 코드를 보낼 필요가 없습니다.", "Installation abgeschlossen. Es wird geprüft, ob Play bereit ist. Dieser PC verbindet sich meist von selbst, du musst keinen Kopplungscode senden.", "Installation terminée. Vérification de Play. Ce PC se connecte en général tout seul, sans code d’appairage à envoyer.");
            pairingTimer.Start();
            RefreshPairingCode();
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            removeTemporaryFiles = true;
            status.Text = S("下载已取消，临时文件已清理。可以重新安装。", "下載已取消，暫存檔案已清理。可以重新安裝。", "Download cancelled. Temporary files were removed. You can install again.", "ダウンロードをキャンセルし、一時ファイルを削除しました。再インストールできます。", "다운로드를 취소하고 임시 파일을 삭제했습니다. 다시 설치할 수 있습니다.", "Download abgebrochen. Temporäre Dateien wurden entfernt. Du kannst die Installation erneut starten.", "Téléchargement annulé. Les fichiers temporaires ont été supprimés. Vous pouvez relancer l’installation.");
            install.Text = S("安装", "安裝", "Install", "インストール", "설치", "Installieren", "Installer");
            return;
        }
        catch (Exception exception)
        {
            // After a failed trust check or a verification or hash failure, the downloaded files
            // are deleted. Other failures leave the folder in place.
            removeTemporaryFiles = trustFailure is not null || SetupFailureCopy.Classify(exception) is SetupFailureKind.Verification or SetupFailureKind.PackageHash;
            status.Text = trustFailure ?? SetupFailureCopy.Message(exception);
            install.Text = S("重试", "重試", "Retry", "再試行", "다시 시도", "Erneut versuchen", "Réessayer");
        }
        finally
        {
            downloadCancellation = null;
            cancelDownload.Visible = false;
            busy = false;
            install.Enabled = true;
            progress.Visible = false;
            if (removeTemporaryFiles)
                try { Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            if (closeAfterCancellation) Close();
        }
    }

    async Task<string> DownloadPackageAsync(string directory, CancellationToken cancellation)
    {
        // One client serves the latest-release JSON, the signed release list and the package
        // download.
        using var client = ReleaseSignatureVerifier.SetupClient(Server);
        string version;
        string expectedHash;
        long size;
        IReadOnlyList<Uri> sources;
        // The lambda only updates the status text; it is the callback ReadManifestAsync is given
        // for when the first attempt does not get through.
        using (var manifest = JsonDocument.Parse(await SetupHttpTransport.ReadManifestAsync(
            client,
            new Uri(Server + "/downloads/play/latest.json"),
            () => status.Text = S(
                "连接暂时不畅，正在重新检查最新版本…",
                "連線暫時不暢，正在重新檢查最新版本…",
                "Connection interrupted. Checking the latest version again…",
                "接続が不安定です。最新版を再確認しています…",
                "연결이 불안정합니다. 최신 버전을 다시 확인합니다…",
                "Verbindung unterbrochen. Die neueste Version wird erneut geprüft…",
                "Connexion interrompue. Nouvelle vérification de la dernière version…"),
            cancellation)))
        {
            var root = manifest.RootElement;
            // GetProperty throws KeyNotFoundException when a field is missing. The exception
            // surfaces through the general failure path of InstallAsync.
            version = root.GetProperty("version").GetString()!;
            expectedHash = root.GetProperty("sha256").GetString()!;
            size = root.GetProperty("size").GetInt64();
            // The package sources are taken from the manifest, with the server's own zip URL
            // passed as the fallback address.
            sources = SetupPackageDownload.Sources(root, new Uri(Server + "/downloads/play/play-win-x64.zip"));
            // Path.GetFileName drops any folder part, so "builds/play-win-x64.zip" passes but any
            // other file name stops the install.
            if (Path.GetFileName(root.GetProperty("file").GetString()!) != "play-win-x64.zip")
                throw new InvalidDataException("The latest release did not contain the Windows Play file.");
            // Runs inside the using block and before the download, so no bytes are fetched unless
            // the version and hash in latest.json also agree with the signed release list.
            await ConfirmReleaseManifestAsync(client, version, expectedHash, cancellation);
        }
        var destination = Path.Combine(directory, "play.zip");
        var watch = Stopwatch.StartNew();
        var lastPaint = TimeSpan.Zero;
        await SetupPackageDownload.DownloadAsync(
            client,
            sources,
            destination,
            size,
            expectedHash,
            cancellation,
            received =>
            {
                // Redraws at most about every 200 ms, and always on the final chunk so the bar
                // ends at 100%.
                if (watch.Elapsed - lastPaint > TimeSpan.FromMilliseconds(200) || received == size)
                {
                    lastPaint = watch.Elapsed;
                    // Multiplying before dividing keeps integer precision. For example, 26,214,400
                    // of 52,428,800 bytes gives 50. The marquee of the start gives way to the fill.
                    progress.Style = ProgressBarStyle.Continuous;
                    progress.Value = (int)(received * 100 / size);
                    // Divides by 1,048,576 to get MiB: 26,214,400 of 52,428,800 bytes is shown as
                    // "25.0 / 50.0 MB · 50%".
                    var amount = $"{received / 1_048_576.0:F1} / {size / 1_048_576.0:F1} MB · {progress.Value}%";
                    status.Text = string.Format(S(
                        "正在下载游戏端\n{0}\n已用时 {1}。下载完成后会校验并安装。",
                        "正在下載遊戲端\n{0}\n已用時 {1}。下載完成後會校驗並安裝。",
                        "Downloading Play\n{0}\nElapsed {1}. Verification and installation follow.",
                        "Play をダウンロードしています\n{0}\n経過 {1}。完了後に検証してインストールします。",
                        "Play를 내려받는 중\n{0}\n경과 {1}. 끝나면 확인 후 설치합니다.",
                        "Play wird heruntergeladen\n{0}\nVergangen {1}. Danach folgen Prüfung und Installation.",
                        "Téléchargement de Play\n{0}\nÉcoulé {1}. La vérification et l’installation suivent."),
                        amount, watch.Elapsed.ToString(@"mm\:ss"));
                }
            });
        return destination;
    }

    async Task ConfirmReleaseManifestAsync(HttpClient client, string playVersion, string playHash, CancellationToken cancellation)
    {
        // A 404 is returned as a status instead of an exception so that a missing release list can
        // be handled below.
        var (manifestStatus, manifestBody) = await SetupHttpTransport.TryReadAsync(client, new Uri(Server + "/downloads/release-manifest.json"), null, cancellation);
        if (string.Equals(Environment.GetEnvironmentVariable("GN_SETUP_RULE"), "gn-stable-release-signature-required", StringComparison.Ordinal))
            releaseUnsigned = false;
        // Without a release list the install goes on as unsigned, unless
        // ReleaseManifestTrust.SignatureRequired says a signature is mandatory, in which case
        // RejectRelease throws.
        if (manifestStatus == 404)
        {
            if (ReleaseManifestTrust.SignatureRequired()) RejectRelease("signature-required");
            releaseUnsigned = true;
            return;
        }
        if (manifestStatus != 200) throw new IOException("The release list could not be read.");
        var (signatureStatus, signatureBody) = await SetupHttpTransport.TryReadAsync(client, new Uri(Server + "/downloads/release-manifest.json.sig"), null, cancellation);
        // A missing signature (404) is allowed and passed on as an empty byte array, so Evaluate
        // decides what an unsigned list means. Any other status is a read failure.
        if (signatureStatus is not (200 or 404)) throw new IOException("The release list could not be read.");
        var root = PlayDataRoot();
        // Evaluate receives the list, the signature, the installed version (empty when unknown)
        // and the last sequence stored in release-sequence.txt.
        var decision = ReleaseManifestTrust.Evaluate(
            manifestBody,
            signatureStatus == 200 ? signatureBody : Array.Empty<byte>(),
            ReadInstalledPlayVersion(root),
            ReleaseManifestTrust.ReadSequence(Path.Combine(root, "release-sequence.txt")));
        if (decision.Status == ReleaseManifestStatus.Rejected) RejectRelease(decision.Reason);
        // On an unsigned warning the method returns before comparing the version and hash against
        // latest.json.
        if (decision.Status == ReleaseManifestStatus.UnsignedWarning)
        {
            releaseUnsigned = true;
            return;
        }
        // The new sequence is stored before the version and hash comparison below, so it is saved
        // even if that comparison then rejects the release.
        if (decision.RememberSequence)
            ReleaseManifestTrust.RememberSequence(Path.Combine(root, "release-sequence.txt"), decision.Sequence);
        // The signed list must name the same version as latest.json and list a play-win-x64.zip
        // hash equal to the sha256 from latest.json, ignoring case. Any mismatch is reported as
        // "bad-signature".
        if (decision.Version != playVersion
            || !ReleaseManifestTrust.TryArtifactSha256(manifestBody, "play-win-x64.zip", out var artifactHash)
            || !artifactHash.Equals(playHash, StringComparison.OrdinalIgnoreCase))
            RejectRelease("bad-signature");
    }

    void RejectRelease(string reason)
    {
        // trustFailure must be set before the throw, because the catch in InstallAsync reads it to
        // choose the message and to delete the temporary files.
        trustFailure = ReleaseManifestTrust.Sentence(reason);
        throw new InvalidDataException(trustFailure);
    }

    static string PlayDataRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GameNavigator",
        "play");

    /// <summary>
    /// Returns an empty string when the file is missing, unreadable, or longer than 64 characters
    /// after trimming, so Evaluate always receives a short string.
    /// </summary>
    static string ReadInstalledPlayVersion(string root)
    {
        try
        {
            var path = Path.Combine(root, "installed-version.txt");
            if (!File.Exists(path)) return "";
            var version = File.ReadAllText(path).Trim();
            return version.Length <= 64 ? version : "";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>
    /// Started from InstallAsync on the UI thread, so each await resumes there and status.Text can
    /// be set directly. Every line is kept for the failure check after exit.
    /// </summary>
    async Task<string> ReadStagesAsync(StreamReader reader)
    {
        var output = new StringBuilder();
        while (await reader.ReadLineAsync() is { } line)
        {
            output.AppendLine(line);
            // Lines that are not known stage markers, and "GNSTAGE:firewall-skipped", give null,
            // so the ?? keeps the status text already shown.
            status.Text = line switch
            {
                "GNSTAGE:extract" => S("校验通过，正在解压安装文件…", "校驗通過，正在解壓安裝檔案…", "Verified. Extracting files…", "検証済み。ファイルを展開しています…", "확인되었습니다. 파일을 푸는 중…", "Geprüft. Dateien werden entpackt…", "Vérifié. Extraction des fichiers…"),
                "GNSTAGE:replace" => S("正在更新程序文件，保留已有连接数据…", "正在更新程式檔案，保留已有連接資料…", "Updating program files. Keeping connection data…", "プログラムを更新しています。接続データは残します…", "프로그램 파일을 업데이트합니다. 연결 데이터는 유지합니다…", "Programmdateien werden aktualisiert. Verbindungsdaten bleiben erhalten…", "Mise à jour des fichiers. Les données de connexion sont conservées…"),
                "GNSTAGE:startup" => S("正在设置启动入口…", "正在設定啟動入口…", "Setting up the startup shortcut…", "起動用のショートカットを設定しています…", "시작 바로 가기를 설정하는 중…", "Die Startverknüpfung wird eingerichtet…", "Configuration du raccourci de démarrage…"),
                "GNSTAGE:firewall-skipped" => null,
                "GNSTAGE:install" => S("程序文件已经换上，正在启动游戏端…", "程式檔案已經換上，正在啟動遊戲端…", "The program files are in place. Starting Play…", "プログラムファイルを配置しました。Play を起動しています…", "프로그램 파일을 바꿔 두었습니다. Play를 시작하는 중…", "Die Programmdateien sind an ihrem Platz. Play wird gestartet…", "Les fichiers du programme sont en place. Démarrage de Play…"),
                "GNSTAGE:launch" => S("正在启动游戏端…", "正在啟動遊戲端…", "Starting Play…", "Play を起動しています…", "Play를 시작하는 중…", "Play wird gestartet…", "Démarrage de Play…"),
                "GNSTAGE:port-busy" => SetupFailureCopy.PortConflictMessage(),
                "GNSTAGE:launch-exited" => S("游戏端启动后退出了。", "遊戲端啟動後結束了。", "Play exited after it was started.", "Play は起動したあと終了しました。", "Play가 시작된 뒤 종료되었습니다.", "Play wurde gestartet und danach beendet.", "Play s’est fermé après le démarrage."),
                _ => null,
            } ?? status.Text;
        }
        return output.ToString();
    }

    string FirewallNote() => S("\n" + FirewallCopy.SetupNote("zh-CN"), "\n" + FirewallCopy.SetupNote("zh-TW"), "\n" + FirewallCopy.SetupNote("en"), "\n" + FirewallCopy.SetupNote("ja"), "\n" + FirewallCopy.SetupNote("ko"), "\n" + FirewallCopy.SetupNote("de"), "\n" + FirewallCopy.SetupNote("fr"));

    /// <summary>
    /// Called once when install succeeds and then every timer tick. A valid handoff code takes
    /// priority. After that comes a clock-skew message, and then the classified readiness stage.
    /// </summary>
    void RefreshPairingCode()
    {
        var elapsed = DateTime.UtcNow - pairingWaitStartedAt;
        if (TryReadHandoff(out var handoffCode, out var expires, out var requiresRelay))
        {
            ShowCode(handoffCode);
            // Rounds up to whole minutes: 4 minutes 10 seconds left is shown as "5".
            var remaining = Math.Ceiling((expires - DateTimeOffset.UtcNow).TotalMinutes);
            status.Text = requiresRelay
                ? S($"安装完成 · 上面是配对码\n\n这次还没连到网上。这台电脑仍会自己连上；对话如果在另一台电脑，把这 6 位配对码发回一次，两台要在同一个网络里。\n约 {remaining} 分钟内有效。{FirewallNote()}", $"安裝完成 · 上面是配對碼\n\n這次還沒連到網路上。這台電腦仍會自己連上；對話如果在另一台電腦，把這 6 位配對碼發回一次，兩台要在同一個網路裡。\n約 {remaining} 分鐘內有效。{FirewallNote()}", $"Installed · The pairing code is above\n\nIt has not reached the internet yet. This PC still connects by itself; if the chat is on another computer, send these 6 digits back once, and keep both on the same network.\nAbout {remaining} minute(s) left.{FirewallNote()}", $"インストール完了 · 上はペアリングコードです\n\nまだインターネット上のペアリングには届いていません。このパソコンは自動でつながります。会話が別のパソコンなら、この 6 桁を一度送り、両方を同じネットワークにしてください。\n残り約 {remaining} 分。{FirewallNote()}", $"설치 완료 · 위는 페어링 코드입니다\n\n아직 인터넷의 페어링에는 닿지 않았습니다. 이 PC는 저절로 연결됩니다. 대화가 다른 컴퓨터에 있으면 이 6자리를 한 번 보내고, 두 컴퓨터를 같은 네트워크에 두세요.\n약 {remaining}분 남았습니다.{FirewallNote()}", $"Installation abgeschlossen · Oben steht der Kopplungscode\n\nEr hat das Internet noch nicht erreicht. Dieser PC verbindet sich trotzdem von selbst; ist das Gespräch auf einem anderen Computer, schick diese 6 Ziffern einmal zurück und halte beide im selben Netzwerk.\nNoch etwa {remaining} Minute(n).{FirewallNote()}", $"Installation terminée · Le code d’appairage est ci-dessus\n\nIl n’a pas encore atteint Internet. Ce PC se connecte quand même tout seul ; si la conversation est sur un autre ordinateur, renvoyez ces 6 chiffres une fois, les deux machines sur le même réseau.\nEnviron {remaining} minute(s) restantes.{FirewallNote()}")
                : S($"安装完成 · 上面是配对码\n\n这台电脑通常会自己连上，不必发送。只有没连上，或游戏在另一台 Windows，才把这 6 位发回对话一次。\n约 {remaining} 分钟内有效。{FirewallNote()}", $"安裝完成 · 上面是配對碼\n\n這台電腦通常會自己連上，不必發送。只有沒連上，或遊戲在另一台 Windows，才把這 6 位發回對話一次。\n約 {remaining} 分鐘內有效。{FirewallNote()}", $"Installed · The pairing code is above\n\nThis PC usually connects by itself, so you do not need to send it. Send these 6 digits back to the chat once only if it does not connect, or the game is on another Windows PC.\nAbout {remaining} minute(s) left.{FirewallNote()}", $"インストール完了 · 上はペアリングコードです\n\nこのパソコンはふつう自動でつながるので、送る必要はありません。つながらないとき、またはゲームが別の Windows にあるときだけ、この 6 桁を会話に一度送ってください。\n残り約 {remaining} 分。{FirewallNote()}", $"설치 완료 · 위는 페어링 코드입니다\n\n이 PC는 보통 저절로 연결되므로 보내지 않아도 됩니다. 연결되지 않거나 게임이 다른 Windows PC에 있을 때만, 이 6자리를 대화에 한 번 보내세요.\n약 {remaining}분 남았습니다.{FirewallNote()}", $"Installation abgeschlossen · Oben steht der Kopplungscode\n\nDieser PC verbindet sich meist von selbst, du musst ihn nicht senden. Schick diese 6 Ziffern nur einmal zurück, wenn sie nicht klappt oder das Spiel auf einem anderen Windows-PC läuft.\nNoch etwa {remaining} Minute(n) gültig.{FirewallNote()}", $"Installation terminée · Le code d’appairage est ci-dessus\n\nCe PC se connecte en général tout seul, sans l’envoyer. Renvoyez ces 6 chiffres une seule fois seulement si elle échoue, ou si le jeu est sur un autre PC Windows.\nValable environ {remaining} minute(s).{FirewallNote()}");
            return;
        }
        HideCode();
        // TryReadHandoff sets this only when an expired but recently written handoff points at
        // this PC's clock.
        if (handoffClockSkewed)
        {
            status.Text = PermitClockDiagnostics.Message();
            return;
        }
        // Both pairing flags are false because this branch is reached only when no valid handoff
        // code was found. The probes run synchronously on the UI thread and can take up to about
        // 400 ms (port) and 800 ms (health).
        var stage = PlayLaunchReadiness.Classify(
            PlayProcessAlive(),
            PortOpen(),
            HealthOk(),
            hasPairingCode: false,
            hasPairingHandoff: false,
            elapsedSinceInstall: elapsed,
            initialRegistration: initialRegistration);
        status.Text = (stage switch
        {
            "port-conflict" => SetupFailureCopy.PortConflictMessage(),
            "network" => S(
                "游戏端已在运行，但还没连上。请检查网络，再从托盘生成一个新的配对码。",
                "遊戲端已在執行，但還沒連上。請檢查網路，再從托盤產生一個新的配對碼。",
                "Play is running, but it has not connected yet. Check the network, then create a new pairing code from the tray.",
                "Play は起動していますが、まだつながっていません。ネットワークを確認し、トレイから新しいペアリングコードを作ってください。",
                "Play는 실행 중이지만 아직 연결되지 않았습니다. 네트워크를 확인한 뒤 트레이에서 새 페어링 코드를 만드세요.",
                "Play läuft, ist aber noch nicht verbunden. Prüfe das Netzwerk und erstelle dann im Infobereich einen neuen Kopplungscode.",
                "Play fonctionne, mais il n’est pas encore connecté. Vérifiez le réseau, puis créez un nouveau code d’appairage depuis la zone de notification."),
            "exited" => S(
                "游戏端启动后退出了。请点“完成”关闭窗口，再重新打开安装程序以启动游戏端。",
                "遊戲端啟動後結束了。請點「完成」關閉視窗，再重新開啟安裝程式以啟動遊戲端。",
                "Play exited after it started. Select Done to close this window, then reopen Setup to start Play.",
                "Play は起動したあと終了しました。「完了」で閉じてから、インストーラーを開き直して Play を起動してください。",
                "Play가 시작된 뒤 종료되었습니다. 완료를 눌러 창을 닫고 설치 프로그램을 다시 열어 Play를 시작하세요.",
                "Play wurde gestartet und danach beendet. Schließe das Fenster mit „Fertig“ und öffne das Installationsprogramm erneut, um Play zu starten.",
                "Play s’est fermé après le démarrage. Choisissez Terminé pour fermer cette fenêtre, puis rouvrez le programme d’installation pour démarrer Play."),
            "pairing" => S(
                "游戏端正在连接，慢速网络可能需要 1–2 分钟…",
                "遊戲端正在連線，慢速網路可能需要 1–2 分鐘…",
                "Play is connecting. A slow network may need 1–2 minutes…",
                "Play に接続中です。低速回線では 1～2 分かかることがあります…",
                "Play 연결 중입니다. 느린 네트워크에서는 1~2분 걸릴 수 있습니다…",
                "Play verbindet sich. Bei langsamem Netz kann es 1–2 Minuten dauern…",
                "Connexion de Play en cours. Un réseau lent peut nécessiter 1 à 2 minutes…"),
            _ => S(
                "正在确认游戏端是否就绪…",
                "正在確認遊戲端是否就緒…",
                "Checking whether Play is ready…",
                "Play の準備を確認しています…",
                "Play가 준비되었는지 확인하는 중…",
                "Es wird geprüft, ob Play bereit ist…",
                "Vérification de Play…"),
        }) + FirewallNote();
    }

    bool TryReadHandoff(out string code, out DateTimeOffset expires, out bool requiresRelay)
    {
        code = "";
        expires = default;
        requiresRelay = false;
        // Reset on every call, so a skew found on an earlier tick does not stick once the file
        // changes.
        handoffClockSkewed = false;
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameNavigator", "play", "pairing-handoff.json");
        try
        {
            // Skips files written before this install began, which are left over from a previous
            // run, and files over 4096 bytes, before any parsing.
            if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) < startedAt || new FileInfo(path).Length > 4096) return false;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            code = document.RootElement.GetProperty("code").GetString() ?? "";
            expires = document.RootElement.GetProperty("expiresAt").GetDateTimeOffset();
            // Only a JSON true counts. A missing field, false, or a string "true" all mean no
            // relay.
            requiresRelay = document.RootElement.TryGetProperty("requiresRelay", out var relay) && relay.ValueKind == JsonValueKind.True;
            // \A and \z require exactly six ASCII digits with nothing after them, unlike $ which
            // would allow a trailing newline. ShowCode relies on this length when it splits the
            // code.
            if (!Regex.IsMatch(code, @"\A[0-9]{6}\z")) return false;
            var now = DateTimeOffset.UtcNow;
            if (expires <= now)
                // Only a file this process observed while still fresh can prove the
                // clock comparison; an old leftover handoff must not name this PC's
                // clock as the cause of the other machine's state.
                handoffClockSkewed = PermitClockDiagnostics.FreshHandoffIsAhead(
                    expires, new DateTimeOffset(File.GetLastWriteTimeUtc(path)), now);
            // An expired code is never shown, even when it led to a clock-skew report above.
            return expires > now;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or FormatException or InvalidOperationException) { return false; }
    }

    static bool PlayProcessAlive()
    {
        try
        {
            // Matches by process name without the ".exe" extension. Each returned Process object
            // is disposed whether or not any were found.
            var processes = Process.GetProcessesByName("game-navigator-play");
            try { return processes.Length > 0; }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A process we cannot inspect must not cancel the port/health checks below.
            return false;
        }
    }

    static bool PortOpen()
    {
        try
        {
            using var client = new TcpClient();
            // Wait(400) gives false if the connection has not finished in time. A refused
            // connection makes Wait throw AggregateException, which the filter turns into false.
            return client.ConnectAsync("127.0.0.1", 18780).Wait(400) && client.Connected;
        }
        catch (Exception exception) when (exception is SocketException or IOException or InvalidOperationException or AggregateException) { return false; }
    }

    bool HealthOk()
    {
        try
        {
            // disposeHandler is false so the shared handler survives this client. The 800 ms
            // timeout surfaces as TaskCanceledException.
            using var client = new HttpClient(healthHandler, false) { Timeout = TimeSpan.FromMilliseconds(800) };
            using var response = client.GetAsync("https://127.0.0.1:18780/health").GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode) return false;
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A plain text search for "ok":true, with or without one space, instead of parsing the
            // JSON body.
            return text.Contains("\"ok\":true", StringComparison.Ordinal) || text.Contains("\"ok\": true", StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Arguments are in a fixed order: simplified Chinese, traditional Chinese, English, Japanese,
    /// Korean, German, French. The choice among them is made in PlayPairingCopy.Say.
    /// </summary>
    internal static string S(string simplified, string traditional, string en, string ja, string ko, string de, string fr) => PlayPairingCopy.Say(null, simplified, traditional, en, ja, ko, de, fr);

    void ShowCode(string code)
    {
        // The labels are rewritten only when the code changes, so a "Copied" caption survives the
        // one-second refreshes for the same code. For example, "123456" is shown as "123 456".
        if (code != shownCode)
        {
            shownCode = code;
            codeLabel.Text = code[..3] + " " + code[3..];
            copyCode.Text = S("复制", "複製", "Copy", "コピー", "복사", "Kopieren", "Copier");
        }
        codePanel.Visible = true;
    }

    void HideCode()
    {
        // Clearing shownCode makes CopyCode do nothing and forces ShowCode to relabel the next
        // code, even if the same code comes back.
        shownCode = null;
        codePanel.Visible = false;
    }

    void CopyCode()
    {
        if (shownCode is null) return;
        try
        {
            // Copies the digits without the display space.
            Clipboard.SetText(shownCode);
            copyCode.Text = S("已复制", "已複製", "Copied", "コピーしました", "복사됨", "Kopiert", "Copié");
        }
        catch (ExternalException)
        {
            copyCode.Text = S("请手动输入", "請手動輸入", "Type it in", "手で入力してください", "직접 입력하세요", "Bitte eintippen", "Saisissez-le");
        }
    }
}
