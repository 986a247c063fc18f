// Stand-in for WPF (PresentationCore): System.Windows.Interop.HwndSource, which Mono does not
// have. Off Windows there are no windows or window messages: the source has no handle
// (IntPtr.Zero), no message ever reaches a hook, and the caller's native calls on the handle
// meet their own failure paths.
namespace System.Windows.Interop
{
    public delegate IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled);

    public struct HwndSourceParameters
    {
        public HwndSourceParameters(string name, int width, int height)
            : this()
        {
        }

        public int WindowStyle { get; set; }
    }

    public class HwndSource : IDisposable
    {
        public HwndSource(HwndSourceParameters parameters)
        {
        }

        public IntPtr Handle
        {
            get { return IntPtr.Zero; }
        }

        public void AddHook(HwndSourceHook hook)
        {
        }

        public void Dispose()
        {
        }
    }
}
