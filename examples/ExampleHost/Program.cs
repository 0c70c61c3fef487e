// The start: a minimal host doing the platform's part. It loads the activity through the plug-in's
// factory, gives it the bus (with the recon server stand-in behind it) and its two inputs, initialises
// it and shows its panel in a window; closing the window uninitialises it. Windows only (WPF).
using System;
using System.Windows;
using NovelBusInterface;
using NovelGeneralActivity;

namespace ExampleHost
{
    public static class Program
    {
        [STAThread]
        public static int Main()
        {
            var activity = (NovelGeneralActivity.NovelGeneralActivity)new NovelGeneralFactoryNS.DllMain()
                .CreateGFCreator().CreateObject("NovelQAFusionRegistActivity");
            activity.ActivityNotify = new ReconServerBus(activity);
            // The SPECT and CT inputs that step LoadImage requires; the images are chosen on the panel.
            activity.Inputers.Add(new ActivityInputer());
            activity.Inputers.Add(new ActivityInputer());
            if (activity.Init() != 0)
            {
                return 1;
            }

            Window window = new Window { Title = activity.ActivityName, Content = activity.ActivityDisplayWidget, Width = 1100, Height = 750 };
            window.Closed += (sender, e) => activity.Uninit();
            return new Application().Run(window);
        }
    }
}
