/*
 * Four categories for GIF blocks, numbered by default from 0 to 3.
 */
namespace WpfAnimatedGif.Decoding
{
    enum GifBlockKind { Control, GraphicRendering, SpecialPurpose, Other }
}
