/*
 * Tells a plain slideshow, stored as 0, from a photobook, stored as 1.
 */
namespace Ellemex.Framework.MediaLibrary
{
    public enum SlideshowKind
    {
        Slideshow = 0,

        Photobook = 1
    }
}
