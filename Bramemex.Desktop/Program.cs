using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Velopack;

namespace Bramemex.Desktop
{
    static class Program
    {
        /// <summary>
        /// Avalonia requires the single-threaded apartment attribute on the entry thread for
        /// clipboard and native dialog interop on Windows.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Velopack must run first in Main: it handles Velopack's own start-up arguments.
            VelopackApp.Build().Run();

            // Uses Avalonia's standard classic desktop lifetime.
            // This call blocks until the last window closes, so any code placed after it runs only
            // on shutdown.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        /// <summary>
        /// Kept public and static so the Avalonia designer and previewer can build the app without
        /// running Main.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace();
    }
}
