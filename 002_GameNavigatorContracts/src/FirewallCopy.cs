/*
 * Supplies the localized text shown when another device cannot reach the game PC because of the
 * Windows firewall, along with the opt-in prompt, button labels and the tray menu entry. Every
 * public text method passes seven fixed translations to Pick, which picks one by exact locale code
 * and returns English for null or any unmatched code. CurrentLocale turns the Windows display
 * culture into codes of the same form Pick matches. PairingGuidance is the only method that
 * chooses among messages, based on a PlayFirewallState. Nothing is stored: all members are static,
 * and only CurrentLocale reads outside state (the current UI culture).
 */
using System;
using System.Globalization;

namespace GameNavigator.Contracts;

/// <summary>Copy users see when the Windows firewall, not Play, is what stops another
/// device — and the prompt that offers to fix it.</summary>
public static class FirewallCopy
{
    /// <summary>
    /// Waiting message for a non-public network whose firewall rule is not yet reported as "yes";
    /// PairingGuidance returns it in that case, and it refers to the Allow and Retry labels by
    /// their exact text.
    /// </summary>
    public static string PairingWait(string? locale = null) => Pick(locale,
        "请到电脑上点「允许」，然后重试连接。没看到提示时，点「重试」让游戏端再次提示。",
        "請到電腦上點「允許」，然後重試連線。沒看到提示時，點「重試」讓遊戲端再次提示。",
        "On your PC, choose Allow, then retry the connection. If no prompt appears, choose Retry to ask Play again.",
        "パソコンで「許可」を選び、接続を再試行してください。表示がなければ「再試行」で Play に再表示します。",
        "PC에서 ‘허용’을 누른 뒤 다시 연결하세요. 안내가 없으면 ‘다시 시도’를 눌러 Play에 다시 표시하세요.",
        "Wähle auf dem PC „Erlauben“ und verbinde dich erneut. Fehlt die Meldung, wähle „Erneut versuchen“.",
        "Sur le PC, choisissez « Autoriser », puis réessayez la connexion. Sans invite, choisissez « Réessayer » pour la redemander à Play.");

    /// <summary>
    /// Button label whose text PairingWait quotes word for word in every language, so a change here
    /// needs the matching change there.
    /// </summary>
    public static string Retry(string? locale = null) => Pick(locale, "重试", "重試", "Retry", "再試行", "다시 시도", "Erneut versuchen", "Réessayer");

    /// <summary>
    /// Success message that PairingGuidance returns only when the network is not "public" and Rule
    /// is exactly "yes".
    /// </summary>
    public static string PairingReady(string? locale = null) => Pick(locale, "电脑端已允许家庭网络连接。请回到领航端重试连接。",
        "電腦端已允許家庭網路連線。請回到領航端重試連線。",
        "Home-network access is allowed on the PC. Return to Navigator and retry the connection.",
        "パソコンで家庭内ネットワークの接続が許可されました。Navigator に戻って接続を再試行してください。",
        "PC에서 집 네트워크 연결이 허용되었습니다. Navigator로 돌아가 다시 연결하세요.",
        "Der PC erlaubt Verbindungen im Heimnetz. Kehre zu Navigator zurück und verbinde dich erneut.",
        "Le PC autorise les connexions sur le réseau domestique. Revenez dans Navigator et réessayez la connexion.");

    /// <summary>
    /// Picks one of three messages, and the public-network check comes first. Network "public"
    /// always yields PublicNetwork whatever Rule says. Any other Network value, including null,
    /// falls through to the Rule test. For example, Network "private" with Rule "no" gives
    /// PairingWait, and Network "public" with Rule "yes" still gives PublicNetwork.
    /// </summary>
    public static string PairingGuidance(PlayFirewallState state, string? locale = null)
    {
        // Both tests are exact, case-sensitive string comparisons, so "Public" or "YES" do not
        // match and land on the other branch: PairingWait rather than PairingReady.
        if (state.Network != "public") return state.Rule == "yes" ? PairingReady(locale) : PairingWait(locale);
        return PublicNetwork(locale);
    }

    /// <summary>
    /// Action label for starting a connection to the game PC.
    /// </summary>
    public static string OpenPairing(string? locale = null) => Pick(locale, "连接游戏电脑", "連線遊戲電腦", "Connect to the gaming PC", "ゲーム用 PC に接続", "게임 PC에 연결", "Mit dem Spiele-PC verbinden", "Se connecter au PC de jeu");

    /// <summary>
    /// States the firewall scope that Body also describes: private or home networks only, never
    /// public ones.
    /// </summary>
    public static string NetworkScope(string? locale = null) => Pick(locale,
        "手机和其他电脑连接仅限专用（家庭）网络，不对公用网络开放。",
        "手機及其他電腦的防火牆連線只限私人（家用）網路，不開放公用網路。",
        "Connections from phones and other computers work on private (home) networks only, never public ones.",
        "スマートフォンや別のパソコンの接続はプライベート（家庭）ネットワークのみで、公衆ネットワークには開放しません。",
        "휴대폰과 다른 컴퓨터의 연결은 개인(집) 네트워크에만 허용되며 공용 네트워크에는 열리지 않습니다.",
        "Verbindungen von Handys und anderen Computern gelten nur für private (Heim-)Netzwerke, nie für öffentliche.",
        "Les connexions depuis un téléphone ou un autre ordinateur sont autorisées seulement sur les réseaux privés (domestiques), jamais publics.");

    /// <summary>The user's Windows display language as a locale code.</summary>
    public static string CurrentLocale()
    {
        // Reads CurrentUICulture, the display language, rather than CurrentCulture, the formatting
        // culture, so a user with English Windows and regional number formats still gets English
        // text.
        var name = CultureInfo.CurrentUICulture.Name;
        // Chinese needs a script choice rather than just the language subtag. Any zh culture whose
        // name contains TW, HK, MO or Hant, as a case-insensitive substring, maps to zh-TW
        // (Traditional); every other zh culture maps to zh-CN. For example, "zh-Hant-HK" and
        // "zh-MO" give zh-TW, while "zh-SG", "zh-Hans" and bare "zh" give zh-CN.
        if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return name.Contains("TW", StringComparison.OrdinalIgnoreCase)
                || name.Contains("HK", StringComparison.OrdinalIgnoreCase)
                || name.Contains("MO", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
                ? "zh-TW" : "zh-CN";
        // Other cultures reduce to the lowercase language subtag, such as "ja-JP" to "ja", "de-AT"
        // to "de" and "fr-CA" to "fr". Languages Pick does not list, such as "pt-BR" becoming
        // "pt", come back as that code and then resolve to English inside Pick.
        return name.Split('-')[0].ToLowerInvariant();
    }

    // The two-device opt-in prompt, in every language Play ships.
    public static string Title(string? locale = null) => Pick(locale,
        "允许手机或其他电脑连接游戏端？",
        "允許手機或其他電腦連線遊戲端？",
        "Allow your phone or another computer to connect to Play?",
        "スマートフォンや別のパソコンから Play への接続を許可しますか？",
        "휴대폰이나 다른 컴퓨터의 Play 연결을 허용할까요?",
        "Verbindung von Handy oder anderem Computer mit Play erlauben?",
        "Autoriser votre téléphone ou un autre ordinateur à se connecter à Play ?");

    /// <summary>
    /// Explains what choosing Allow does before the user commits: an administrator approval step,
    /// private networks only, removal on uninstall, and no effect on local use.
    /// </summary>
    public static string Body(string? locale = null) => Pick(locale,
        "领航端在另一台设备上，需要 Windows 放行游戏端（只在家庭/专用网络，不开放公用网络，卸载时自动移除）。点「允许」后 Windows 会要求管理员确认；如果你不是这台电脑的管理员，请让管理员输入密码。不允许也不影响在这台电脑上使用。",
        "領航端在另一台裝置上，需要 Windows 放行遊戲端（只在家庭／私人網路，不開放公用網路，解除安裝時自動移除）。點「允許」後 Windows 會要求管理員確認；如果你不是這台電腦的管理員，請讓管理員輸入密碼。不允許也不影響在這台電腦上使用。",
        "Navigator is on another device, so Windows needs to let Play through. This applies to home/private networks only, never public ones, and is removed when you uninstall. After you choose Allow, Windows asks for administrator approval. If you aren't this PC's administrator, ask them to enter their password. Saying no doesn't affect using Play on this PC.",
        "Navigator は別の端末にあるため、Windows で Play の接続を許可する必要があります。家庭内・プライベートネットワークのみが対象で、パブリックネットワークには開放せず、アンインストール時に削除します。「許可」を選ぶと Windows が管理者の承認を求めます。この PC の管理者でない場合は、管理者にパスワードの入力を依頼してください。許可しなくても、この PC での利用には影響しません。",
        "Navigator가 다른 기기에 있어 Windows에서 Play 연결을 허용해야 합니다. 집/개인 네트워크에만 적용되며 공용 네트워크에는 열리지 않고 제거 시 삭제됩니다. ‘허용’을 누르면 Windows가 관리자 승인을 요청합니다. 이 PC의 관리자가 아니라면 관리자에게 암호 입력을 부탁하세요. 허용하지 않아도 이 PC에서 사용하는 데는 영향이 없습니다.",
        "Navigator läuft auf einem anderen Gerät. Windows muss daher Verbindungen zu Play erlauben. Das gilt nur für Heimnetze/private Netzwerke, nie für öffentliche, und wird bei der Deinstallation entfernt. Nach „Erlauben“ fragt Windows nach Administratorrechten. Bist du kein Administrator dieses PCs, bitte den Administrator, sein Passwort einzugeben. Ohne Erlaubnis kannst du Play auf diesem PC weiterhin nutzen.",
        "Navigator est sur un autre appareil : Windows doit autoriser les connexions à Play. Cela concerne uniquement les réseaux domestiques/privés, jamais les réseaux publics, et sera supprimé à la désinstallation. Après « Autoriser », Windows demande une approbation administrateur. Si vous ne l’êtes pas sur ce PC, demandez à son administrateur de saisir son mot de passe. Refuser ne change rien à l’utilisation sur ce PC.");

    /// <summary>
    /// Confirm label, quoted verbatim in PairingWait and Guidance, which tell the user to press it
    /// on the game PC.
    /// </summary>
    public static string Allow(string? locale = null) => Pick(locale, "允许", "允許", "Allow", "許可", "허용", "Erlauben", "Autoriser");

    /// <summary>
    /// Decline label; Declined quotes this exact text to remind the user what they chose earlier,
    /// so the two must stay identical.
    /// </summary>
    public static string NotNow(string? locale = null) => Pick(locale, "以后再说", "以後再說", "Not now", "後で", "나중에", "Später", "Plus tard");

    /// <summary>
    /// Tray menu label, quoted verbatim in Guidance, Steps and Declined as the manual path when no
    /// prompt appears. Changing it means updating all three in each language.
    /// </summary>
    public static string Tray(string? locale = null) => Pick(locale, "允许手机/其他电脑连接", "允許手機／其他電腦連線", "Allow phone/other computers to connect", "スマートフォン・別のパソコンの接続を許可", "휴대폰/다른 컴퓨터 연결 허용", "Handy/andere Computer verbinden lassen", "Autoriser téléphone/autres ordinateurs");

    /// <summary>
    /// Used when the game PC is reported online but unreachable, with the firewall named as a
    /// likely cause. It offers the on-screen prompt first and the tray menu entry as a fallback.
    /// </summary>
    public static string Guidance(string? locale = null) => Pick(locale,
        "游戏端在线，但这台设备连不过去，可能被那台 Windows 的防火墙挡住了。请到游戏电脑上，在弹出的提示里点「允许」；没看到提示，就右键托盘图标 →「允许手机/其他电脑连接」。",
        "遊戲端在線上，但這台裝置無法連線，可能被那台 Windows 的防火牆擋住了。請到遊戲電腦上，在彈出的提示裡點「允許」；沒看到提示，就右鍵系統匣圖示 →「允許手機／其他電腦連線」。",
        "Play is online, but this device can't reach it. The Windows firewall on that PC may be blocking it. On the gaming PC, choose Allow in the prompt. If you don't see one, right-click the tray icon and choose Allow phone/other computers to connect.",
        "Play はオンラインですが、この端末から接続できません。ゲーム用 PC の Windows ファイアウォールが遮断している可能性があります。その PC の表示で「許可」を選んでください。表示されない場合はトレイアイコンを右クリック →「スマートフォン・別のパソコンの接続を許可」を選びます。",
        "Play는 온라인이지만 이 기기에서 연결할 수 없습니다. 게임 PC의 Windows 방화벽이 막고 있을 수 있습니다. 게임 PC의 안내에서 ‘허용’을 누르세요. 안내가 없으면 트레이 아이콘을 오른쪽 클릭 → ‘휴대폰/다른 컴퓨터 연결 허용’을 선택하세요.",
        "Play ist online, aber von diesem Gerät nicht erreichbar. Die Windows-Firewall des Spiele-PCs könnte blockieren. Wähle dort „Erlauben“ im Hinweis. Siehst du keinen Hinweis, klicke mit rechts auf das Taskleistensymbol → „Handy/andere Computer verbinden lassen“.",
        "Play est en ligne, mais cet appareil ne peut pas le joindre. Le pare-feu Windows du PC de jeu le bloque peut-être. Sur ce PC, choisissez « Autoriser » dans l’invite. Sinon, faites un clic droit sur l’icône de notification → « Autoriser téléphone/autres ordinateurs ».");

    /// <summary>
    /// Used when the firewall state is unconfirmed. Unlike Guidance, it skips the prompt and goes
    /// straight to the tray entry, adding that local use is unaffected.
    /// </summary>
    public static string Steps(string? locale = null) => Pick(locale,
        "防火墙是否放行尚未确认。请到游戏电脑上右键托盘图标 →「允许手机/其他电脑连接」，再重试。本机使用不受影响。",
        "尚未確認防火牆是否放行。請到遊戲電腦上右鍵系統匣圖示 →「允許手機／其他電腦連線」，再重試。本機使用不受影響。",
        "Firewall access is not confirmed. On the gaming PC, right-click the tray icon and choose Allow phone/other computers to connect, then retry. Use on that PC is unaffected.",
        "ファイアウォールの許可を確認できていません。ゲーム用 PC のトレイアイコンを右クリック →「スマートフォン・別のパソコンの接続を許可」を選び、再試行してください。その PC での利用には影響しません。",
        "방화벽 허용이 확인되지 않았습니다. 게임 PC의 트레이 아이콘을 오른쪽 클릭 → ‘휴대폰/다른 컴퓨터 연결 허용’을 선택한 뒤 다시 시도하세요. 해당 PC에서의 사용에는 영향이 없습니다.",
        "Die Firewall-Freigabe ist nicht bestätigt. Klicke auf dem Spiele-PC mit rechts auf das Taskleistensymbol → „Handy/andere Computer verbinden lassen“ und versuche es erneut. Die Nutzung auf dem PC bleibt möglich.",
        "L’autorisation du pare-feu n’est pas confirmée. Sur le PC de jeu, faites un clic droit sur l’icône de notification → « Autoriser téléphone/autres ordinateurs », puis réessayez. L’utilisation sur ce PC reste possible.");

    /// <summary>
    /// Follow-up after an earlier decline. It quotes both the NotNow label and the PromptAgain
    /// label, so those two methods and this text must change together.
    /// </summary>
    public static string Declined(string? locale = null) => Pick(locale,
        "之前在游戏电脑上选了「以后再说」，所以其他设备还连不上。请到游戏电脑上右键托盘图标 →「允许手机/其他电脑连接」，或让领航端执行「在游戏电脑上再次提示」。",
        "之前在遊戲電腦上選了「以後再說」，所以其他裝置還無法連線。請到遊戲電腦上右鍵系統匣圖示 →「允許手機／其他電腦連線」，或讓領航端執行「在遊戲電腦上再次提示」。",
        "You chose Not now on the gaming PC earlier, so other devices still can't connect. On the gaming PC, right-click the tray icon and choose Allow phone/other computers to connect, or ask Navigator to Prompt again on the gaming PC.",
        "ゲーム用 PC で前に「後で」を選んだため、別の端末はまだ接続できません。その PC のトレイアイコンを右クリック →「スマートフォン・別のパソコンの接続を許可」を選ぶか、Navigator に「ゲーム用 PC に再表示」を依頼してください。",
        "게임 PC에서 앞서 ‘나중에’를 선택해 다른 기기에서 아직 연결할 수 없습니다. 해당 PC의 트레이 아이콘을 오른쪽 클릭 → ‘휴대폰/다른 컴퓨터 연결 허용’을 선택하거나 Navigator에 ‘게임 PC에 다시 안내’를 요청하세요.",
        "Du hast auf dem Spiele-PC zuvor „Später“ gewählt, deshalb können andere Geräte noch keine Verbindung herstellen. Klicke dort mit rechts auf das Taskleistensymbol → „Handy/andere Computer verbinden lassen“ oder bitte Navigator um „Auf dem Spiele-PC erneut fragen“.",
        "Vous avez choisi « Plus tard » sur le PC de jeu ; les autres appareils ne peuvent donc pas encore se connecter. Faites un clic droit sur l’icône de notification de ce PC → « Autoriser téléphone/autres ordinateurs », ou demandez à Navigator de « Redemander sur le PC de jeu ».");

    /// <summary>
    /// Returned by PairingGuidance whenever Network is "public". It advises switching to Private
    /// only for a trusted home network and keeping cafe or hotel networks on Public.
    /// </summary>
    public static string PublicNetwork(string? locale = null) => Pick(locale,
        "游戏电脑当前连的是公用网络。如果这是你信任的家庭网络，可以在 Windows 网络设置里改成「专用」后再试；咖啡馆、酒店这类公共网络别改。",
        "遊戲電腦目前連的是公用網路。如果這是你信任的家庭網路，可以在 Windows 網路設定裡改成「私人」後再試；咖啡館、飯店這類公共網路請勿變更。",
        "The gaming PC is on a public network. If this is your trusted home network, you can choose Private in Windows settings and retry. Keep public networks such as cafes and hotels set to Public.",
        "ゲーム用 PC はパブリックネットワークに接続しています。信頼できる自宅のネットワークなら、Windows のネットワーク設定で「プライベート」に変更して再試行できます。カフェやホテルなどの公共ネットワークでは変更しないでください。",
        "게임 PC가 공용 네트워크에 연결되어 있습니다. 신뢰하는 집 네트워크라면 Windows 네트워크 설정에서 ‘개인’으로 바꾼 뒤 다시 시도할 수 있습니다. 카페나 호텔 같은 공공장소의 네트워크는 ‘공용’으로 유지하세요.",
        "Der Spiele-PC nutzt ein öffentliches Netz. Ist es dein vertrauenswürdiges Heimnetz, kannst du in Windows „Privat“ wählen und es erneut versuchen. Lass öffentliche Netzwerke in Cafés oder Hotels auf „Öffentlich“.",
        "Le PC de jeu est sur un réseau public. Si c’est votre réseau domestique de confiance, vous pouvez choisir « Privé » dans Windows et réessayer. Gardez les réseaux publics des cafés et hôtels en « Public ».");

    /// <summary>
    /// Subnet mismatch message; it mentions no firewall steps, only putting both devices on the
    /// same home network.
    /// </summary>
    public static string DifferentSubnet(string? locale = null) => Pick(locale,
        "这台设备与游戏电脑不在同一子网。请把两台设备连到同一个家庭网络后重试。",
        "這台裝置與遊戲電腦不在同一子網。請把兩台裝置連到同一個家庭網路後重試。",
        "This device and the gaming PC are on different subnets. Connect both to the same home network, then retry.",
        "この端末とゲーム用 PC は別のサブネットにあります。同じ家庭内ネットワークに接続して再試行してください。",
        "이 기기와 게임 PC가 서로 다른 서브넷에 있습니다. 둘 다 같은 집 네트워크에 연결한 뒤 다시 시도하세요.",
        "Dieses Gerät und der Spiele-PC sind in verschiedenen Subnetzen. Verbinde beide mit demselben Heimnetz und versuche es erneut.",
        "Cet appareil et le PC de jeu sont sur des sous-réseaux différents. Connectez-les au même réseau domestique, puis réessayez.");

    /// <summary>
    /// Setup note saying the PC can be used right away; the firewall confirmation is deferred until
    /// a phone or another computer first connects.
    /// </summary>
    public static string SetupNote(string? locale = null) => Pick(locale,
        "本机可以直接使用。之后如果从手机或其他电脑连接，游戏端会在那时请你确认一次。",
        "本機可以直接使用。之後如果從手機或其他電腦連線，遊戲端會在那時請你確認一次。",
        "Works on this PC right away. If you later connect from a phone or another computer, Play will ask you to confirm once at that point.",
        "この PC ではすぐに使えます。後でスマートフォンや別のパソコンから接続するとき、Play がその場で一度確認します。",
        "이 PC에서는 바로 사용할 수 있습니다. 나중에 휴대폰이나 다른 컴퓨터에서 연결하면 그때 Play가 한 번 확인을 요청합니다.",
        "Auf diesem PC sofort nutzbar. Verbindest du dich später vom Handy oder einem anderen Computer, fragt Play zu diesem Zeitpunkt einmal nach.",
        "Utilisable immédiatement sur ce PC. Si vous vous connectez plus tard depuis un téléphone ou un autre ordinateur, Play vous demandera alors une confirmation.");

    /// <summary>
    /// Action label for asking the game PC to show the prompt again; Declined quotes it verbatim.
    /// </summary>
    public static string PromptAgain(string? locale = null) => Pick(locale, "在游戏电脑上再次提示", "在遊戲電腦上再次提示", "Prompt again on the gaming PC", "ゲーム用 PC に再表示", "게임 PC에 다시 안내", "Auf dem Spiele-PC erneut fragen", "Redemander sur le PC de jeu");

    /// <summary>
    /// Generic unreachable message: unlike Guidance, it names no cause and gives no firewall or
    /// tray steps, only a check of both devices' network connections.
    /// </summary>
    public static string ConnectionUnavailable(string? locale = null) => Pick(locale,
        "游戏端在线，但这台设备暂时连不过去。请检查两台设备的网络连接后重试。",
        "遊戲端在線上，但這台裝置暫時無法連線。請檢查兩台裝置的網路連線後重試。",
        "Play is online, but this device cannot reach it. Check the network connection on both devices, then retry.",
        "Play はオンラインですが、この端末から接続できません。両方の端末のネットワーク接続を確認して再試行してください。",
        "Play는 온라인이지만 이 기기에서 연결할 수 없습니다. 두 기기의 네트워크 연결을 확인한 뒤 다시 시도하세요.",
        "Play ist online, aber von diesem Gerät nicht erreichbar. Prüfe die Netzwerkverbindung auf beiden Geräten und versuche es erneut.",
        "Play est en ligne, mais cet appareil ne peut pas le joindre. Vérifiez la connexion réseau des deux appareils, puis réessayez.");

    // Falls back to English for locales the app does not ship (e.g. ru).
    private static string Pick(string? locale, string zh, string tw, string en, string ja,
        string ko, string de, string fr) =>
        locale switch
        {
            "zh-CN" => zh, "zh-TW" => tw, "ja" => ja, "ko" => ko, "de" => de, "fr" => fr, _ => en,
        };
}
