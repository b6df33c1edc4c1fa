/*
 * Turns a city name into current weather with two JSON requests: a geocoding search whose first
 * hit gives the place name and coordinates, then a forecast for those coordinates that fills a
 * Data. Every failure comes back in Data.Error instead of as an exception. Describe and Icon turn
 * Data.Code into an Arabic label and a drawing. Snow showers (85, 86) are labelled as showers but
 * drawn as snow.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Current weather from Open-Meteo (NINJA_WEATHER_URL points it at another server).
/// </summary>
static class Weather
{
    /// <summary>
    /// On failure only Error is set; on success Error stays null.
    /// </summary>
    public class Data
    {
        public string Error, Place;
        public double Temp, Max, Min, Wind;
        public int Code, Humidity;
    }

    /// <summary>
    /// Reads as UTF-8 so Arabic names come through, and JSON arrays arrive as ArrayList, hence the
    /// casts and Convert calls in Fetch.
    /// </summary>
    private static Dictionary<string, object> Get(string url)
    {
        // ORs TLS 1.2 in without dropping any protocol already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        using (var wc = new WebClient { Encoding = Encoding.UTF8 })
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(wc.DownloadString(url));
    }

    /// <summary>Never throws: a failure gives a Data whose Error says why, in Arabic.</summary>
    public static Data Fetch(string city)
    {
        if (string.IsNullOrWhiteSpace(city)) return new Data { Error = "اختار مدينة للطقس من الإعدادات" };
        // When set, it replaces both hosts, so one server must answer both /v1/search and
        // /v1/forecast.
        string alt = Environment.GetEnvironmentVariable("NINJA_WEATHER_URL");
        // A WebException gives the connection message; any other failure, such as a missing key or
        // a bad cast, gives the bad-reply message.
        try
        {
            var found = Get((alt ?? "https://geocoding-api.open-meteo.com") + "/v1/search?count=1&language=ar&name=" + Uri.EscapeDataString(city.Trim()));
            if (!found.TryGetValue("results", out object res) || !(res is System.Collections.ArrayList list) || list.Count == 0)
                return new Data { Error = "مش لاقي مدينة اسمها «" + city + "»" };
            var place = (Dictionary<string, object>)list[0];
            // The invariant culture keeps 30.0444 from becoming 30,0444, and forecast_days=1 makes
            // index 0 of each daily array today.
            var f = Get((alt ?? "https://api.open-meteo.com") + "/v1/forecast?timezone=auto&forecast_days=1"
                + "&latitude=" + Convert.ToDouble(place["latitude"]).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "&longitude=" + Convert.ToDouble(place["longitude"]).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "&current=temperature_2m,relative_humidity_2m,weather_code,wind_speed_10m&daily=temperature_2m_max,temperature_2m_min");
            var now = (Dictionary<string, object>)f["current"];
            var daily = (Dictionary<string, object>)f["daily"];
            return new Data
            {
                Place = place["name"].ToString(),
                Temp = Convert.ToDouble(now["temperature_2m"]),
                Humidity = Convert.ToInt32(now["relative_humidity_2m"]),
                Code = Convert.ToInt32(now["weather_code"]),
                Wind = Convert.ToDouble(now["wind_speed_10m"]),
                Max = Convert.ToDouble(((System.Collections.ArrayList)daily["temperature_2m_max"])[0]),
                Min = Convert.ToDouble(((System.Collections.ArrayList)daily["temperature_2m_min"])[0])
            };
        }
        catch (WebException) { return new Data { Error = "مفيش اتصال بخدمة الطقس" }; }
        catch (Exception) { return new Data { Error = "خدمة الطقس ردت برد مش مفهوم" }; }
    }

    /// <summary>Arabic words for a WMO weather code's group.</summary>
    public static string Describe(int code)
    {
        // Checked in order: negative codes also count as partly cloudy, and codes in the gaps,
        // such as 4 or 58, give unknown.
        if (code == 0) return "صافي";
        if (code <= 3) return "غائم جزئياً";
        if (code == 45 || code == 48) return "شبورة";
        if (code >= 51 && code <= 57) return "رذاذ";
        if (code >= 61 && code <= 67) return "مطر";
        if (code >= 71 && code <= 77) return "ثلج";
        if (code >= 80 && code <= 86) return "زخات";
        if (code >= 95) return "عاصفة رعدية";
        return "غير معروف";
    }

    /// <summary>A simple picture of the code's group: sun, cloud, rain, snow, fog or storm.</summary>
    public static void Icon(Graphics g, int code, RectangleF r)
    {
        // Everything sits on a 10 by 10 grid of u taken from the width alone.
        float u = r.Width / 10;
        Color sun = Color.FromArgb(253, 196, 56), cloud = Color.FromArgb(225, 232, 240), drop = Color.FromArgb(56, 189, 248);
        if (code <= 3)
        {
            // For codes 1 to 3 the sun moves up and right, so the cloud drawn next covers part of
            // it.
            var c = code == 0 ? new PointF(r.X + 5 * u, r.Y + 5 * u) : new PointF(r.X + 6.5f * u, r.Y + 3.5f * u);
            using (var pen = new Pen(sun, 0.6f * u) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4;
                    // Rays run from radius 2.6u to 3.6u in 45-degree steps.
                    g.DrawLine(pen, c.X + (float)Math.Cos(a) * 2.6f * u, c.Y + (float)Math.Sin(a) * 2.6f * u, c.X + (float)Math.Cos(a) * 3.6f * u, c.Y + (float)Math.Sin(a) * 3.6f * u);
                }
            using (var b = new SolidBrush(sun)) g.FillEllipse(b, c.X - 2 * u, c.Y - 2 * u, 4 * u, 4 * u);
            if (code == 0) return;
        }
        using (var b = new SolidBrush(cloud))
        {
            g.FillEllipse(b, r.X + 1 * u, r.Y + 4 * u, 4 * u, 3.5f * u);
            g.FillEllipse(b, r.X + 2.5f * u, r.Y + 2.5f * u, 4.5f * u, 4.5f * u);
            g.FillEllipse(b, r.X + 5 * u, r.Y + 4 * u, 4 * u, 3.5f * u);
            g.FillRectangle(b, r.X + 3 * u, r.Y + 5 * u, 4 * u, 2.5f * u);
        }
        if (code <= 3) return;
        using (var pen = new Pen(code == 45 || code == 48 ? cloud : drop, 0.5f * u) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        using (var b = new SolidBrush(Color.White))
            for (int i = 0; i < 3; i++)
            {
                float x = r.X + (2.5f + i * 2.5f) * u, y = r.Y + 8 * u;
                // Fog gets three stepped, narrowing bands and snow gets white dots. Any other code
                // below 95, even an unknown one such as 20, gets rain strokes, while storms get
                // the bolt below instead.
                if (code == 45 || code == 48) g.DrawLine(pen, r.X + (1 + i * 0.5f) * u, y + i * 0.6f * u, r.X + (9 - i * 0.5f) * u, y + i * 0.6f * u);
                else if (code >= 71 && code <= 77 || code == 85 || code == 86) g.FillEllipse(b, x - 0.5f * u, y, 1.1f * u, 1.1f * u);
                else if (code < 95) g.DrawLine(pen, x, y, x - 0.6f * u, y + 1.5f * u);
            }
        if (code >= 95)
            using (var b = new SolidBrush(sun))
                g.FillPolygon(b, new[] { new PointF(r.X + 5.5f * u, r.Y + 6 * u), new PointF(r.X + 4 * u, r.Y + 8.3f * u), new PointF(r.X + 5.2f * u, r.Y + 8.3f * u), new PointF(r.X + 4.5f * u, r.Y + 10 * u), new PointF(r.X + 6.5f * u, r.Y + 7.5f * u), new PointF(r.X + 5.3f * u, r.Y + 7.5f * u) });
    }
}
