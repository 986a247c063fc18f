// Stand-in for WPF (WindowsBase): System.Windows.Size and IWeakEventListener, from the assembly
// that also holds the Dispatcher, which Mono's WindowsBase cannot serve (its Dispatcher.Invoke
// throws NotImplementedException), so src references no WindowsBase.
namespace System.Windows
{
    public struct Size
    {
        double width;
        double height;

        public Size(double width, double height)
        {
            if (width < 0 || height < 0)
            {
                throw new ArgumentException("Width and Height must be non-negative.");
            }
            this.width = width;
            this.height = height;
        }

        public double Width
        {
            get { return width; }
        }

        public double Height
        {
            get { return height; }
        }
    }

    public interface IWeakEventListener
    {
        bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e);
    }
}
