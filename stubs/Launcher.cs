// Stand-in for the Android launcher: the entry point that Mono needs, handing the app's assembly
// to the host stand-in, which starts the activity marked MainLauncher = true.
static class Launcher
{
    static void Main()
    {
        Android.App.Host.Launch(typeof(Launcher).Assembly);
    }
}
