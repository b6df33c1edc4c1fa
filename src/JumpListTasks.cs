/*
 * Builds a Windows jump list for the running executable: four tasks that relaunch it with a --page
 * argument, grouped under one custom category, with the frequent and recent lists hidden.
 */
using System;
using System.Windows.Shell;
using System.Windows.Forms;

static class JumpListTasks
{
    /// <summary>Pins a few deep links into the taskbar icon's right-click list.</summary>
    public static void Apply()
    {
        // Any failure while building or applying the list is swallowed, so this call never throws
        // to its caller.
        try
        {
            string exe = Application.ExecutablePath;
            var jl = new JumpList();
            Action<string, string, string> add = (title, page, desc) => jl.JumpItems.Add(new JumpTask
            {
                Title = title, Arguments = "--page " + page, ApplicationPath = exe,
                IconResourcePath = exe, Description = desc, CustomCategory = "Ninja Desktop"
            });
            add("قراءة المصحف", "quran-read", "افتح المصحف عند آخر آية قريتها");
            add("سماع القرآن", "quran-listen", "اختار القارئ والسورة");
            add("مؤقت الإيقاف", "timer", "Sleep أو إطفاء بعد وقت");
            add("التنبيهات والصلاة", "alerts", "مواقيت الصلاة ومهامك");
            jl.ShowFrequentCategory = false;
            jl.ShowRecentCategory = false;
            jl.Apply();
        }
        catch { }
    }
}
