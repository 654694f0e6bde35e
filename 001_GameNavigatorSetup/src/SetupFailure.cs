/*
 * Turns failures of the Play setup into a SetupFailureKind and a localized message for the user.
 * Setup steps are wrapped by AtStepAsync, which tags any exception other than a cancellation with
 * the kind of step that failed, while an updater's exit code and printed output go through
 * UpdaterResult. Classify walks the exception and its InnerException chain: timeout, disk and
 * access types decide first, and otherwise the result of Step's tag and message matching, ranked
 * by Rank, wins over a guess based on type. Message and PortConflictMessage resolve a culture and
 * pass fixed texts in seven languages to PlayPairingCopy.Say.
 */
namespace GameNavigator.Setup;

/// <summary>
/// Carries an optional SetupFailureKind with the failure. Because it derives from IOException,
/// Classify also compares its HResult with the disk-full codes before treating it as a Launch hint.
/// </summary>
internal sealed class SetupLaunchException : IOException
{
    /// <summary>
    /// Null when built through the parameterless or message-only constructors, so Step falls back
    /// to matching the message text.
    /// </summary>
    internal SetupFailureKind? Kind { get; }

    /// <summary>
    /// The message is a fixed generic text, so the step is carried only by Kind, and the wrapped
    /// inner exception keeps the original detail for Classify's walk down the chain.
    /// </summary>
    internal SetupLaunchException(SetupFailureKind kind, Exception? inner = null)
        : base("Setup step failed.", inner)
    {
        Kind = kind;
    }

    /// <summary>
    /// Both remaining constructors leave Kind null.
    /// </summary>
    internal SetupLaunchException()
    {
    }

    internal SetupLaunchException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Has no members of its own: Classify returns DownloadTimeout when it meets one in the
/// InnerException chain.
/// </summary>
internal sealed class SetupDownloadTimeoutException : TimeoutException
{
}

/// <summary>
/// Stateless helpers: results depend only on the arguments, plus the current UI culture when no
/// locale is given.
/// </summary>
internal static class SetupFailureCopy
{
    /// <summary>
    /// Awaits an already-started task and passes its result through. Cancellation is rethrown
    /// unchanged, so callers can still tell a cancel from a failure. Every other exception is
    /// wrapped with the step's kind and kept as the inner exception. A task that already throws a
    /// SetupLaunchException is wrapped again, and Step then keeps whichever kind in the chain has
    /// the lower Rank.
    /// </summary>
    internal static async Task<T> AtStepAsync<T>(
        Task<T> action,
        SetupFailureKind kind)
    {
        try
        {
            return await action;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            throw new SetupLaunchException(kind, error);
        }
    }

    /// <summary>
    /// Maps an updater run to an exception, or to null for success. The order of the checks
    /// matters. With a non-zero exit, a download or list problem wins. Next, any listed phrase
    /// yields Continued, even when the exit code is zero. Otherwise zero means null, and non-zero
    /// falls back to Step's kind or Updater.
    /// </summary>
    internal static Exception? UpdaterResult(int exitCode, string output)
    {
        // Wrapping the output in an IOException lets it reuse Step's phrase matching. The
        // exception is only inspected, never thrown.
        var kind = Step(new IOException(output));
        // Example: exit code 1 with output containing "Truncated package" gives PackageShort here.
        // The same output with exit code 0 skips this branch and, with no listed phrase present,
        // returns null.
        if (exitCode != 0 && kind is SetupFailureKind.ReleaseList
            or SetupFailureKind.VersionList
            or SetupFailureKind.PackageShort
            or SetupFailureKind.PackageHash)
        {
            return new SetupLaunchException(kind!.Value);
        }
        // Each phrase is a case-insensitive substring test. The first one found returns Continued,
        // so such output is reported as an unfinished update rather than as a stopped
        // installation.
        foreach (var line in new[] { "the recorded installed Play version will continue to run",
            "The installed Play will open.",
            "every updater trust record is missing and the online key set could not be recovered",
            "已经装好的 Play 会继续打开", "已經裝好的 Play 會繼續打開",
            "入っている Play を開きます", "설치된 Play를 계속 엽니다",
            "Das installierte Play wird geoeffnet", "Le Play deja installe va s'ouvrir",
            "the installed script was left unchanged",
            "the installed Play runtime is unchanged",
            "The Play package update is left as it is." })
        {
            if (output.Contains(line, StringComparison.OrdinalIgnoreCase))
            {
                return new SetupLaunchException(SetupFailureKind.Continued);
            }
        }
        // Only Curl or Updater from Step can reach the non-zero branch. Exit code 1 with
        // "Installation failed" in the output yields Updater, and so does output with no
        // recognized text at all.
        return exitCode == 0
            ? null
            : new SetupLaunchException(kind ?? SetupFailureKind.Updater);
    }

    /// <summary>
    /// Resolves the culture the same way as Message: null uses the current UI culture, while a name
    /// goes through CultureInfo.GetCultureInfo, which throws for names it does not know. The text
    /// does not depend on any exception.
    /// </summary>
    internal static string PortConflictMessage(string? locale = null)
    {
        var culture = locale is null
            ? System.Globalization.CultureInfo.CurrentUICulture
            : System.Globalization.CultureInfo.GetCultureInfo(locale);
        return GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "游戏端没有就绪：端口 18780 已被其他程序占用。请关闭占用该端口的程序。点“完成”关闭窗口，再重新打开安装程序。",
            "遊戲端沒有就緒：連接埠 18780 已被其他程式占用。請關閉占用該連接埠的程式。點「完成」關閉視窗，再重新開啟安裝程式。",
            "Play is not ready: port 18780 is in use by another program. Close that program. Select Done to close this window, then reopen Setup.",
            "Play の準備ができていません。ポート 18780 を使用中のプログラムを閉じてください。「完了」で閉じてから、インストーラーを開き直してください。",
            "Play가 준비되지 않았습니다. 포트 18780을 사용하는 프로그램을 닫으세요. 완료를 눌러 이 창을 닫고 설치 프로그램을 다시 여세요.",
            "Play ist nicht bereit: Port 18780 wird von einem anderen Programm verwendet. Schließe dieses Programm. Schließe das Fenster mit „Fertig“ und öffne das Installationsprogramm erneut.",
            "Play n’est pas prêt : le port 18780 est utilisé par un autre programme. Fermez ce programme. Choisissez Terminé pour fermer cette fenêtre, puis rouvrez le programme d’installation.");
    }

    /// <summary>
    /// Walks the exception and each InnerException from the outermost inward. DownloadTimeout,
    /// DiskFull and AccessDenied return at the first level that matches them; the other checks only
    /// update a fallback kind. After the walk, a kind found by Step replaces that fallback, so type
    /// decides only when no tagged step or known phrase exists.
    /// </summary>
    internal static SetupFailureKind Classify(Exception error)
    {
        // The fallback when nothing matches. Message has no arm of its own for this kind, so it
        // gets the generic text.
        var kind = SetupFailureKind.Installation;
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            // The walk stops at the first level that produces DownloadTimeout, DiskFull or
            // AccessDenied, so an outer disk-full IOException hides a deeper timeout.
            if (current is SetupDownloadTimeoutException)
            {
                return SetupFailureKind.DownloadTimeout;
            }
            // Win32Exception gives its native code directly. For other types only the low 16 bits
            // of HResult are compared, so a code carried inside an HRESULT matches the same list.
            var code = current is System.ComponentModel.Win32Exception win
                ? win.NativeErrorCode
                : current.HResult & 0xFFFF;
            // The codes count only for IOException, including SetupLaunchException, and for
            // Win32Exception.
            if (current is IOException or System.ComponentModel.Win32Exception &&
                code is 0x0000001C or 0x00000027 or 0x00000070 or 0x00000718)
            {
                return SetupFailureKind.DiskFull;
            }
            // The two managed exception types count whatever their code; the code list applies
            // only to Win32Exception.
            if (current is UnauthorizedAccessException or System.Security.SecurityException ||
                (current is System.ComponentModel.Win32Exception &&
                    code is 0x00000005 or 0x0000000D))
            {
                return SetupFailureKind.AccessDenied;
            }
            // Launch and Verification overwrite the fallback at every level, so a deeper one
            // replaces an outer one. Network is set only while the fallback is still Installation:
            // an HttpRequestException inside a SetupLaunchException stays Launch, while a lone
            // HttpRequestException with no matching message becomes Network. A cancellation
            // reaching this point also becomes Network.
            if (current is SetupLaunchException or System.ComponentModel.Win32Exception)
            {
                kind = SetupFailureKind.Launch;
            }
            else if (current is InvalidDataException)
            {
                kind = SetupFailureKind.Verification;
            }
            else if (kind == SetupFailureKind.Installation &&
                     (current is System.Net.Http.HttpRequestException ||
                      current is System.Net.Sockets.SocketException ||
                      current is OperationCanceledException))
            {
                kind = SetupFailureKind.Network;
            }
        }
        // Example: a SetupLaunchException tagged PackageHash that wraps an HttpRequestException
        // leaves the fallback at Launch, but Step returns PackageHash from the tag, and that is
        // the result.
        return Step(error) ?? kind;
    }

    /// <summary>
    /// Classifies the error and picks the text for its kind; locale works as in
    /// PortConflictMessage. A kind without an arm of its own, such as Installation, uses the
    /// generic final text.
    /// </summary>
    internal static string Message(Exception error, string? locale = null)
    {
        var culture = locale is null
            ? System.Globalization.CultureInfo.CurrentUICulture
            : System.Globalization.CultureInfo.GetCultureInfo(locale);
        var text = Classify(error) switch
        {
            SetupFailureKind.DiskFull =>
                GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "游戏端安装未完成：磁盘空间不足。请清理临时目录和安装磁盘的空间，然后重试。",
            "遊戲端安裝未完成：磁碟空間不足。請清理暫存目錄和安裝磁碟的空間，然後重試。",
            "Play installation stopped: not enough disk space. Free space on the temporary and installation drives, then retry.",
            "Play のインストールに必要な空き容量がありません。一時フォルダーとインストール先のディスクを整理して再試行してください。",
            "Play를 설치할 디스크 공간이 부족합니다. 임시 폴더와 설치 드라이브의 공간을 확보한 뒤 다시 시도하세요.",
            "Play konnte nicht installiert werden: zu wenig Speicherplatz. Gib auf dem temporären und dem Installationslaufwerk Platz frei und versuche es erneut.",
            "Installation de Play arrêtée : espace disque insuffisant. Libérez de l’espace sur les disques temporaires et d’installation, puis réessayez."),
            SetupFailureKind.AccessDenied =>
                GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "游戏端安装被拒绝访问。请检查安装目录权限与安全软件的拦截记录，再重新打开安装程序。",
            "遊戲端安裝被拒絕存取。請檢查安裝目錄權限與安全軟體的攔截記錄，再重新開啟安裝程式。",
            "Access was denied while installing Play. Check installation-folder permissions and security-software alerts, then reopen Setup.",
            "Play のインストールでアクセスが拒否されました。フォルダーの権限とセキュリティソフトの記録を確認し、インストーラーを開き直してください。",
            "Play 설치 중 접근이 거부되었습니다. 설치 폴더 권한과 보안 프로그램의 차단 기록을 확인한 뒤 설치 프로그램을 다시 여세요.",
            "Der Zugriff bei der Play-Installation wurde verweigert. Prüfe Ordnerrechte und Sicherheitsmeldungen und öffne das Installationsprogramm erneut.",
            "Accès refusé pendant l’installation de Play. Vérifiez les droits du dossier et les alertes de sécurité, puis rouvrez le programme d’installation."),
            SetupFailureKind.Launch =>
                GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "游戏端安装程序无法启动或未能完成。请检查安全软件的拦截记录，重新下载安装程序后重试。",
            "遊戲端安裝程式無法啟動或未能完成。請檢查安全軟體的攔截記錄，重新下載安裝程式後重試。",
            "The Play installer could not start or finish. Check security-software alerts, download Setup again, then retry.",
            "Play のインストーラーが起動または完了できませんでした。セキュリティソフトの記録を確認し、インストーラーを再ダウンロードしてください。",
            "Play 설치 프로그램을 시작하거나 완료하지 못했습니다. 보안 프로그램의 차단 기록을 확인하고 설치 프로그램을 다시 받아 시도하세요.",
            "Das Play-Installationsprogramm konnte nicht starten oder abschließen. Prüfe Sicherheitsmeldungen, lade es erneut herunter und versuche es erneut.",
            "Le programme d’installation de Play n’a pas pu démarrer ou terminer. Vérifiez les alertes de sécurité, téléchargez-le à nouveau, puis réessayez."),
            SetupFailureKind.DownloadTimeout =>
                GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "游戏端下载已达到 15 分钟上限，已停止，已下载部分会在重试时尝试续传。请在网络较稳定时重试。",
            "遊戲端下載已達到 15 分鐘上限，已停止，已下載部分會在重試時嘗試續傳。請在網路較穩定時重試。",
            "Play download reached the 15-minute limit. It stopped. Retry will try to resume the downloaded part. Retry when the network is more stable.",
            "Play のダウンロードが上限の 15 分に達しました。停止しました。再試行時に受信済みの部分から再開を試みます。接続が安定してから再試行してください。",
            "Play 다운로드가 15분 제한에 도달하여 중지되었습니다. 다시 시도하면 받은 부분부터 이어받기를 시도합니다. 네트워크가 안정되면 다시 시도하세요.",
            "Der Play-Download hat das Limit von 15 Minuten erreicht. Er wurde gestoppt. Beim erneuten Versuch wird der vorhandene Teil nach Möglichkeit fortgesetzt. Versuche es bei stabilerem Netz erneut.",
            "Le téléchargement de Play a atteint la limite de 15 minutes. Il a été arrêté. Une nouvelle tentative essaiera de reprendre la partie déjà reçue. Réessayez avec un réseau plus stable."),
            SetupFailureKind.Network =>
                GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "从 play-downloads.example 下载游戏端没有完成。中断的可能是版本信息、发布清单或安装包。请检查网络后重试。",
            "從 play-downloads.example 下載遊戲端沒有完成。中斷的可能是版本資訊、發布清單或安裝包。請檢查網路後重試。",
            "The download from play-downloads.example did not finish. It may have been the Play version information, the release list, or the Play package. Check the network, then retry.",
            "play-downloads.example からのダウンロードが完了しませんでした。バージョン情報、公開一覧、またはパッケージの途中かもしれません。ネットワークを確認して再試行してください。",
            "play-downloads.example 에서 받기가 끝나지 않았습니다. 버전 정보, 배포 목록, 또는 설치 패키지 중 하나일 수 있습니다. 네트워크를 확인한 뒤 다시 시도하세요.",
            "Der Download von play-downloads.example wurde nicht abgeschlossen. Es kann die Play-Version, die Veröffentlichungsliste oder das Play-Paket gewesen sein. Prüfe das Netzwerk und versuche es erneut.",
            "Le téléchargement depuis play-downloads.example ne s’est pas terminé. Il peut s’agir des informations de version, de la liste de publication ou du paquet Play. Vérifiez le réseau, puis réessayez."),
            SetupFailureKind.Verification =>
                GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "游戏端安装包未通过校验。请从游戏领航师官方入口重新下载安装程序；若仍失败，请让 AI 助手提交问题反馈。",
            "遊戲端安裝包未通過校驗。請從遊戲領航師官方入口重新下載安裝程式；若仍失敗，請讓 AI 助手提交問題回饋。",
            "The Play package could not be verified. Download Setup from Game Navigator’s official site again. If it still fails, ask your AI assistant to report the problem.",
            "Play のパッケージを検証できませんでした。ゲームナビゲーターの公式サイトから再ダウンロードし、失敗が続く場合は AI アシスタントに報告を依頼してください。",
            "Play 패키지를 검증하지 못했습니다. 게임 내비게이터 공식 사이트에서 다시 받고 계속 실패하면 AI 도우미에게 문제 보고를 요청하세요.",
            "Das Play-Paket konnte nicht geprüft werden. Lade das Installationsprogramm von der offiziellen Game-Navigator-Seite erneut herunter. Bitte bei weiteren Fehlern deinen KI-Assistenten um eine Problemmeldung.",
            "Le pack Play n’a pas pu être vérifié. Téléchargez à nouveau depuis le site officiel de Game Navigator. Si l’échec persiste, demandez à votre assistant IA de le signaler."),
            SetupFailureKind.ReleaseList =>
                GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "没读到 play-downloads.example 上的发布清单，安装已停下。请检查网络后重试。",
            "沒讀到 play-downloads.example 上的發布清單，安裝已停下。請檢查網路後重試。",
            "The release list on play-downloads.example could not be read. Installation has stopped. Check the network, then retry.",
            "play-downloads.example の公開一覧を読めませんでした。インストールを止めました。ネットワークを確認して再試行してください。",
            "play-downloads.example 의 배포 목록을 읽지 못했습니다. 설치를 멈췄습니다. 네트워크를 확인한 뒤 다시 시도하세요.",
            "Die Veröffentlichungsliste auf play-downloads.example konnte nicht gelesen werden. Die Installation wurde angehalten. Prüfe das Netzwerk und versuche es erneut.",
            "La liste de publication sur play-downloads.example n’a pas pu être lue. L’installation s’est arrêtée. Vérifiez le réseau, puis réessayez."),
            SetupFailureKind.VersionList =>
                GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "没读到 play-downloads.example 上的游戏端版本信息，安装已停下。请检查网络后重试。",
            "沒讀到 play-downloads.example 上的遊戲端版本資訊，安裝已停下。請檢查網路後重試。",
            "The Play version information on play-downloads.example could not be read. Installation has stopped. Check the network, then retry.",
            "play-downloads.example の Play バージョン情報を読めませんでした。インストールを止めました。ネットワークを確認して再試行してください。",
            "play-downloads.example 의 Play 버전 정보를 읽지 못했습니다. 설치를 멈췄습니다. 네트워크를 확인한 뒤 다시 시도하세요.",
            "Die Play-Versionsangabe auf play-downloads.example konnte nicht gelesen werden. Die Installation wurde angehalten. Prüfe das Netzwerk und versuche es erneut.",
            "Les informations de version de Play sur play-downloads.example n’ont pas pu être lues. L’installation s’est arrêtée. Vérifiez le réseau, puis réessayez."),
            SetupFailureKind.PackageShort =>
                GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "游戏端安装包没有下完，安装已停下。请检查网络后重试。没下完的文件不会被当成已安装。",
            "遊戲端安裝包沒有下完，安裝已停下。請檢查網路後重試。沒下完的檔案不會被當成已安裝。",
            "The Play package did not finish downloading. Installation has stopped. Check the network, then retry. An unfinished file is not treated as installed.",
            "Play のパッケージが最後まで届きませんでした。インストールを止めました。ネットワークを確認して再試行してください。未完了のファイルはインストール済みにしません。",
            "Play 패키지가 끝까지 받아지지 않았습니다. 설치를 멈췄습니다. 네트워크를 확인한 뒤 다시 시도하세요. 끝나지 않은 파일은 설치된 것으로 보지 않습니다.",
            "Das Play-Paket wurde nicht vollständig heruntergeladen. Die Installation wurde angehalten. Prüfe das Netzwerk und versuche es erneut. Eine unvollständige Datei gilt nicht als installiert.",
            "Le paquet Play n’a pas été téléchargé en entier. L’installation s’est arrêtée. Vérifiez le réseau, puis réessayez. Un fichier incomplet n’est pas considéré comme installé."),
            SetupFailureKind.PackageHash =>
                GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "游戏端安装包和公布的校验值不一致，安装已停下。请从 play-downloads.example 重新安装。",
            "遊戲端安裝包和公布的校驗值不一致，安裝已停下。請從 play-downloads.example 重新安裝。",
            "The Play package does not match its published checksum. Installation has stopped. Install again from play-downloads.example.",
            "Play のパッケージが公開された照合値と一致しません。インストールを止めました。play-downloads.example からやり直してください。",
            "Play 패키지가 공개된 검사값과 같지 않습니다. 설치를 멈췄습니다. play-downloads.example 에서 다시 설치하세요.",
            "Das Play-Paket stimmt nicht mit dem veröffentlichten Prüfwert überein. Die Installation wurde angehalten. Installiere erneut von play-downloads.example.",
            "Le paquet Play ne correspond pas à la somme de contrôle publiée. L’installation s’est arrêtée. Réinstallez depuis play-downloads.example."),
            SetupFailureKind.Curl =>
                GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "这台电脑缺少 Windows 自带的 curl.exe，游戏端无法下载。请修复 Windows 里的 curl 后再安装。游戏领航师不会从其他网站下载 curl。",
            "這台電腦缺少 Windows 自帶的 curl.exe，遊戲端無法下載。請修復 Windows 裡的 curl 後再安裝。遊戲領航師不會從其他網站下載 curl。",
            "This PC is missing curl.exe, which comes with Windows, so Play cannot be downloaded. Repair curl in Windows, then install again. Game Navigator does not download curl from another site.",
            "このパソコンに Windows 付属の curl.exe がないため、Play をダウンロードできません。Windows の curl を修復してから再度インストールしてください。ゲームナビゲーターは他のサイトから curl を取りません。",
            "이 PC에 Windows에 포함된 curl.exe가 없어 Play를 받을 수 없습니다. Windows의 curl을 복구한 뒤 다시 설치하세요. 게임 내비게이터는 다른 사이트에서 curl을 받지 않습니다.",
            "Auf diesem PC fehlt curl.exe, das zu Windows gehört, deshalb kann Play nicht heruntergeladen werden. Repariere curl in Windows und installiere erneut. Game Navigator lädt curl nicht von einer anderen Seite.",
            "Il manque curl.exe, fourni avec Windows, donc Play ne peut pas être téléchargé. Réparez curl dans Windows, puis réinstallez. Game Navigator ne télécharge pas curl depuis un autre site."),
            SetupFailureKind.Continued =>
                GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "本次更新未完成，已安装的游戏端会继续运行。请稍后点“重试”；也可以关闭安装程序。",
            "本次更新未完成，已安裝的遊戲端會繼續執行。請稍後點「重試」；也可以關閉安裝程式。",
            "This update did not finish. Installed Play will keep running. Select Retry later, or close Setup.",
            "今回の更新は完了しませんでした。インストール済みの Play は動作を続けます。あとで「再試行」を選ぶか、閉じてください。",
            "이번 업데이트가 완료되지 않았습니다. 설치된 Play는 계속 실행됩니다. 나중에 다시 시도하거나 설치 프로그램을 닫으세요.",
            "Diese Aktualisierung wurde nicht abgeschlossen. Das installierte Play läuft weiter. Wähle später „Erneut versuchen“ oder schließe das Installationsprogramm.",
            "Cette mise à jour n’est pas terminée. Play installé continue de fonctionner. Choisissez Réessayer plus tard ou fermez le programme d’installation."),
            SetupFailureKind.Updater =>
                GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "游戏端安装脚本没有完成，安装已停下。请重试。若仍失败，把这句话告诉 AI 助手。",
            "遊戲端安裝指令碼沒有完成，安裝已停下。請重試。若仍失敗，把這句話告訴 AI 助手。",
            "The Play install script did not finish. Installation has stopped. Retry. If it fails again, tell your AI assistant this sentence.",
            "Play のインストール手順が完了しませんでした。インストールを止めました。再試行し、失敗が続く場合はこの文を AI アシスタントに伝えてください。",
            "Play 설치 스크립트가 끝나지 않았습니다. 설치를 멈췄습니다. 다시 시도하고, 계속 실패하면 이 문장을 AI 도우미에게 전하세요.",
            "Das Play-Installationsskript wurde nicht abgeschlossen. Die Installation wurde angehalten. Versuche es erneut. Wenn es wieder fehlschlägt, sage deinem KI-Assistenten diesen Satz.",
            "Le script d’installation de Play ne s’est pas terminé. L’installation s’est arrêtée. Réessayez. S’il échoue encore, dites cette phrase à votre assistant IA."),
            _ =>
                GameNavigator.Play.PlayPairingCopy.Say(
            culture,
            "游戏端安装未完成。请重新打开安装程序重试；若仍失败，请让 AI 助手提交问题反馈。",
            "遊戲端安裝未完成。請重新開啟安裝程式重試；若仍失敗，請讓 AI 助手提交問題回饋。",
            "Play installation did not finish. Reopen Setup and retry. If it still fails, ask your AI assistant to report the problem.",
            "Play のインストールが完了しませんでした。インストーラーを開き直し、失敗が続く場合は AI アシスタントに報告を依頼してください。",
            "Play 설치를 완료하지 못했습니다. 설치 프로그램을 다시 열어 시도하고 계속 실패하면 AI 도우미에게 문제 보고를 요청하세요.",
            "Die Play-Installation wurde nicht abgeschlossen. Öffne das Installationsprogramm erneut. Bitte bei weiteren Fehlern deinen KI-Assistenten um eine Problemmeldung.",
            "L’installation de Play n’a pas abouti. Rouvrez le programme et réessayez. Si l’échec persiste, demandez à votre assistant IA de le signaler.")
        };
        return text;
    }

    /// <summary>
    /// Returns the most specific step kind anywhere in the chain, or null. Each level is judged on
    /// its own: a non-null Kind on a SetupLaunchException decides that level, and otherwise its
    /// Message is matched against fixed phrases. Across levels the kind with the lowest Rank is
    /// kept. On a tie the outer kind stays, because the comparison is strict.
    /// </summary>
    private static SetupFailureKind? Step(Exception error)
    {
        SetupFailureKind? current = null;
        for (Exception? item = error; item is not null; item = item.InnerException)
        {
            var text = item.Message;
            // The first matching test decides. Curl markers are case-sensitive. The
            // case-insensitive version and manifest phrases come before the bare "integrity" test,
            // so "invalid Play integrity information" gives VersionList, not PackageHash. The
            // case-sensitive "Invalid release manifest" and "Oversized release manifest" are
            // reached only after the release-list test.
            SetupFailureKind? kind =
                item is SetupLaunchException { Kind: var stepped } && stepped is not null
                    ? stepped
                    : text.Contains("setup-step:curl", StringComparison.Ordinal) ||
                      text.Contains("needs curl.exe", StringComparison.Ordinal) ||
                      text.Contains("downloader is unavailable", StringComparison.Ordinal)
                        ? SetupFailureKind.Curl
                        : text.Contains("invalid Play version information", StringComparison.OrdinalIgnoreCase) ||
                                 text.Contains("invalid Play integrity information", StringComparison.OrdinalIgnoreCase) ||
                                 text.Contains("Release manifest download failed", StringComparison.OrdinalIgnoreCase) ||
                                 text.Contains("Play release manifest reached its deadline", StringComparison.OrdinalIgnoreCase) ||
                                 text.Contains("release manifest is too large", StringComparison.OrdinalIgnoreCase)
                            ? SetupFailureKind.VersionList
                        : text.Contains("integrity", StringComparison.OrdinalIgnoreCase)
                            ? SetupFailureKind.PackageHash
                        : IsPackageShort(text)
                            ? SetupFailureKind.PackageShort
                            : text.Contains("release list", StringComparison.OrdinalIgnoreCase)
                                ? SetupFailureKind.ReleaseList
                                : text.Contains("Invalid release manifest", StringComparison.Ordinal) ||
                                  text.Contains("Oversized release manifest", StringComparison.Ordinal)
                                    ? SetupFailureKind.VersionList
                                    : (text.Contains("setup-step:updater", StringComparison.Ordinal) ||
                                       text.Contains("Installation failed", StringComparison.Ordinal)
                                        ? SetupFailureKind.Updater
                                        : null);
            // Example: an outer SetupLaunchException tagged Updater (rank 8) wrapping an
            // IOException that says "Truncated package" (PackageShort, rank 4) ends as
            // PackageShort. A tagged Network counts as 10 and is replaced by any ranked match
            // deeper in the chain.
            if (kind is SetupFailureKind found &&
                (current is null || Rank(found) < Rank(current.Value)))
            {
                current = found;
            }
        }
        return current;
    }

    /// <summary>
    /// Case-sensitive substring tests. Any one phrase makes Step report PackageShort, unless an
    /// earlier test in Step's order already matched.
    /// </summary>
    private static bool IsPackageShort(string text)
    {
        return text.Contains("Play package size check failed", StringComparison.Ordinal) ||
               text.Contains("Play package is incomplete", StringComparison.Ordinal) ||
               text.Contains("Download ended before", StringComparison.Ordinal) ||
               text.Contains("Oversized download", StringComparison.Ordinal) ||
               text.Contains("Truncated package", StringComparison.Ordinal) ||
               text.Contains("Oversized package", StringComparison.Ordinal) ||
               text.Contains("Package body interrupted", StringComparison.Ordinal);
    }

    /// <summary>
    /// Lower numbers are preferred by Step. Kinds not listed here, including every kind set by
    /// Classify's type checks, share 10, so they never displace a listed kind or each other.
    /// </summary>
    private static int Rank(SetupFailureKind kind) => kind switch
    {
        SetupFailureKind.Curl => 1,
        SetupFailureKind.PackageHash => 3,
        SetupFailureKind.PackageShort => 4,
        SetupFailureKind.ReleaseList => 5,
        SetupFailureKind.VersionList => 6,
        SetupFailureKind.Updater => 8,
        _ => 10,
    };
}
