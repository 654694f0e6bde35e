/*
 * Classifies a rejected permit by comparing the server's date with the local clock, and builds a
 * localized message asking the user to check their clock. Rejection returns ComputerClockException
 * when the skew exceeds five minutes and otherwise a generic InvalidDataException;
 * FreshHandoffIsAhead flags a handoff that has already expired locally although it was written
 * within the last two minutes.
 */
namespace GameNavigator.Contracts;

public static class PermitClockDiagnostics
{
    // Five minutes.
    public static bool IsSkewed(DateTimeOffset? serverDate, DateTimeOffset localNow) =>
        serverDate is { } date && (date - localNow).Duration() > TimeSpan.FromMinutes(5);

    /// <summary>
    /// A null server date never counts as skewed, so it falls through to InvalidDataException.
    /// </summary>
    public static Exception Rejection(DateTimeOffset? serverDate, DateTimeOffset localNow) =>
        IsSkewed(serverDate, localNow) ? new ComputerClockException() : new InvalidDataException();

    public static bool FreshHandoffIsAhead(DateTimeOffset expiresAt, DateTimeOffset writtenAt, DateTimeOffset localNow)
    {
        // A handoff that is still valid by local time gives no sign of skew.
        if (expiresAt > localNow) return false;
        var age = localNow - writtenAt;
        // A negative age, meaning written in the future, is excluded; for example, an expired
        // handoff written 30 seconds ago returns true.
        return age >= TimeSpan.Zero && age <= TimeSpan.FromMinutes(2);
    }

    // Chinese (traditional and simplified), Japanese, Korean, German and French; all others English.
    public static string Message(string? locale = null)
    {
        // The culture name is lowercased first, so "zh-TW" matches the traditional branch, and any
        // other "zh" culture gets simplified Chinese.
        var culture = (locale ?? System.Globalization.CultureInfo.CurrentUICulture.Name).ToLowerInvariant();
        return culture is "zh-tw" or "zh-hk" or "zh-hant"
            ? "遊戲領航師這次沒法確認你能不能讀，可能是這台電腦的時間不對。請檢查時鐘、日期和時區，打開自動對時後再試。"
            : culture.StartsWith("zh") ? "游戏领航师这次没法确认你能不能读，可能是这台电脑的时间不对。请检查时钟、日期和时区，打开自动对时后再试。"
            : culture.StartsWith("ja") ? "ゲームナビゲーターは今回、読み取れるか確認できませんでした。パソコンの時刻がずれている可能性があります。時計、日付、タイムゾーンを確認し、時刻の自動設定を有効にしてから、もう一度お試しください。"
            : culture.StartsWith("ko") ? "게임 내비게이터는 이번에는 읽을 수 있는지 확인하지 못했습니다. 컴퓨터 시각이 맞지 않을 수 있습니다. 시계, 날짜, 시간대를 확인하고 자동 시간 설정을 켠 뒤 다시 시도해 주세요."
            : culture.StartsWith("de") ? "Game Navigator konnte diese Anfrage nicht bestätigen. Die Uhr dieses Computers könnte falsch gehen. Prüfe Uhrzeit, Datum und Zeitzone, aktiviere die automatische Zeitsynchronisierung und versuche es erneut."
            : culture.StartsWith("fr") ? "Game Navigator n’a pas pu confirmer cette lecture. L’horloge de cet ordinateur est peut-être fausse. Vérifiez l’horloge, la date et le fuseau horaire, activez la synchronisation automatique, puis réessayez."
            : "Game Navigator could not confirm this read. This computer’s clock may be wrong. Check the clock, date and time zone, turn on automatic time, then try again.";
    }
}

/// <summary>
/// The message uses the current UI culture when the exception is constructed, since no locale is
/// passed.
/// </summary>
public sealed class ComputerClockException()
    : IOException(PermitClockDiagnostics.Message());
