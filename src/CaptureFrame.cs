namespace BentoBox;

/// <summary>The size of one half-resolution backdrop capture as BlurCapture reads it: its width
/// and height in pixels and their product.</summary>
internal struct CaptureFrame
{
    public int Width, Height, Pixels;
}
