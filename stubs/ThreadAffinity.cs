// Stands in for the Xbox 360 .NET Compact Framework's Thread.SetProcessorAffinity; the PC has no hardware-thread pinning, so it does nothing.
namespace System.Threading
{
    public static class XboxThreadExtensions
    {
        public static void SetProcessorAffinity(this Thread thread, params int[] hardwareThreads)
        {
        }
    }
}
