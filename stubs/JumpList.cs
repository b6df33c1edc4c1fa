// Stand-in for WPF's System.Windows.Shell jump list (PresentationFramework), which Mono lacks.
// Apply prints the tasks it is given; there is no taskbar here.
using System;
using System.Collections.Generic;

namespace System.Windows.Shell
{
    public abstract class JumpItem
    {
        public string CustomCategory { get; set; }
    }

    public class JumpTask : JumpItem
    {
        public string Title { get; set; }
        public string Arguments { get; set; }
        public string ApplicationPath { get; set; }
        public string IconResourcePath { get; set; }
        public string Description { get; set; }
    }

    public class JumpList
    {
        public List<JumpItem> JumpItems { get; } = new List<JumpItem>();
        public bool ShowFrequentCategory { get; set; }
        public bool ShowRecentCategory { get; set; }

        public void Apply()
        {
            foreach (var t in JumpItems)
                if (t is JumpTask task)
                    Console.WriteLine("jump list: [" + t.CustomCategory + "] " + task.Title + " -> " + task.ApplicationPath + " " + task.Arguments);
        }
    }
}
