/*
 * Tests Weather.Fetch against a local WeatherService on port 8799 that NINJA_WEATHER_URL points
 * to, and Weather.Describe's mapping of weather codes to words. Fetch reports every failure
 * through Error instead of throwing. AudioSessions is also checked when there are no audio
 * sessions to read.
 */
using System;
using Xunit;

public class WeatherTests
{
    [Fact]
    public void FetchAsksTheServiceAndSaysWhyWhenItCannot()
    {
        var service = WeatherService.Start("8799");
        Environment.SetEnvironmentVariable("NINJA_WEATHER_URL", "http://127.0.0.1:8799");
        try
        {
            var cairo = Weather.Fetch("القاهرة");
            Assert.Null(cairo.Error);
            Assert.Equal("القاهرة", cairo.Place);
            Assert.InRange(cairo.Temp, cairo.Min, cairo.Max);
            var london = Weather.Fetch("London");
            Assert.Equal("لندن", london.Place);
            // The service returns a lower maximum for London than for Cairo.
            Assert.True(london.Max < cairo.Max);
            Assert.Equal("مش لاقي مدينة اسمها «أطلانتس»", Weather.Fetch("أطلانتس").Error);
            Assert.Equal("اختار مدينة للطقس من الإعدادات", Weather.Fetch(" ").Error);
            service.Stop();
            // Once the service is stopped, Fetch reports a connection message; Close in finally
            // runs even when an assertion fails.
            Assert.Equal("مفيش اتصال بخدمة الطقس", Weather.Fetch("القاهرة").Error);
        }
        finally { service.Close(); }
    }

    [Theory]
    [InlineData(0, "صافي"), InlineData(2, "غائم جزئياً"), InlineData(48, "شبورة"), InlineData(53, "رذاذ"), InlineData(63, "مطر")]
    [InlineData(75, "ثلج"), InlineData(81, "زخات"), InlineData(96, "عاصفة رعدية"), InlineData(20, "غير معروف")]
    public void DescribeNamesEachCodeGroup(int code, string words)
    {
        Assert.Equal(words, Weather.Describe(code));
    }

    [Fact]
    public void AudioSessionsAnswerNullOrThePlainNameWithoutCoreAudio()
    {
        // With no session found, Loudest returns null and leaves pid at 0.
        Assert.Null(AudioSessions.Loudest(out int pid, out float peak));
        Assert.Equal(0, pid);
        Assert.Null(AudioSessions.ExePath(-1));
        Assert.Equal("تطبيق", AudioSessions.WindowTitle(-1, "تطبيق", out IntPtr hwnd));
        Assert.Equal(IntPtr.Zero, hwnd);
    }
}
