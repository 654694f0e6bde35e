namespace GameNavigator.Contracts;

/// <summary>Admin-owned public beta earning campaign; the start is inclusive and the end is exclusive.</summary>
public sealed record PublicBetaCampaignRecord(bool Enabled, DateTimeOffset StartsAt, DateTimeOffset EndsAt, long Revision = 0)
{
    /// <summary>
    /// Inactive at EndsAt itself, matching the exclusive end.
    /// </summary>
    public bool IsActiveAt(DateTimeOffset now) => Enabled && StartsAt <= now && now < EndsAt;
    public string LastIncludedBeijingDay()
    {
        var beijing = TimeZoneInfo.ConvertTime(EndsAt, TimeZoneInfo.FindSystemTimeZoneById("Asia/Shanghai"));
        // An end exactly at Beijing midnight excludes that day, so step back one tick; an end of
        // 00:00 on 2024-05-10 yields 2024-05-09.
        if (beijing.TimeOfDay == TimeSpan.Zero) beijing = beijing.AddTicks(-1);
        return beijing.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }
}
