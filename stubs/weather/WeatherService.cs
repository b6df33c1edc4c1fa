// Stand-in for the Open-Meteo weather service: a small server on 127.0.0.1 (port from the first
// argument or NINJA_WEATHER_PORT, default 8766) answering the two calls the program makes, in
// Open-Meteo's shape: /v1/search (a small table of cities) and /v1/forecast (values computed
// from the coordinates and the date).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class WeatherService
{
    // Arabic name, English name, country, latitude, longitude.
    private static readonly object[][] Cities =
    {
        new object[] { "القاهرة", "Cairo", "مصر", 30.0444, 31.2357 },
        new object[] { "الإسكندرية", "Alexandria", "مصر", 31.2001, 29.9187 },
        new object[] { "أسوان", "Aswan", "مصر", 24.0889, 32.8998 },
        new object[] { "الرياض", "Riyadh", "السعودية", 24.7136, 46.6753 },
        new object[] { "دبي", "Dubai", "الإمارات", 25.2048, 55.2708 },
        new object[] { "لندن", "London", "المملكة المتحدة", 51.5074, -0.1278 },
        new object[] { "موسكو", "Moscow", "روسيا", 55.7558, 37.6173 },
    };

    public static void Main(string[] args)
    {
        var listener = Start(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("NINJA_WEATHER_PORT") ?? "8766");
        Console.WriteLine("weather stand-in: " + listener.Prefixes.First());
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch { return; }
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(Answer(c.Request.Url.AbsolutePath, c.Request.QueryString)));
                c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    private static Dictionary<string, object> Answer(string path, System.Collections.Specialized.NameValueCollection q)
    {
        // generationtime_ms is a fixed 0.1 here, where Open-Meteo reports its own timing.
        var answer = new Dictionary<string, object> { { "generationtime_ms", 0.1 } };
        if (path == "/v1/search")
        {
            string name = (q["name"] ?? "").Trim();
            bool ar = q["language"] == "ar";
            // Only the seven cities above can match, either by the exact Arabic name or by the
            // start of the English name, ignoring case.
            var hits = Cities.Where(c => string.Equals((string)c[0], name, StringComparison.OrdinalIgnoreCase)
                                       || ((string)c[1]).StartsWith(name, StringComparison.OrdinalIgnoreCase) && name.Length > 0)
                .Take(int.TryParse(q["count"], out int n) ? n : 10)
                .Select(c => new Dictionary<string, object> { { "name", ar ? c[0] : c[1] }, { "country", c[2] }, { "latitude", c[3] }, { "longitude", c[4] } })
                .ToList();
            // Like Open-Meteo, no match leaves "results" out.
            if (hits.Count > 0) answer["results"] = hits;
            return answer;
        }
        if (path != "/v1/forecast") { answer["error"] = true; return answer; }
        // The forecast is computed from latitude, longitude, day of year and UTC hour, not
        // observed.
        double lat = double.Parse(q["latitude"], CultureInfo.InvariantCulture), lng = double.Parse(q["longitude"], CultureInfo.InvariantCulture);
        // Warmer near the equator, with the season of the hemisphere and the hour of the day.
        int day = DateTime.UtcNow.DayOfYear;
        double season = Math.Cos(2 * Math.PI * (day - 200) / 365.0) * (lat >= 0 ? 1 : -1);
        double max = Math.Round(34 - 0.45 * Math.Abs(lat) + 9 * season, 1), min = Math.Round(max - 9 - Math.Abs(lat) / 10, 1);
        double hour = (DateTime.UtcNow.TimeOfDay.TotalHours + lng / 15 + 24) % 24;
        double temp = Math.Round(min + (max - min) * (0.5 - 0.5 * Math.Cos(2 * Math.PI * (hour - 3) / 24)), 1);
        int[] codes = { 0, 1, 2, 3, 45, 61, 71, 80, 95 };
        int code = codes[(int)(Math.Abs(lat * 7 + lng * 3) + day) % codes.Length];
        if (code == 71 && min > 2) code = 61; // no snow where it is warm
        answer["latitude"] = lat;
        answer["longitude"] = lng;
        answer["current"] = new Dictionary<string, object>
        {
            { "temperature_2m", temp }, { "relative_humidity_2m", (int)(35 + Math.Abs(lng) % 50) },
            { "weather_code", code }, { "wind_speed_10m", Math.Round(5 + Math.Abs(lat - lng) % 20, 1) }
        };
        answer["daily"] = new Dictionary<string, object> { { "temperature_2m_max", new[] { max } }, { "temperature_2m_min", new[] { min } } };
        return answer;
    }
}
