using System;
using System.Collections.Generic;

/// <summary>
/// Prayer times by the Egyptian General Authority of Survey: Fajr at 19.5° and Isha at 17.5° below
/// the horizon, Asr when a shadow equals its object plus the noon shadow, Maghrib at sunset.
/// </summary>
static class Prayer
{
    public static readonly string[] Keys = { "fajr", "sunrise", "dhuhr", "asr", "maghrib", "isha" };
    public static readonly Dictionary<string, string> Names = new Dictionary<string, string>
    {
        { "fajr", "الفجر" }, { "sunrise", "الشروق" }, { "dhuhr", "الظهر" }, { "asr", "العصر" }, { "maghrib", "المغرب" }, { "isha", "العشاء" }
    };
    /// <summary>City → latitude, longitude. The first is the default.</summary>
    public static readonly Dictionary<string, double[]> Cities = new Dictionary<string, double[]>
    {
        { "القاهرة", new[] { 30.0444, 31.2357 } }, { "الجيزة", new[] { 30.0131, 31.2089 } },
        { "الإسكندرية", new[] { 31.2001, 29.9187 } }, { "بورسعيد", new[] { 31.2653, 32.3019 } },
        { "السويس", new[] { 29.9668, 32.5498 } }, { "الإسماعيلية", new[] { 30.5965, 32.2715 } },
        { "المنصورة", new[] { 31.0409, 31.3785 } }, { "طنطا", new[] { 30.7865, 31.0004 } },
        { "الزقازيق", new[] { 30.5877, 31.5020 } }, { "المنيا", new[] { 28.0871, 30.7618 } },
        { "أسيوط", new[] { 27.1783, 31.1859 } }, { "سوهاج", new[] { 26.5591, 31.6957 } },
        { "الأقصر", new[] { 25.6872, 32.6396 } }, { "أسوان", new[] { 24.0889, 32.8998 } },
        { "الغردقة", new[] { 27.2579, 33.8116 } },
    };

    /// <summary>The six times of the date, in local time. An unknown city gives Cairo's.</summary>
    public static Dictionary<string, DateTime> Times(DateTime date, string city)
    {
        double[] c = city != null && Cities.TryGetValue(city, out var v) ? v : Cities["القاهرة"];
        double lat = c[0] * Math.PI / 180, lng = c[1], r = Math.PI / 180;
        // The sun at local noon, in days from J2000.0 (2000-01-01 12:00 UTC).
        double d = (date.Date - new DateTime(2000, 1, 1)).TotalDays - lng / 360;
        double g = (357.529 + 0.98560028 * d) * r, q = 280.459 + 0.98564736 * d;
        double l = (q + 1.915 * Math.Sin(g) + 0.020 * Math.Sin(2 * g)) * r, e = (23.439 - 0.00000036 * d) * r;
        double ra = Math.Atan2(Math.Cos(e) * Math.Sin(l), Math.Cos(l)) / r / 15, decl = Math.Asin(Math.Sin(e) * Math.Sin(l));
        double eqt = q / 15 - ra;
        eqt -= 24 * Math.Round(eqt / 24);
        double noon = 12 - lng / 15 - eqt;
        // Hours from noon until the sun's altitude is alt (radians).
        Func<double, double> h = alt => Math.Acos((Math.Sin(alt) - Math.Sin(lat) * Math.Sin(decl)) / (Math.Cos(lat) * Math.Cos(decl))) / r / 15;
        double rise = h(-0.833 * r), asr = h(Math.Atan(1 / (1 + Math.Tan(Math.Abs(lat - decl)))));
        var utc = DateTime.SpecifyKind(date.Date, DateTimeKind.Utc);
        Func<double, DateTime> at = hours => utc.AddHours(hours).ToLocalTime();
        return new Dictionary<string, DateTime>
        {
            { "fajr", at(noon - h(-19.5 * r)) }, { "sunrise", at(noon - rise) }, { "dhuhr", at(noon) },
            { "asr", at(noon + asr) }, { "maghrib", at(noon + rise) }, { "isha", at(noon + h(-17.5 * r)) }
        };
    }

    /// <summary>The next prayer after now (sunrise is not one); after Isha, tomorrow's Fajr.</summary>
    public static KeyValuePair<string, DateTime> Next(string city, DateTime? now = null)
    {
        DateTime n = now ?? DateTime.Now;
        var today = Times(n, city);
        foreach (string k in Keys)
            if (k != "sunrise" && today[k] > n) return new KeyValuePair<string, DateTime>(k, today[k]);
        return new KeyValuePair<string, DateTime>("fajr", Times(n.AddDays(1), city)["fajr"]);
    }
}
