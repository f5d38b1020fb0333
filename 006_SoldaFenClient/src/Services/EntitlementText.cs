/*
 * Builds one-line, localized summaries of an entitlement: its mode, whether it is frozen or
 * consuming, and the remaining time, plus a list of the sources it came from.
 */
using System;
using System.Linq;
using SoldaFen.Common;
using SoldaFen.Contracts;

namespace SoldaFen.Client.Services;

public static class EntitlementText
{
    public static string Format(EntitlementResponse? value, string language)
    {
        if (value is null)
        {
            return UiLanguage.Text(
                "Browse only",
                language
            );
        }

        var s = TimeSpan.FromTicks(value.RemainingTicks);
        // Remaining ticks become fractional days and are added to the pending days. For example,
        // 36 hours remaining plus 2 pending days shows as 3.50.
        return $"{value.Mode} · {UiLanguage.Text(value.IsFrozen ? "Frozen" : "Consuming", language)} · {value.PendingMonths} {UiLanguage.Text("calendar months", language)} + {s.TotalDays + value.PendingDays:F2} {UiLanguage.Text("days", language)}";
    }
    public static string Sources(EntitlementResponse value, string language)
    {
        // A null Sources list yields an empty string rather than an exception.
        return string.Join(
            " · ",
            (
            value.Sources ?? Array.Empty<EntitlementSourceResponse>()
            ).Select(
                x => $"{UiLanguage.Text(x.Kind, language)}: {x.Months} {UiLanguage.Text("calendar months", language)} {x.Days} {UiLanguage.Text("days", language)}"
            )
        );
    }
}
