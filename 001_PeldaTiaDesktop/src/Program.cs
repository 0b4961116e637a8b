using ObjCRuntime;
using UIKit;

namespace PeldaTia.Desktop
{
    /// <summary>
    /// The UIKit main loop takes over here and creates AppDelegate by type.
    /// </summary>
    public class Program
    {
		// This is the main entry point of the application.
		static void Main(string[] args) => UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
